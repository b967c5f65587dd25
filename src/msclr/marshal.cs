using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr
{
  namespace interop
  {
    // marshal_context provides temporary exception-safe marshaling routines. Objects
    // are cleaned up when the context is disposed, rather than when they go out of
    // scope.
    internal partial class marshal_context : IDisposable
    {
      // We keep a list of all of the objects that we have marshaled in this context.
      // This is done so that we can destroy the objects when the context is destroyed.
      internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

      public marshal_context()
      {
      }

      // For each object that passed through marshal_as, we clean it up now
      private void Destroy()
      {
        // Entries that do not implement IDisposable are skipped and left to the garbage collector.
        foreach (object obj in _clean_up_list)
        {
          IDisposable disp = obj as IDisposable;
          if (disp != null)
            disp.Dispose();
        }
      }

      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        // Only an explicit Dispose frees the marshaled objects; with disposing false nothing is
        // released here.
        if (disposing)
          Destroy();
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }

      // The marshaled object is added to the _clean_up_list to
      // be deleted when the marshal context is disposed.
      public unsafe char* MarshalString(string _from)
      {
        // The returned pointer belongs to this context: it stays usable until Dispose, and the
        // caller must not free it.
        char* result = MarshalHelper.marshal_as(_from, _clean_up_list);
        return result;
      }

      public partial class MarshalHelper
      {
        public MarshalHelper()
        {
        }

        // The native copy of _from_object goes on the list, which frees it when the context is
        // disposed.
        public static unsafe char* marshal_as(string _from_object, LinkedList<object> _clean_up_list)
        {
          char* result;
          _clean_up_list.AddLast(new NativeUnicodeString(&result, _from_object));
          return result;
        }
      }
    }  // end of marshal_context class

    // Base of the objects that a marshal_context cleans up.
    internal class context_node_base
    {
    }

    internal class NativeBuffer : context_node_base, IDisposable
    {
      private unsafe sbyte* _ptr;

      private void Destroy()
      {
        Cleanup();
      }

      // free memory on delete
      private unsafe void Cleanup()
      {
        // A buffer whose pointer was never set disposes without a native call.
        if (_ptr != null)
          Module1.cxj((void*)_ptr);
      }

      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        // Destroy only calls Cleanup, so the memory is freed whether or not disposing is true.
        if (disposing)
          Destroy();
        else
          Cleanup();
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }

    // Encapsulates an HGlobal managed string. The pointer is handed back
    // through _to_object.
    internal class NativeUnicodeString : context_node_base, IDisposable
    {
      private IntPtr _ip;

      public unsafe NativeUnicodeString(char** _to_object, string _from_object)
      {
        // A null string yields IntPtr.Zero, so the caller receives a null pointer and Cleanup
        // skips the free.
        _ip = Marshal.StringToHGlobalUni(_from_object);
        *_to_object = (char*)_ip.ToPointer();
      }

      private void Destroy()
      {
        Cleanup();
      }

      // free memory
      private void Cleanup()
      {
        if (_ip != IntPtr.Zero)
          Marshal.FreeHGlobal(_ip);
      }

      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        if (disposing)
          Destroy();
        else
          Cleanup();
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }

  }  // end of namespace interop

}  // end of namespace msclr
