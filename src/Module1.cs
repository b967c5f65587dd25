/*
 * Starts and tears down the module's runtime support, then runs a Win32 program that shows an
 * OpenGL quad beside a form of trackbars, with a log window and a set of matrix routines. The
 * static constructor runs Initialize, which fills the four controller tables, creates the exit
 * lists and hooks the unload events; DomainUnload and Cleanup later run those lists in reverse.
 * Main builds a model, two views and three controllers in memory blocks whose fields are addressed
 * by byte offset. windowProcedure and dialogProcedure find a window's controller in its user data,
 * and ControllerHandleMessage calls that controller's table slot for each message. Trackbars write
 * chosen values into the model, Apply copies them to the drawn values, and a render thread draws
 * the model until the GL controller's Close stops it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// Both reason fields start at uint.MaxValue, which IsSafeForManagedCode reads as not set;
    /// while both keep that value its first test holds and the static constructor goes on to
    /// Initialize.
    /// </summary>
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    /// <summary>
    /// InitializeDefaultDomain sets this to __initialized and UninitializeDefaultDomainCallback
    /// sets it back to __uninitialized; NeedsInitialization asks for native setup again only while
    /// it reads __uninitialized.
    /// </summary>
    internal static __enative_startup_state __native_startup_state;
    /// <summary>
    /// Counts successful starts: Initialize raises it before the setup stages, and DomainUnload or
    /// Cleanup lowers it; whichever call brings it to 0 also tears down the default domain.
    /// </summary>
    internal static int domainCount;
    /// <summary>
    /// Set to 1 only as the last step of InitializeLanguageSupport; DomainUnload does nothing while
    /// it is 0, so a half-finished start is left to Cleanup.
    /// </summary>
    internal static int defaultDomainInitialized;
    /// <summary>
    /// Stays 0 until DomainUnload wins its Interlocked.Exchange; because the handler is attached to
    /// two events, this flag lets only the first event run teardown.
    /// </summary>
    internal static int defaultDomainUninitialized;
    internal static bool isDefaultDomain;
    internal static bool defaultDomainInitializedPerProcess;
    internal static bool defaultDomainInitializedNative;
    internal static bool initializedNativeFromStaticConstructor;
    /// <summary>
    /// Each Progress field goes to Started before its stage and to Initialized after it, so a value
    /// left at Started shows which stage threw; UninitializeDefaultDomain sets all four back to
    /// Uninitialized.
    /// </summary>
    internal static CrtImplementationDetails.Progress.State initializedVtables;
    internal static CrtImplementationDetails.Progress.State initializedNative;
    internal static CrtImplementationDetails.Progress.State initializedPerProcess;
    internal static CrtImplementationDetails.Progress.State initializedPerAppDomain;
    /// <summary>
    /// Holds the GCHandle of the global lock object as a raw pointer, or null when no lock exists;
    /// lockReferenceCount counts the exit lists that hold a reference to it.
    /// </summary>
    internal unsafe static void* lockHandle;
    internal static int lockReferenceCount;
    /// <summary>
    /// Process-wide exit list made by _initatexit_m; both ends are kept as returned by
    /// _encode_pointer and are read back through _decode_pointer in RunExitList.
    /// </summary>
    internal unsafe static void** onExitBegin;
    internal unsafe static void** onExitEnd;
    internal static uint exitListSize;
    /// <summary>
    /// Per-appdomain exit list made by _initatexit_app_domain and run by _app_exit_callback; it is
    /// stored in the same encoded form as the process list.
    /// </summary>
    internal unsafe static void** __onexitbegin_app_domain;
    internal unsafe static void** __onexitend_app_domain;
    internal static uint __exit_list_size_app_domain;

    unsafe static Module1()
    {
        CrtImplementationDetails.LanguageSupport support;
        // support lives on this stack frame and only carries the GCHandle of the current failure
        // message; the finally frees that handle whether Initialize returned or threw.
        ConstructLanguageSupport(&support);
        try
        {
            // Initialization runs only when IsSafeForManagedCode holds; otherwise the constructor
            // just builds and frees the message handle.
            if (IsSafeForManagedCode())
            {
                Initialize(&support);
            }
        }
        finally
        {
            DestroyLanguageSupport(&support);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        // True when the DllMain reason was never recorded, when the other reason was recorded, or
        // when the recorded DllMain reason is neither 0 nor 1. Example: a recorded reason of 1
        // with the other field still at uint.MaxValue gives false.
        return __native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue || (__native_dllmain_reason != 1u && __native_dllmain_reason != 0u);
    }

    /// <summary>
    /// Returns 0 for any cookie.
    /// </summary>
    internal unsafe static int DoNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool NeedsInitialization()
    {
        // HasPerProcess and HasNative both return true here, so this is true when the process part
        // has not run, or when the native part has not run and the startup state is still
        // __uninitialized. After UninitializeDefaultDomainCallback clears both flags, a new start
        // redoes both parts.
        return (HasPerProcess() && !defaultDomainInitializedPerProcess) || (HasNative() && !defaultDomainInitializedNative && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcess()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNative()
    {
        return true;
    }

    /// <summary>
    /// Each Reset method writes the first-load value of one field; UninitializeDefaultDomain calls
    /// all of them so that a later start finds every flag as it was at load.
    /// </summary>
    internal static void ResetDefaultDomainInitialized()
    {
        defaultDomainInitialized = 0;
    }

    internal static void ResetDefaultDomainUninitialized()
    {
        defaultDomainUninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetInitializedVtables()
    {
        initializedVtables = CrtImplementationDetails.Progress.State.Uninitialized;
    }

    internal static void ResetInitializedNative()
    {
        initializedNative = CrtImplementationDetails.Progress.State.Uninitialized;
    }

    internal static void ResetInitializedPerProcess()
    {
        initializedPerProcess = CrtImplementationDetails.Progress.State.Uninitialized;
    }

    internal static void ResetInitializedPerAppDomain()
    {
        initializedPerAppDomain = CrtImplementationDetails.Progress.State.Uninitialized;
    }

    /// <summary>
    /// Sets its own message first, so a failure in the default-domain stage is reported as that
    /// stage even though it runs in the middle of InitializeLanguageSupport.
    /// </summary>
    internal unsafe static void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* support)
    {
        SetSlotText((NativeSlot*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* support)
    {
        SetSlotText((NativeSlot*)support, "The C++ module failed to load during registration for the unload events.\n");
        // Registration comes after both exit lists exist, so DomainUnload never finds a list that
        // has not been made yet.
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    /// <summary>
    /// Runs the start-up stages in a fixed order and replaces the message in the support's GCHandle
    /// before each one, so Initialize reports the stage that threw. Example: if InitializeVtables
    /// throws, the reported text is the vtable-initialization message.
    /// </summary>
    internal unsafe static void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
    {
        SetSlotText((NativeSlot*)support, "The C++ module failed to load during vtable initialization.\n");
        initializedVtables = CrtImplementationDetails.Progress.State.Started;
        InitializeVtables();
        initializedVtables = CrtImplementationDetails.Progress.State.Initialized;
        // The default-domain stage sets its own message; the step after it sets the appdomain
        // message again before the per-appdomain list is made.
        InitializeDefaultAppDomain(support);
        SetSlotText((NativeSlot*)support, "The C++ module failed to load during appdomain initialization.\n");
        initializedPerAppDomain = CrtImplementationDetails.Progress.State.Started;
        // The result is not checked; _initatexit_app_domain returns 1 in every case.
        _initatexit_app_domain();
        initializedPerAppDomain = CrtImplementationDetails.Progress.State.Initialized;
        InitializeUninitializer(support);
        // Set last so that DomainUnload treats the module as started only once every stage above
        // has finished.
        defaultDomainInitialized = 1;
    }

    /// <summary>
    /// Does nothing when NeedsInitialization is false, so a second start in the same process keeps
    /// the existing process list instead of making another.
    /// </summary>
    internal static void InitializeDefaultDomain()
    {
        if (NeedsInitialization())
        {
            initializedPerProcess = CrtImplementationDetails.Progress.State.Started;
            // Makes the process exit list, which UninitializeDefaultDomainCallback later runs
            // through _exit_callback.
            _initatexit_m();
            defaultDomainInitializedPerProcess = true;
            initializedPerProcess = CrtImplementationDetails.Progress.State.Initialized;
            initializedNative = CrtImplementationDetails.Progress.State.Started;
            // Records that native start-up happened in this constructor, so
            // UninitializeDefaultDomainCallback knows to call _cexit and reset the state.
            __native_startup_state = __enative_startup_state.__initialized;
            initializedNativeFromStaticConstructor = true;
            defaultDomainInitializedNative = true;
            initializedNative = CrtImplementationDetails.Progress.State.Initialized;
        }
    }

    /// <summary>
    /// Mono raises DomainUnload only for domains other than the default one, so the handler is also
    /// put on ProcessExit; DomainUnload's exchange keeps it to one run.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    /// <summary>
    /// Runs only the per-appdomain list; the process list is left for UninitializeDefaultDomain.
    /// </summary>
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the process exit list and then clears the process flag. _cexit and the state reset run
    /// only if this constructor did the native start-up, and the native flag is cleared either way.
    /// The cookie is never read and the result is always 0.
    /// </summary>
    internal unsafe static int UninitializeDefaultDomainCallback(void* cookie)
    {
        _exit_callback();
        defaultDomainInitializedPerProcess = false;
        if (initializedNativeFromStaticConstructor)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            initializedNativeFromStaticConstructor = false;
        }
        defaultDomainInitializedNative = false;
        return 0;
    }

    /// <summary>
    /// Called only when domainCount has reached 0; afterwards every start flag and Progress field
    /// is back at its first-load value.
    /// </summary>
    internal unsafe static void UninitializeDefaultDomain()
    {
        UninitializeDefaultDomainCallback(null);
        ResetDefaultDomainInitialized();
        ResetDefaultDomainUninitialized();
        ResetIsDefaultDomain();
        ResetInitializedVtables();
        ResetInitializedNative();
        ResetInitializedPerProcess();
        ResetInitializedPerAppDomain();
    }

    /// <summary>
    /// Runs and frees the appdomain list; _exit_callback does the same for the process list.
    /// </summary>
    internal unsafe static void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    internal unsafe static void _exit_callback()
    {
        RunExitList(ref onExitBegin, ref onExitEnd, ref exitListSize);
    }

    /// <summary>
    /// Runs the list's functions from its end (all pointers encoded), frees the list and releases
    /// its global lock reference.
    /// </summary>
    internal unsafe static void RunExitList(ref void** begin, ref void** end, ref uint size)
    {
        // A null begin means the list was never made or has already run; the method then does
        // nothing, so running a list a second time does no harm.
        if (begin != null)
        {
            void** first = (void**)_decode_pointer(begin);
            // Walks from the entry just before the decoded end back to the first entry, so
            // functions run in the reverse of the order they were stored. Example: entries A, B, C
            // run as C, B, A; an empty list, whose end equals its begin, runs nothing.
            for (void** entry = (void**)_decode_pointer(end); --entry >= first;)
            {
                // Entries that decode to null are skipped.
                if (_decode_pointer(*entry) != null)
                {
                    ((delegate*<void>)_decode_pointer(*entry))();
                }
            }
            // The block came from Marshal.AllocHGlobal in _initatexit_m or _initatexit_app_domain,
            // so FreeHGlobal is the matching release.
            Marshal.FreeHGlobal((IntPtr)first);
            begin = end = null;
            size = 0u;
            // Gives back the lock reference that AllocateGlobalLock took when the list was made;
            // the lock itself is destroyed only with its last reference.
            DeallocateGlobalLock();
        }
    }

    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // Teardown runs only for a fully started module and only for the first of the two events;
        // a later event finds defaultDomainUninitialized already at 1.
        if (defaultDomainInitialized != 0 && Interlocked.Exchange(ref defaultDomainUninitialized, 1) == 0)
        {
            // Whether this was the last domain is decided before the appdomain list runs; only in
            // that case is the default domain torn down as well.
            bool isLastDomain = Interlocked.Decrement(ref domainCount) == 0;
            _app_exit_callback();
            if (isLastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Cleanup(CrtImplementationDetails.LanguageSupport* support, Exception innerException)
    {
        try
        {
            // Undoes the domainCount increment that Initialize made and runs the appdomain list.
            // Any exception here is wrapped together with the original failure in a nested
            // ModuleLoadException, so Cleanup either returns normally or throws that exception.
            bool isLastDomain = Interlocked.Decrement(ref domainCount) == 0;
            UninitializeAppDomain();
            if (isLastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception e)
        {
            ThrowNestedModuleLoadException(innerException, e);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal unsafe static void Initialize(CrtImplementationDetails.LanguageSupport* support)
    {
        // flag records that domainCount was raised, so the catch blocks undo the increment through
        // Cleanup only when it actually happened.
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // A generic message covers a failure that happens before any stage sets its own.
            SetSlotText((NativeSlot*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // The increment and the flag sit in the finally block of an empty try, so a thread
                // abort cannot fall between them and leave the count raised while the flag is
                // still false.
                Interlocked.Increment(ref domainCount);
                flag = true;
            }
            InitializeLanguageSupport(support);
        }
        catch (Exception e)
        {
            if (flag)
            {
                Cleanup(support, e);
            }
            // Reports the message of the stage that was running, with the exception as the inner
            // exception; if Cleanup failed, its nested exception was thrown instead and this call
            // is not reached.
            ThrowModuleLoadException(GetSlotText((NativeSlot*)support), e);
        }
        catch
        {
            // Reached for throws that are not Exception objects; with no exception object to pass,
            // null goes on.
            if (flag)
            {
                Cleanup(support, null);
            }
            ThrowModuleLoadException(GetSlotText((NativeSlot*)support), null);
        }
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new CrtImplementationDetails.ModuleLoadException("The C++ module failed to load, and its teardown failed too.\n", innerException, nestedException);
    }

    /// <summary>
    /// Returns the same pointer after ConstructSlot has put a new GCHandle into its first int.
    /// </summary>
    internal unsafe static CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
    {
        ConstructSlot((NativeSlot*)support);
        return support;
    }

    internal unsafe static void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
    {
        DestroySlot((NativeSlot*)support);
    }

    /// <summary>
    /// The slot's first int holds a GCHandle with no target. SetSlotText, GetSlotText and
    /// DestroySlot all read the handle back from that int, so the slot must be constructed before
    /// any of them is called and destroyed exactly once.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static NativeSlot* ConstructSlot(NativeSlot* slot)
    {
        *(int*)slot = (int)(IntPtr)GCHandle.Alloc(null);
        return slot;
    }

    [DebuggerStepThrough]
    internal unsafe static void DestroySlot(NativeSlot* slot)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)slot);
        handle.Free();
        *(int*)slot = 0;
    }

    [DebuggerStepThrough]
    internal unsafe static NativeSlot* SetSlotText(NativeSlot* slot, string text)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)slot);
        // Only the handle's target changes; the handle value stored in the slot stays the same.
        handle.Target = text;
        return slot;
    }

    internal unsafe static string GetSlotText(NativeSlot* slot)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)slot);
        // Gives null when no text has been set since the slot was built.
        return (string)handle.Target;
    }

    /// <summary>
    /// Boxes the handle as a ValueType so callers can test it for null; a null lockHandle means no
    /// lock has been made, or it has been destroyed.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static ValueType GetLockHandle()
    {
        if (lockHandle != null)
        {
            return (GCHandle)new IntPtr(lockHandle);
        }
        return null;
    }

    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal unsafe static void SetLockObject(object obj)
    {
        // The handle keeps the lock object alive until DestroyLock frees it.
        lockHandle = ((IntPtr)GCHandle.Alloc(obj)).ToPointer();
    }

    internal unsafe static void DestroyLock()
    {
        ((GCHandle)GetLockHandle()).Free();
        lockHandle = null;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        // True only when a handle exists and its target is set.
        return GetLockObject() != null;
    }

    [DebuggerStepThrough]
    internal unsafe static void AddLockReference()
    {
        // The first reference creates the lock object and sets the count to 0, so the increment
        // leaves it at 1. Example: making the process list and then the appdomain list gives a
        // count of 2, and the lock is destroyed only after both lists have run.
        if (!IsLockInitialized())
        {
            object obj = new object();
            lockHandle = null;
            SetLockObject(obj);
            lockReferenceCount = 0;
        }
        lockReferenceCount++;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnterGlobalLock()
    {
        // Returns false without locking when there is no lock; a caller that gets true must pair
        // it with ExitGlobalLock.
        bool result = false;
        if (IsLockInitialized())
        {
            Monitor.Enter(GetLockObject());
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ExitGlobalLock()
    {
        bool result = false;
        if (IsLockInitialized())
        {
            Monitor.Exit(GetLockObject());
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AllocateGlobalLock()
    {
        // Reports whether a lock exists after adding the reference; AddLockReference has just made
        // the object when none existed, so this is true.
        AddLockReference();
        return IsLockInitialized();
    }

    [DebuggerStepThrough]
    internal static void DeallocateGlobalLock()
    {
        // At 0 the lock's handle is freed and lockHandle is cleared, so the next
        // AllocateGlobalLock makes a new lock object.
        lockReferenceCount--;
        if (lockReferenceCount == 0)
        {
            DestroyLock();
        }
    }

    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        // Makes the process exit list only when a lock reference could be taken; it returns 1 in
        // that case and 0 otherwise.
        int result = 0;
        if (AllocateGlobalLock())
        {
            // Allocates 128 bytes and sets the size field to 32. begin and end start equal, which
            // RunExitList treats as an empty list.
            IntPtr memory = Marshal.AllocHGlobal(128);
            onExitBegin = (void**)_encode_pointer(memory.ToPointer());
            onExitEnd = onExitBegin;
            exitListSize = 32u;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        // Unlike _initatexit_m, this returns 1 whether or not the list was made.
        if (AllocateGlobalLock())
        {
            IntPtr memory = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (void**)_encode_pointer(memory.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // This is the module that holds ThisModule; ResolveMethod resolves tokens within it, so
        // every token it receives must come from this same module.
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The pointer argument is a metadata token carried in a function-pointer type. It is cast back
    /// to int, resolved to a method handle in this module, and the method's native entry point is
    /// returned. InitializeVtables passes MethodInfo.MetadataToken this way.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(void*)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }

    /// <summary>
    /// The handlers of each controller table, in slot order; a controller without its own
    /// handler takes the base Controller's.
    /// </summary>
    internal static readonly string[] controllerHandlers = { "Close", "Command", "ContextMenu", "Create", "Destroy", "Enable", "EraseBackground", "HorizontalScroll", "KeyDown", "KeyUp", "LeftButtonDown", "LeftButtonUp", "MiddleButtonDown", "MiddleButtonUp", "MouseMove", "Notify", "Paint", "RightButtonDown", "RightButtonUp", "Size", "Timer", "VerticalScroll", "Resize", "MouseLeave" };

    /// <summary>
    /// Each class name is the prefix of its handler methods, e.g. GLController plus Paint gives
    /// GLControllerPaint; the order here is the order of controllerVtables.
    /// </summary>
    internal static readonly string[] controllerClasses = { "Controller", "MainController", "GLController", "FormController" };

    /// <summary>
    /// The tables of Controller, ControllerMain, ControllerGL and ControllerFormGL, in that order.
    /// </summary>
    internal static readonly int[] controllerVtables = new int[4];

    /// <summary>
    /// Fills one table of 24 entry points for each controller kind: a method named after the kind
    /// wins, otherwise the one named after the base Controller is used. A table that already exists
    /// is refilled in place rather than allocated again. Each of the 24 handler names has a
    /// Controller method in this class, so the fallback lookup finds one.
    /// </summary>
    internal unsafe static void InitializeVtables()
    {
        for (int i = 0; i < controllerClasses.Length; i++)
        {
            void** vtable = (void**)(controllerVtables[i] != 0 ? (void*)controllerVtables[i] : @new((uint)(controllerHandlers.Length * sizeof(void*))));
            for (int slot = 0; slot < controllerHandlers.Length; slot++)
            {
                // Example: for GLController, slot 16 takes GLControllerPaint, while slot 15 finds
                // no GLControllerNotify and takes ControllerNotify. MainController has only its
                // own Create, Close and Size.
                MethodInfo method = typeof(Module1).GetMethod(controllerClasses[i] + controllerHandlers[slot], BindingFlags.Static | BindingFlags.NonPublic) ?? typeof(Module1).GetMethod("Controller" + controllerHandlers[slot], BindingFlags.Static | BindingFlags.NonPublic);
                vtable[slot] = ResolveMethod((delegate*<void*>)method.MetadataToken);
            }
            // The table address is kept as an int; the constructors copy it into a controller's
            // first int, where ControllerHandleMessage reads it.
            controllerVtables[i] = (int)vtable;
        }
    }

    /// <summary>
    /// Layout shared by all controllers: offset 0 holds the table and offset 4 the window handle,
    /// which stays 0 until the window or dialog procedure stores it. ControllerMain has no further
    /// fields.
    /// </summary>
    internal unsafe static Win.ControllerMain* ConstructControllerMain(Win.ControllerMain* controller)
    {
        *(int*)controller = controllerVtables[1];
        *(int*)((nint)controller + 4) = 0;
        return controller;
    }

    /// <summary>
    /// Adds the model at offset 8, the view at 12, the render loop flag at 16 and the
    /// thread-running flag at 17; both flags stay false until GLControllerCreate.
    /// </summary>
    internal unsafe static Win.ControllerGL* ConstructControllerGL(Win.ControllerGL* controller, ModelGL* model, Win.ViewGL* view)
    {
        *(int*)controller = controllerVtables[2];
        *(int*)((nint)controller + 4) = 0;
        *(int*)((nint)controller + 8) = (int)model;
        *(int*)((nint)controller + 12) = (int)view;
        *(bool*)((nint)controller + 16) = false;
        *(bool*)((nint)controller + 17) = false;
        return controller;
    }

    /// <summary>
    /// Adds the model at offset 8 and the form view at 12.
    /// </summary>
    internal unsafe static Win.ControllerFormGL* ConstructControllerFormGL(Win.ControllerFormGL* controller, ModelGL* model, Win.ViewFormGL* view)
    {
        *(int*)controller = controllerVtables[3];
        *(int*)((nint)controller + 4) = 0;
        *(int*)((nint)controller + 8) = (int)model;
        *(int*)((nint)controller + 12) = (int)view;
        return controller;
    }

    /// <summary>
    /// The slots of WM_MOUSEMOVE (512) to WM_MBUTTONUP (520).
    /// </summary>
    internal static readonly int[] mouseSlots = { 14, 10, 11, 0, 17, 18, 0, 12, 13 };

    /// <summary>
    /// Calls the controller's slot for the message; false when no slot takes it. Mouse messages
    /// carry the keys in wParam and x, y in lParam; WM_SIZE the width and height.
    /// </summary>
    internal unsafe static bool ControllerHandleMessage(Win.Controller* controller, uint msg, uint wParam, int lParam, int* result)
    {
        // The first int of every controller is its table, so the same dispatch code serves all
        // four kinds.
        void** vtable = (void**)*(int*)controller;
        // x and y are the signed low and high words of lParam, so a point left of or above the
        // client area comes out negative: lParam 0x0010FFFF gives x = -1 and y = 16.
        int x = (short)lParam;
        int y = (short)(lParam >> 16);
        switch (msg)
        {
            // Each case calls the slot whose name stands at that index in controllerHandlers:
            // message 1 goes to slot 3 (Create), 2 to slot 4 (Destroy), 16 to slot 0 (Close) and
            // 15 to slot 16 (Paint).
            case 1u: *result = ((delegate*<Win.Controller*, int>)vtable[3])(controller); break;
            case 2u: *result = ((delegate*<Win.Controller*, int>)vtable[4])(controller); break;
            // Size gets the width and height as unsigned words and wParam unchanged. Example:
            // lParam 0x02440235 gives w = 565 and h = 580.
            case 5u: *result = ((delegate*<Win.Controller*, int, int, uint, int>)vtable[19])(controller, (ushort)lParam, (ushort)(lParam >> 16), wParam); break;
            case 10u: *result = ((delegate*<Win.Controller*, bool, int>)vtable[5])(controller, wParam != 0u); break;
            case 15u: *result = ((delegate*<Win.Controller*, int>)vtable[16])(controller); break;
            case 16u: *result = ((delegate*<Win.Controller*, int>)vtable[0])(controller); break;
            case 20u: *result = ((delegate*<Win.Controller*, HDC__*, int>)vtable[6])(controller, (HDC__*)wParam); break;
            // Notify gets wParam as the id and lParam unchanged.
            case 78u: *result = ((delegate*<Win.Controller*, int, int, int>)vtable[15])(controller, (int)wParam, lParam); break;
            case 123u: *result = ((delegate*<Win.Controller*, HWND__*, int, int, int>)vtable[2])(controller, (HWND__*)wParam, x, y); break;
            case 256u: *result = ((delegate*<Win.Controller*, int, int, int>)vtable[8])(controller, (int)wParam, lParam); break;
            case 257u: *result = ((delegate*<Win.Controller*, int, int, int>)vtable[9])(controller, (int)wParam, lParam); break;
            // Command gets the control id from wParam's low word and the notification code from
            // its high word; lParam is passed as the last argument.
            case 273u: *result = ((delegate*<Win.Controller*, int, int, int, int>)vtable[1])(controller, (ushort)wParam, (ushort)(wParam >> 16), lParam); break;
            case 275u: *result = ((delegate*<Win.Controller*, uint, int, int>)vtable[20])(controller, wParam, lParam); break;
            case 276u: *result = ((delegate*<Win.Controller*, uint, int, int>)vtable[7])(controller, wParam, lParam); break;
            case 277u: *result = ((delegate*<Win.Controller*, uint, int, int>)vtable[21])(controller, wParam, lParam); break;
            // The table index is msg - 512; for example, 516 gives index 4, which is slot 17
            // (RightButtonDown). Messages 515 and 518 are not listed, so their 0 entries in
            // mouseSlots are never read.
            case 512u: case 513u: case 514u: case 516u: case 517u: case 519u: case 520u:
                *result = ((delegate*<Win.Controller*, uint, int, int, int>)vtable[mouseSlots[msg - 512u]])(controller, wParam, x, y);
                break;
            // Slot 22 (Resize) has no message in this switch; Main calls the Resize handlers
            // directly.
            case 675u: *result = ((delegate*<Win.Controller*, int>)vtable[23])(controller); break;
            // Unlisted messages return false and leave *result untouched; every listed message
            // counts as handled whatever its slot returns.
            default: return false;
        }
        return true;
    }

    /// <summary>
    /// WM_NCCREATE brings the controller in CREATESTRUCTW: the window keeps it in its user data and
    /// the controller gets the window's handle. Messages no slot takes go to DefWindowProcW.
    /// </summary>
    internal unsafe static int windowProcedure(HWND__* hwnd, uint msg, uint wParam, int lParam)
    {
        // Message 129 arrives during CreateWindowExW with the controller that WindowCreate passed
        // as the creation parameter. The handle is stored at offset 4 first, so every later slot
        // can find its window.
        if (msg == 129u)
        {
            Win.Controller* created = (Win.Controller*)((CREATESTRUCTW*)lParam)->lpCreateParams;
            *(int*)((nint)created + 4) = (int)hwnd;
            SetWindowLongPtrW(hwnd, -21, (nint)created);
        }
        // Until message 129 has been processed the user data is 0, so earlier messages go straight
        // to DefWindowProcW.
        Win.Controller* controller = (Win.Controller*)GetWindowLongPtrW(hwnd, -21);
        int result;
        // A message the controller handles never reaches DefWindowProcW, even when its slot is one
        // of the base Controller defaults that only return 0.
        if (controller == null || !ControllerHandleMessage(controller, msg, wParam, lParam, &result))
        {
            result = DefWindowProcW(hwnd, msg, wParam, lParam);
        }
        return result;
    }

    /// <summary>
    /// WM_INITDIALOG brings the controller in lParam and runs its Create; unhandled messages give 0.
    /// </summary>
    internal unsafe static int dialogProcedure(HWND__* hwnd, uint msg, uint wParam, int lParam)
    {
        // The handle goes into the controller's offset 4 and the controller into the user data
        // before Create runs, so FormControllerCreate can already pass the dialog handle on.
        if (msg == 272u)
        {
            *(int*)((nint)lParam + 4) = (int)hwnd;
            SetWindowLongPtrW(hwnd, -21, lParam);
            msg = 1u;
        }
        Win.Controller* controller = (Win.Controller*)GetWindowLongPtrW(hwnd, -21);
        // The result stays 0 for messages no slot takes and for a dialog whose user data has not
        // been set yet.
        int result = 0;
        if (controller != null)
        {
            ControllerHandleMessage(controller, msg, wParam, lParam, &result);
        }
        return result;
    }

    /// <summary>
    /// The default Close destroys the controller's window; the Destroy slot then follows.
    /// </summary>
    internal unsafe static int ControllerClose(Win.Controller* controller)
    {
        DestroyWindow((HWND__*)*(int*)((nint)controller + 4));
        int result = 0;
        return result;
    }

    /// <summary>
    /// The remaining base handlers do nothing and return 0; a kind that needs one of these messages
    /// defines its own method, and InitializeVtables picks it up by name.
    /// </summary>
    internal unsafe static int ControllerCommand(Win.Controller* controller, int id, int cmd, int msg)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerContextMenu(Win.Controller* controller, HWND__* handle, int x, int y)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerCreate(Win.Controller* controller)
    {
        int result = 0;
        return result;
    }

    /// <summary>
    /// No controller kind defines its own Destroy, so destroying any of the main, GL or form
    /// windows posts quit to the calling thread, which ends Main's message loop with wParam 0.
    /// </summary>
    internal unsafe static int ControllerDestroy(Win.Controller* controller)
    {
        PostQuitMessage(0);
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerEnable(Win.Controller* controller, [MarshalAs(UnmanagedType.U1)]bool flag)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerEraseBackground(Win.Controller* controller, HDC__* hdc)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerHorizontalScroll(Win.Controller* controller, uint wParam, int lParam)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerKeyDown(Win.Controller* controller, int key, int lParam)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerKeyUp(Win.Controller* controller, int key, int lParam)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerLeftButtonDown(Win.Controller* controller, uint state, int x, int y)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerLeftButtonUp(Win.Controller* controller, uint state, int x, int y)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerMiddleButtonDown(Win.Controller* controller, uint state, int x, int y)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerMiddleButtonUp(Win.Controller* controller, uint state, int x, int y)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerMouseMove(Win.Controller* controller, uint state, int x, int y)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerNotify(Win.Controller* controller, int id, int lParam)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerPaint(Win.Controller* controller)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerRightButtonDown(Win.Controller* controller, uint wParam, int x, int y)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerRightButtonUp(Win.Controller* controller, uint wParam, int x, int y)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerSize(Win.Controller* controller, int w, int h, uint wParam)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerTimer(Win.Controller* controller, uint id, int lParam)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerVerticalScroll(Win.Controller* controller, uint wParam, int lParam)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerResize(Win.Controller* controller, int x, int y)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int ControllerMouseLeave(Win.Controller* controller)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int SendMessage(HWND__* hWnd, uint Msg, uint wParam, int lParam)
    {
        return SendMessageW(hWnd, Msg, wParam, lParam);
    }

    internal unsafe static HWND__* ControllerGetHandle(Win.Controller* controller)
    {
        return (HWND__*)*(int*)((nint)controller + 4);
    }

    /// <summary>
    /// Destroys the form dialog; its Destroy slot is the base one, which posts quit.
    /// </summary>
    internal unsafe static int FormControllerClose(Win.ControllerFormGL* controller)
    {
        DestroyWindow((HWND__*)*(int*)((nint)controller + 4));
        return 0;
    }

    internal unsafe static int FormControllerCreate(Win.ControllerFormGL* controller)
    {
        // The dialog handle is already at offset 4, because dialogProcedure stores it before it
        // runs Create.
        ViewFormInitialize((Win.ViewFormGL*)*(int*)((nint)controller + 12), (HWND__*)*(int*)((nint)controller + 4));
        return 0;
    }

    internal unsafe static int FormControllerCommand(Win.ControllerFormGL* controller, int id, int cmd, int msg)
    {
        // Acts only on notification code 0 from three controls: 1024 resets the model, 1003
        // applies the chosen values and 1028 toggles the selection rectangle. Other ids and codes
        // are ignored.
        switch (id)
        {
            case 1024:
                if (cmd == 0)
                {
                    ModelOnReset((ModelGL*)*(int*)((nint)controller + 8));
                }
                break;
            case 1003:
                if (cmd == 0)
                {
                    ModelOnApply((ModelGL*)*(int*)((nint)controller + 8));
                }
                break;
            case 1028:
                if (cmd == 0)
                {
                    ModelOnToggle((ModelGL*)*(int*)((nint)controller + 8));
                }
                break;
        }
        return 0;
    }

    internal unsafe static int FormControllerHorizontalScroll(Win.ControllerFormGL* controller, uint wParam, int lParam)
    {
        // For these scroll messages lParam is the trackbar's handle; a null handle leaves
        // everything unchanged.
        HWND__* trackbar = (HWND__*)lParam;
        // The position comes from wParam's high word and is used as is for request 5.
        int position = (ushort)(wParam >> 16);
        if (trackbar != null)
        {
            int dlgCtrlID = GetDlgCtrlID(trackbar);
            int request = (ushort)wParam;
            // Other requests are ignored, so the model changes only on these two. The new values
            // are the chosen ones and are not drawn until Apply copies them.
            if (request == 5 || request == 8)
            {
                if (request == 8)
                {
                    // For request 8 the high-word value is replaced by the position that
                    // SendMessage reads back from the trackbar.
                    position = SendMessage(trackbar, 1024u, 0u, 0);
                }
                ViewFormUpdateTrackbar((Win.ViewFormGL*)*(int*)((nint)controller + 12), trackbar, position);
                // Maps the trackbar to a model field: colour = position / 255, transparency = 1 -
                // position / 100, level = position. Example: 128 on 1007 sets red to about 0.502,
                // and 30 on 1012 sets the transparency field to 0.7.
                if (dlgCtrlID == 1007)
                    ModelSetRed((ModelGL*)*(int*)((nint)controller + 8), position / 255f);
                else if (dlgCtrlID == 1008)
                    ModelSetGreen((ModelGL*)*(int*)((nint)controller + 8), position / 255f);
                else if (dlgCtrlID == 1009)
                    ModelSetBlue((ModelGL*)*(int*)((nint)controller + 8), position / 255f);
                else if (dlgCtrlID == 1012)
                    ModelSetTransparency((ModelGL*)*(int*)((nint)controller + 8), (float)(1.0 - position / 100.0));
                else if (dlgCtrlID == 1026)
                    ModelSetLevel((ModelGL*)*(int*)((nint)controller + 8), position);
            }
        }
        return 0;
    }

    internal unsafe static void FormControllerShowText(Win.ControllerFormGL* controller, string s)
    {
        ViewFormShowText((Win.ViewFormGL*)*(int*)((nint)controller + 12), s);
    }

    internal unsafe static void FormControllerUpdate(Win.ControllerFormGL* controller)
    {
        ViewFormUpdate((Win.ViewFormGL*)*(int*)((nint)controller + 12));
    }

    internal unsafe static int FormControllerResize(Win.ControllerFormGL* controller, int x, int y)
    {
        // Docks the form with its left edge at x - 15, its top at 0, a width of 450 and a height
        // of y. With Main's x of 565 the form spans 550 to 1000, so it covers the GL view's last
        // 15 pixels.
        SetWindowPos(ControllerGetHandle((Win.Controller*)controller), null, x - 15, 0, 450, y, 4u);
        return 0;
    }

    internal unsafe static void ModelSetLeftButtonDown(ModelGL* model, [MarshalAs(UnmanagedType.U1)]bool flag)
    {
        *(bool*)((nint)model + 120) = flag;
    }

    internal unsafe static void ModelSetRightButtonDown(ModelGL* model, [MarshalAs(UnmanagedType.U1)]bool flag)
    {
        *(bool*)((nint)model + 121) = flag;
    }

    internal unsafe static void ModelSetDragStart(ModelGL* model, int x, int y)
    {
        *(int*)((nint)model + 132) = x;
        *(int*)((nint)model + 136) = y;
    }

    /// <summary>
    /// Model layout by byte offset: 0–12 chosen red, green, blue, alpha; 16 chosen level; 20–36
    /// drawn colour and level; 40, 44 window size; 48, 52 mouse; 56, 60 selection start; 64, 68
    /// selection end; 72, 76 rotation about x and y; 80 form controller; 84 rectangle shown; 120,
    /// 121 left and right button flags; 132, 136 drag start. Main allocates 140 bytes and fills
    /// offset 80 after construction; ModelReport and ModelOnReset must not run before that.
    /// </summary>
    internal unsafe static ModelGL* ConstructModelGL(ModelGL* model)
    {
        ModelSetDefaults(model);
        *(int*)((nint)model + 80) = 0;
        *(bool*)((nint)model + 84) = false;
        return model;
    }

    /// <summary>
    /// Chosen and drawn colour white and opaque, level 0; no selection, no rotation.
    /// </summary>
    internal unsafe static void ModelSetDefaults(ModelGL* model)
    {
        // Float index i is byte offset 4i, so indices 0–3 are the chosen colour, 5–8 the drawn
        // colour and 14–19 the selection and rotation fields at offsets 56–79.
        float* values = (float*)model;
        values[0] = values[1] = values[2] = values[3] = 1f;
        values[5] = values[6] = values[7] = values[8] = 1f;
        *(int*)((nint)model + 16) = 0;
        *(int*)((nint)model + 36) = 0;
        for (int i = 14; i < 20; i++)
        {
            values[i] = 0f;
        }
    }

    /// <summary>
    /// The ModelSet colour, transparency and level setters write only the chosen values; ModelDraw
    /// reads the drawn copy that ModelOnApply makes.
    /// </summary>
    internal unsafe static void ModelSetRed(ModelGL* model, float value)
    {
        *(float*)model = value;
    }

    internal unsafe static void ModelSetGreen(ModelGL* model, float value)
    {
        *(float*)((nint)model + 4) = value;
    }

    internal unsafe static void ModelSetBlue(ModelGL* model, float value)
    {
        *(float*)((nint)model + 8) = value;
    }

    internal unsafe static void ModelSetTransparency(ModelGL* model, float value)
    {
        *(float*)((nint)model + 12) = value;
    }

    internal unsafe static void ModelSetLevel(ModelGL* model, int value)
    {
        *(int*)((nint)model + 16) = value;
    }

    /// <summary>
    /// The mouse point is what ModelBeginSelection, ModelTrackMouse and ModelDrag read, so the GL
    /// handlers set it before calling them.
    /// </summary>
    internal unsafe static void ModelSetMousePosition(ModelGL* model, int x, int y)
    {
        *(int*)((nint)model + 48) = x;
        *(int*)((nint)model + 52) = y;
    }

    /// <summary>
    /// The stored size feeds glViewport and the conversion of the selection rectangle to normalized
    /// coordinates in ModelDraw.
    /// </summary>
    internal unsafe static void ModelResizeWindow(ModelGL* model, int w, int h)
    {
        *(int*)((nint)model + 40) = w;
        *(int*)((nint)model + 44) = h;
    }

    /// <summary>
    /// Start and end both take the mouse point, so a click without movement gives a rectangle of
    /// zero size.
    /// </summary>
    internal unsafe static void ModelBeginSelection(ModelGL* model)
    {
        *(int*)((nint)model + 56) = *(int*)((nint)model + 64) = *(int*)((nint)model + 48);
        *(int*)((nint)model + 60) = *(int*)((nint)model + 68) = *(int*)((nint)model + 52);
    }

    internal unsafe static void ModelTrackMouse(ModelGL* model)
    {
        // The selection end follows the mouse only while the left-button flag is set.
        if (*(bool*)((nint)model + 120))
        {
            *(int*)((nint)model + 64) = *(int*)((nint)model + 48);
            *(int*)((nint)model + 68) = *(int*)((nint)model + 52);
        }
    }

    /// <summary>
    /// Only a selection begun with the left button alone is reported.
    /// </summary>
    internal unsafe static void ModelEndSelection(ModelGL* model)
    {
        if (*(bool*)((nint)model + 120))
        {
            // Example: a drag from (10, 20) to (110, 80) reports "Selection (10, 20) - (110, 80)".
            // The end is the last tracked point, because GLControllerLeftButtonUp sets the mouse
            // position only after this call.
            ModelReport(model, $"Selection ({*(int*)((nint)model + 56)}, {*(int*)((nint)model + 60)}) - ({*(int*)((nint)model + 64)}, {*(int*)((nint)model + 68)})");
        }
    }

    /// <summary>
    /// While the right button drag runs, the rotation turns by the mouse movement since the drag
    /// start (x about the y axis, y about the x axis), and the drag start moves to the mouse.
    /// </summary>
    internal unsafe static void ModelDrag(ModelGL* model)
    {
        // Example: with the drag start at (100, 100) and the mouse at (110, 95), the rotation
        // about x changes by 95 - 100 = -5 and the rotation about y by 10. The drag start becomes
        // (110, 95), so the next move counts from there.
        if (*(bool*)((nint)model + 121))
        {
            *(float*)((nint)model + 72) += *(int*)((nint)model + 52) - *(int*)((nint)model + 136);
            *(float*)((nint)model + 76) += *(int*)((nint)model + 48) - *(int*)((nint)model + 132);
            ModelSetDragStart(model, *(int*)((nint)model + 48), *(int*)((nint)model + 52));
        }
    }

    internal unsafe static void ModelOnApply(ModelGL* model)
    {
        float* values = (float*)model;
        // Copies five ints from offsets 0–16 to 20–36; the four colour floats and the level move
        // as raw bits, so the floats keep their exact values.
        for (int i = 0; i < 5; i++)
        {
            *(int*)((nint)model + 20 + i * 4) = *(int*)((nint)model + i * 4);
        }
        // Invariant formatting gives a decimal point in any culture, e.g. "Apply: red 0.50, green
        // 1.00, blue 1.00, alpha 0.70, level 3".
        ModelReport(model, FormattableString.Invariant($"Apply: red {values[5]:0.00}, green {values[6]:0.00}, blue {values[7]:0.00}, alpha {values[8]:0.00}, level {*(int*)((nint)model + 36)}"));
    }

    internal unsafe static void ModelOnReset(ModelGL* model)
    {
        // The defaults cover the drawn values too, so a reset shows at once, unlike trackbar
        // changes that wait for Apply; the form update then moves the trackbars and labels back to
        // the defaults.
        ModelSetDefaults(model);
        FormControllerUpdate((Win.ControllerFormGL*)*(int*)((nint)model + 80));
        ModelReport(model, "Reset");
    }

    internal unsafe static void ModelOnToggle(ModelGL* model)
    {
        *(bool*)((nint)model + 84) = !*(bool*)((nint)model + 84);
        ModelReport(model, *(bool*)((nint)model + 84) ? "Selection rectangle on" : "Selection rectangle off");
    }

    /// <summary>
    /// The line goes to the form's text control and to the log.
    /// </summary>
    internal unsafe static void ModelReport(ModelGL* model, string text)
    {
        FormControllerShowText((Win.ControllerFormGL*)*(int*)((nint)model + 80), text);
        // The default struct has a buffer pointer of 0, which StringAssign needs because it
        // deletes the old buffer before storing the new one.
        std.WideString line = default;
        MarshalString(text, &line);
        LogWrite(&line);
        // The buffer made by MarshalString is deleted only after LogWrite returns; in mode 1,
        // LoggerPut uses SendMessage, which waits for the log thread, so the message has been
        // handled by then.
        delete((void*)*(int*)&line);
    }

    /// <summary>
    /// One quad at the level in the drawn colour, alpha blended, turned by the rotation; then the
    /// selection rectangle in window coordinates when it is shown.
    /// </summary>
    internal unsafe static void ModelDraw(ModelGL* model)
    {
        // Runs on the render thread once per loop turn and reads the drawn values, not the chosen
        // ones.
        float* values = (float*)model;
        int w = *(int*)((nint)model + 40);
        int h = *(int*)((nint)model + 44);
        // The level moves the quad along z in tenths: level 5 gives z = 0.5 and level 10 gives
        // 1.0.
        float z = *(int*)((nint)model + 36) / 10f;
        glViewport(0, 0, w, h);
        glClearColor(0f, 0f, 0f, 1f);
        glClear(16640u);  // GL_COLOR_BUFFER_BIT | GL_DEPTH_BUFFER_BIT
        glLoadIdentity();
        // Rotation about x uses offset 72 and rotation about y uses offset 76, both in degrees as
        // glRotatef takes them; ModelDrag adds pixel differences to these fields, so one pixel of
        // drag turns the quad by one degree.
        glRotatef(values[18], 1f, 0f, 0f);
        glRotatef(values[19], 0f, 1f, 0f);
        glEnable(3042u);  // GL_BLEND
        glBlendFunc(770u, 771u);  // GL_SRC_ALPHA, GL_ONE_MINUS_SRC_ALPHA
        glColor4f(values[5], values[6], values[7], values[8]);
        glBegin(7u);  // GL_QUADS
        glVertex3f(-0.5f, -0.5f, z);
        glVertex3f(0.5f, -0.5f, z);
        glVertex3f(0.5f, 0.5f, z);
        glVertex3f(-0.5f, 0.5f, z);
        glEnd();
        // The rectangle is drawn after glLoadIdentity, so it ignores the rotation, and it uses the
        // colour still set for the quad.
        if (*(bool*)((nint)model + 84))
        {
            // Converts window pixels to normalized coordinates with y flipped: in a 565 × 580
            // view, (0, 0) maps to (-1, 1) and (565, 580) maps to (1, -1).
            float x1 = 2f * *(int*)((nint)model + 56) / w - 1f, y1 = 1f - 2f * *(int*)((nint)model + 60) / h;
            float x2 = 2f * *(int*)((nint)model + 64) / w - 1f, y2 = 1f - 2f * *(int*)((nint)model + 68) / h;
            glLoadIdentity();
            glBegin(2u);  // GL_LINE_LOOP
            glVertex3f(x1, y1, 0f);
            glVertex3f(x2, y1, 0f);
            glVertex3f(x2, y2, 0f);
            glVertex3f(x1, y2, 0f);
            glEnd();
        }
    }

    /// <summary>
    /// Offset 0 holds the device context and offset 4 the rendering context; both stay 0 until
    /// ViewCreateContext.
    /// </summary>
    internal unsafe static Win.ViewGL* ConstructViewGL(Win.ViewGL* view)
    {
        *(int*)view = 0;
        *(int*)((nint)view + 4) = 0;
        return view;
    }

    /// <summary>
    /// A double-buffered RGBA pixel format (32 colour, 24 depth bits) on the window's DC, and an
    /// OpenGL rendering context for it.
    /// </summary>
    internal unsafe static void ViewCreateContext(Win.ViewGL* view, HWND__* handle)
    {
        HDC__* dc = GetDC(handle);
        byte* descriptor = stackalloc byte[40];
        *(short*)descriptor = 40;
        descriptor[2] = 1;
        *(int*)(descriptor + 4) = 37;  // PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL | PFD_DOUBLEBUFFER
        descriptor[9] = 32;
        descriptor[23] = 24;
        // Sets the format that ChoosePixelFormat returns for the descriptor; the context is made
        // current later, on the render thread, not here.
        SetPixelFormat(dc, ChoosePixelFormat(dc, descriptor), descriptor);
        *(int*)view = (int)dc;
        *(int*)((nint)view + 4) = (int)wglCreateContext(dc);
    }

    /// <summary>
    /// Must run after the render thread has released the context; GLControllerClose waits for that
    /// before calling this.
    /// </summary>
    internal unsafe static void ViewCloseContext(Win.ViewGL* view, HWND__* handle)
    {
        wglDeleteContext(ViewGetRenderingContext(view));
        ReleaseDC(handle, ViewGetDeviceContext(view));
        *(int*)view = 0;
        *(int*)((nint)view + 4) = 0;
    }

    internal unsafe static HDC__* ViewGetDeviceContext(Win.ViewGL* view)
    {
        return (HDC__*)*(int*)view;
    }

    internal unsafe static HGLRC__* ViewGetRenderingContext(Win.ViewGL* view)
    {
        return (HGLRC__*)*(int*)((nint)view + 4);
    }

    /// <summary>
    /// The form's trackbars: red, green, blue, transparency, level. Each value label has the id of
    /// its trackbar + 100.
    /// </summary>
    internal static readonly int[] formTrackbars = { 1007, 1008, 1009, 1012, 1026 };

    /// <summary>
    /// Form view layout: 0 the model, 4 the dialog, 8–24 the five trackbars, 28–44 their value
    /// labels, 48 the text control 1040; Main allocates 52 bytes.
    /// </summary>
    internal unsafe static Win.ViewFormGL* ConstructViewFormGL(Win.ViewFormGL* view, ModelGL* model)
    {
        *(int*)view = (int)model;
        return view;
    }

    internal unsafe static void ViewFormInitialize(Win.ViewFormGL* view, HWND__* dialog)
    {
        *(int*)((nint)view + 4) = (int)dialog;
        for (int i = 0; i < 5; i++)
        {
            // Each label's id is its trackbar's id plus 100, so trackbar 1007 has label 1107.
            HWND__* trackbar = GetDlgItem(dialog, formTrackbars[i]);
            *(int*)((nint)view + 8 + i * 4) = (int)trackbar;
            *(int*)((nint)view + 28 + i * 4) = (int)GetDlgItem(dialog, formTrackbars[i] + 100);
            // The range maxima are 255 for the three colours, 100 for transparency and 10 for
            // level. The maximum goes in lParam's high word with 0 in the low word, e.g. 100 << 16
            // = 6553600, and wParam 1 asks for a redraw.
            SendMessage(trackbar, 1030u, 1u, (i < 3 ? 255 : i == 3 ? 100 : 10) << 16);  // TBM_SETRANGE 0..max
        }
        *(int*)((nint)view + 48) = (int)GetDlgItem(dialog, 1040);
        // Sets the trackbars to the model's current values right after their ranges are in place.
        ViewFormUpdate(view);
    }

    /// <summary>
    /// Trackbars and labels follow the model's chosen values: colour = pos/255, alpha = 1 - pos/100,
    /// level = pos.
    /// </summary>
    internal unsafe static void ViewFormUpdate(Win.ViewFormGL* view)
    {
        // The view's model pointer is read as floats because the model starts with the chosen
        // colour; index 4 is the level, read as an int.
        float* chosen = (float*)*(int*)view;
        for (int i = 0; i < 5; i++)
        {
            // Inverts the mapping in FormControllerHorizontalScroll: red 128 / 255 ≈ 0.502 gives
            // back round(128.0) = 128, alpha 0.7 gives 30, and the level is shown as stored.
            int position = i < 3 ? (int)Math.Round(chosen[i] * 255f) : i == 3 ? (int)Math.Round((1f - chosen[3]) * 100f) : *(int*)(chosen + 4);
            HWND__* trackbar = (HWND__*)*(int*)((nint)view + 8 + i * 4);
            SendMessage(trackbar, 1029u, 1u, position);  // TBM_SETPOS
            ViewFormUpdateTrackbar(view, trackbar, position);
        }
    }

    internal unsafe static void ViewFormUpdateTrackbar(Win.ViewFormGL* view, HWND__* trackbar, int position)
    {
        // Finds the trackbar among the five stored handles; a handle that is not among them
        // changes no label.
        for (int i = 0; i < 5; i++)
        {
            if (*(int*)((nint)view + 8 + i * 4) == (int)trackbar)
            {
                // fixed pins the temporary string so its characters can be passed to
                // SetWindowTextW.
                fixed (char* text = position.ToString())
                {
                    SetWindowTextW((HWND__*)*(int*)((nint)view + 28 + i * 4), text);
                }
            }
        }
    }

    internal unsafe static void ViewFormShowText(Win.ViewFormGL* view, string s)
    {
        // The context owns the converted text and frees it when disposed, so the pointer is used
        // only inside the using block.
        using (msclr.interop.marshal_context context = new msclr.interop.marshal_context())
        {
            SetWindowTextW((HWND__*)*(int*)((nint)view + 48), context.MarshalString(s));
        }
    }

    /// <summary>
    /// Copies twice: first into HGlobal memory, then through StringAssign into a new buffer owned
    /// by os, after which the HGlobal copy is freed. os must start with a buffer pointer that is 0
    /// or one it owns.
    /// </summary>
    internal unsafe static void MarshalString(string s, std.AnsiString* os)
    {
        IntPtr native = Marshal.StringToHGlobalAnsi(s);
        sbyte* arg = (sbyte*)native;
        AnsiStringAssign(os, arg);
        Marshal.FreeHGlobal(native);
    }

    internal unsafe static void MarshalString(string s, std.WideString* os)
    {
        IntPtr native = Marshal.StringToHGlobalUni(s);
        char* arg = (char*)native;
        WideStringAssign(os, arg);
        Marshal.FreeHGlobal(native);
    }

    internal unsafe static std.AnsiString* AnsiStringAssign(std.AnsiString* str, sbyte* text)
    {
        return (std.AnsiString*)StringAssign(str, (byte*)text, 1);
    }

    internal unsafe static std.WideString* WideStringAssign(std.WideString* str, char* text)
    {
        return (std.WideString*)StringAssign(str, (byte*)text, 2);
    }

    /// <summary>
    /// Copies the NUL-ended text of size-byte characters into a new heap buffer, frees the old one
    /// and sets length and capacity.
    /// </summary>
    internal unsafe static void* StringAssign(void* str, byte* text, int size)
    {
        int length = 0;
        // Counts characters up to the first NUL, reading bytes when size is 1 and chars when it is
        // 2. Example: "Reset" as wide text gives a length of 5 and a 12-byte buffer.
        while ((size == 1 ? text[length] : ((char*)text)[length]) != 0)
        {
            length++;
        }
        byte* copy = (byte*)@new((uint)((length + 1) * size));
        // Copies only the counted characters.
        Buffer.MemoryCopy(text, copy, length * size, length * size);
        // The old buffer is deleted before the new one is stored, so the string never holds two
        // buffers.
        delete((void*)*(int*)str);
        *(int*)str = (int)copy;
        *(int*)((nint)str + 16) = length;
        *(int*)((nint)str + 20) = length;
        return str;
    }

    internal unsafe static void cxj(void* memory)
    {
        delete(memory);
    }

    internal unsafe static int GLControllerPaint(Win.ControllerGL* controller)
    {
        return 0;
    }

    internal unsafe static int GLControllerCommand(Win.ControllerGL* controller, int id, int cmd, int msg)
    {
        return 0;
    }

    /// <summary>
    /// Bridges _beginthread's void* argument to the controller pointer.
    /// </summary>
    internal unsafe static void GLControllerThreadFunction(void* arg)
    {
        GLControllerRunThread((Win.ControllerGL*)arg);
    }

    /// <summary>
    /// Makes the view's rendering context and starts the render thread: the loop flag @16 keeps it
    /// drawing, @17 stays set until it has ended.
    /// </summary>
    internal unsafe static int GLControllerCreate(Win.ControllerGL* controller)
    {
        // Runs inside CreateWindowExW for the GL window, right after the window procedure has
        // stored the handle at offset 4.
        ViewCreateContext((Win.ViewGL*)*(int*)((nint)controller + 12), (HWND__*)*(int*)((nint)controller + 4));
        *(bool*)((nint)controller + 16) = true;
        *(bool*)((nint)controller + 17) = true;
        // Both flags are set before the thread starts, so the loop sees true on its first test,
        // and a Close that arrives before the thread runs still waits for it.
        _beginthread(&GLControllerThreadFunction, 0u, controller);
        return 0;
    }

    internal unsafe static int GLControllerClose(Win.ControllerGL* controller)
    {
        *(bool*)((nint)controller + 16) = false;
        // Clearing the loop flag stops the thread after its current frame; the spin then waits
        // until the thread has released the context and cleared the running flag.
        while (*(bool*)((nint)controller + 17))
        {
            Sleep(1u);
        }
        // Only then is the context deleted and the device context released; the window is
        // destroyed last.
        ViewCloseContext((Win.ViewGL*)*(int*)((nint)controller + 12), (HWND__*)*(int*)((nint)controller + 4));
        DestroyWindow((HWND__*)*(int*)((nint)controller + 4));
        return 0;
    }

    internal unsafe static void GLControllerRunThread(Win.ControllerGL* controller)
    {
        Win.ViewGL* view = (Win.ViewGL*)*(int*)((nint)controller + 12);
        // The context becomes current on this thread only, so all GL calls in ModelDraw run here.
        wglMakeCurrent(ViewGetDeviceContext(view), ViewGetRenderingContext(view));
        while (*(bool*)((nint)controller + 16))
        {
            ModelDraw((ModelGL*)*(int*)((nint)controller + 8));
            SwapBuffers(ViewGetDeviceContext(view));
            // Each frame waits at least 1 ms after the swap.
            Sleep(1u);
        }
        // The context is released before the running flag is cleared, because that flag is what
        // GLControllerClose waits on.
        wglMakeCurrent(null, null);
        *(bool*)((nint)controller + 17) = false;
    }

    internal unsafe static int GLControllerLeftButtonDown(Win.ControllerGL* controller, uint state, int x, int y)
    {
        ModelSetMousePosition((ModelGL*)*(int*)((nint)controller + 8), x, y);
        // A state of exactly 1 means the left button with no other key flag in wParam; any other
        // combination moves the mouse point but starts no selection.
        if (state == 1u)
        {
            ModelSetLeftButtonDown((ModelGL*)*(int*)((nint)controller + 8), true);
            ModelBeginSelection((ModelGL*)*(int*)((nint)controller + 8));
        }
        return 0;
    }

    internal unsafe static int GLControllerLeftButtonUp(Win.ControllerGL* controller, uint state, int x, int y)
    {
        // Reports before the flag is cleared, since ModelEndSelection reports only while the flag
        // is set.
        ModelEndSelection((ModelGL*)*(int*)((nint)controller + 8));
        ModelSetLeftButtonDown((ModelGL*)*(int*)((nint)controller + 8), false);
        ModelSetMousePosition((ModelGL*)*(int*)((nint)controller + 8), x, y);
        return 0;
    }

    internal unsafe static int GLControllerRightButtonDown(Win.ControllerGL* controller, uint state, int x, int y)
    {
        // A drag starts only for a state of exactly 2; the drag start and the mouse point are then
        // both the click point.
        if (state == 2u)
        {
            ModelSetRightButtonDown((ModelGL*)*(int*)((nint)controller + 8), true);
            ModelSetDragStart((ModelGL*)*(int*)((nint)controller + 8), x, y);
        }
        ModelSetMousePosition((ModelGL*)*(int*)((nint)controller + 8), x, y);
        return 0;
    }

    internal unsafe static int GLControllerRightButtonUp(Win.ControllerGL* controller, uint state, int x, int y)
    {
        ModelSetMousePosition((ModelGL*)*(int*)((nint)controller + 8), x, y);
        ModelSetRightButtonDown((ModelGL*)*(int*)((nint)controller + 8), false);
        return 0;
    }

    internal unsafe static int GLControllerMouseMove(Win.ControllerGL* controller, uint state, int x, int y)
    {
        // With both buttons or extra keys held the state is neither 1 nor 2, and the mouse point
        // stays where it was.
        if (state == 1u)
        {
            ModelSetMousePosition((ModelGL*)*(int*)((nint)controller + 8), x, y);
        }
        if (state == 2u)
        {
            ModelSetMousePosition((ModelGL*)*(int*)((nint)controller + 8), x, y);
            ModelDrag((ModelGL*)*(int*)((nint)controller + 8));
        }
        // Runs on every move, but moves the selection end only while the left-button flag is set.
        ModelTrackMouse((ModelGL*)*(int*)((nint)controller + 8));
        return 0;
    }

    internal unsafe static int GLControllerSize(Win.ControllerGL* controller, int w, int h, uint wParam)
    {
        // The window size from message 5 (the Size slot) goes into the model for the next frame's
        // viewport.
        ModelResizeWindow((ModelGL*)*(int*)((nint)controller + 8), w, h);
        return 0;
    }

    internal unsafe static int GLControllerResize(Win.ControllerGL* controller, int x, int y)
    {
        // Moves the GL window to the top-left corner at x by y and stores the same size in the
        // model.
        SetWindowPos(ControllerGetHandle((Win.Controller*)controller), null, 0, 0, x, y, 4u);
        ModelResizeWindow((ModelGL*)*(int*)((nint)controller + 8), x, y);
        return 0;
    }

    internal unsafe static int MainControllerCreate(Win.ControllerMain* controller)
    {
        int result = 0;
        return result;
    }

    internal unsafe static int MainControllerClose(Win.ControllerMain* controller)
    {
        // Sends message 16 to each child window through enumerateChildren; for the GL window it
        // reaches slot 0 and runs GLControllerClose, so the render thread is stopped before the
        // main window is destroyed.
        EnumChildWindows((HWND__*)*(int*)((nint)controller + 4), &enumerateChildren, 16);
        DestroyWindow((HWND__*)*(int*)((nint)controller + 4));
        int result = 0;
        return result;
    }

    internal unsafe static int MainControllerSize(Win.ControllerMain* controller, int w, int h, uint wParam)
    {
        // Main created the status bar with id 1010.
        HWND__* statusBar = GetDlgItem((HWND__*)*(int*)((nint)controller + 4), 1010);
        // Passes the size message on with zero parameters, then invalidates the bar so it
        // repaints.
        SendMessage(statusBar, 5u, 0u, 0);
        InvalidateRect(statusBar, null, 0);
        int result = 0;
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool enumerateChildren(HWND__* handle, int lParam)
    {
        // Sends 16 only when the caller passed 16, and returns true so the enumeration goes on
        // through every child.
        if (lParam == 16)
        {
            SendMessage(handle, 16u, 0u, 0);
        }
        return true;
    }

    /// <summary>
    /// The log goes to its window; the model, views, controllers and windows are made and laid
    /// out; the message loop runs until WM_QUIT, whose wParam is returned.
    /// </summary>
    internal unsafe static int Main()
    {
        // Mode 1 starts the log dialog's thread before anything can report.
        LogSetMode(1);
        HINSTANCE__* instance = GetModuleHandleW(null);
        // Each allocation covers the highest offset its type uses: 140 for the model (last field
        // at 136), 52 for the form view, 20 for the GL controller, 1116 for a Window (last at
        // 1112) and 36 for a dialog window.
        ModelGL* model = ConstructModelGL((ModelGL*)@new(140u));
        Win.ViewGL* viewGL = ConstructViewGL((Win.ViewGL*)@new(8u));
        Win.ViewFormGL* viewForm = ConstructViewFormGL((Win.ViewFormGL*)@new(52u), model);
        Win.ControllerMain* mainController = ConstructControllerMain((Win.ControllerMain*)@new(8u));
        Win.ControllerGL* glController = ConstructControllerGL((Win.ControllerGL*)@new(20u), model, viewGL);
        Win.ControllerFormGL* formController = ConstructControllerFormGL((Win.ControllerFormGL*)@new(16u), model, viewForm);
        *(int*)((nint)model + 80) = (int)formController;  // the model reports through the form

        // The main window is created first because its handle is the parent of the status bar, the
        // GL window and the form dialog.
        Win.Window* mainWindow = ConstructWindow((Win.Window*)@new(1116u), instance, "Program", null, (Win.Controller*)mainController);
        WindowSetWidth(mainWindow, 1000);
        WindowSetHeight(mainWindow, 600);
        HWND__* mainHandle = WindowCreate(mainWindow);
        fixed (char* statusBar = "msctls_statusbar32")
        {
            // The child id 1010 goes in the menu argument; MainControllerSize finds the bar by
            // that id.
            CreateWindowExW(0u, statusBar, null, 0x50000000u, 0, 0, 0, 0, mainHandle, (void*)1010, instance, null);  // WS_CHILD | WS_VISIBLE
        }

        Win.Window* glWindow = ConstructWindow((Win.Window*)@new(1116u), instance, "GL", mainHandle, (Win.Controller*)glController);
        // Replaces the default class style 3 set by ConstructWindow.
        WindowSetClassStyle(glWindow, 32u);  // CS_OWNDC
        WindowSetWindowStyle(glWindow, 0x56000000u);  // WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN
        *(int*)((nint)glWindow + 1104) = 1000;  // its control id
        // Creating the GL window runs GLControllerCreate inside CreateWindowExW, so the render
        // thread is already running when this returns.
        WindowCreate(glWindow);

        // Uses template 101; the form controller reaches dialogProcedure as the dialog's init
        // parameter.
        Win.DialogWindow* formDialog = ConstructDialogWindow((Win.DialogWindow*)@new(36u), instance, 101, mainHandle, (Win.Controller*)formController);
        DialogWindowSetWidth(formDialog, 450);
        DialogWindowSetHeight(formDialog, 580);
        DialogWindowCreate(formDialog);

        // The GL view fills the left, the form is docked at the right above the status bar.
        int x = WindowGetWidth(mainWindow) - DialogWindowGetWidth(formDialog) + 15;
        // x = 1000 - 450 + 15 = 565, so the GL view is 565 × 580 at the left and the form starts
        // at 550.
        GLControllerResize(glController, x, 580);
        FormControllerResize(formController, x, 580);

        WindowShow(mainWindow, 10);  // SW_SHOWDEFAULT
        DialogWindowShow(formDialog, 5);  // SW_SHOW
        tagMSG msg;
        // GetMessage returns 0 for WM_QUIT and -1 on error; both end the loop.
        while (GetMessage(&msg, null, 0u, 0u) > 0)
        {
            DispatchMessage(&msg);
        }
        // This is the quit message's wParam, which is 0 when it comes from the Destroy default.
        return (int)msg.wParam;
    }

    /// <summary>
    /// Dialog window layout: 0 the dialog handle, 4 the parent, 8 the template id, 20 and 24 width
    /// and height, 28 the instance, 32 the controller; offsets 12 and 16 are zeroed and nothing
    /// here reads them.
    /// </summary>
    internal unsafe static Win.DialogWindow* ConstructDialogWindow(Win.DialogWindow* window, HINSTANCE__* hInst, ushort id, HWND__* hParent, Win.Controller* ctrl)
    {
        *(int*)window = 0;
        *(int*)((nint)window + 4) = (int)hParent;
        *(short*)((nint)window + 8) = (short)id;
        *(int*)((nint)window + 12) = 0;
        *(int*)((nint)window + 16) = 0;
        *(int*)((nint)window + 28) = (int)hInst;
        *(int*)((nint)window + 32) = (int)ctrl;
        return window;
    }

    internal unsafe static void DestroyDialogWindow(Win.DialogWindow* window)
    {
    }

    internal unsafe static void DialogWindowShow(Win.DialogWindow* window, int cmdShow)
    {
        ShowWindow((HWND__*)*(int*)window, cmdShow);
        UpdateWindow((HWND__*)*(int*)window);
    }

    /// <summary>
    /// The template id is passed as a pointer whose value is the id, and the controller as the init
    /// parameter that dialogProcedure receives with message 272.
    /// </summary>
    internal unsafe static HWND__* DialogWindowCreate(Win.DialogWindow* window)
    {
        *(int*)window = (int)CreateDialogParamW((HINSTANCE__*)*(int*)((nint)window + 28), (char*)*(ushort*)((nint)window + 8), (HWND__*)*(int*)((nint)window + 4), &dialogProcedure, *(int*)((nint)window + 32));
        return (HWND__*)*(int*)window;
    }

    internal unsafe static void LogWrite(std.WideString* str)
    {
        LoggerPut(GetLogger(), str);
    }

    internal unsafe static void LogSetMode(int mode)
    {
        LoggerSetMode(GetLogger(), mode);
    }

    internal unsafe static Win.Logger* logger;

    /// <summary>
    /// Created on first use, so LogSetMode and LogWrite share one logger; offset 0 holds the mode
    /// and offset 4 the log dialog's handle.
    /// </summary>
    internal unsafe static Win.Logger* GetLogger()
    {
        if (logger == null)
        {
            logger = (Win.Logger*)@new(8u);
        }
        return logger;
    }

    internal unsafe static void LoggerSetMode(Win.Logger* log, int mode)
    {
        *(int*)log = mode;
        // The thread is started only for mode 1, and only while no dialog handle is stored.
        if (mode == 1 && *(int*)((nint)log + 4) == 0)
        {
            _beginthread(&LogThreadFunction, 0u, log);
        }
    }

    /// <summary>
    /// The log thread: it makes the log dialog (template 102) and runs its own message loop until
    /// WM_QUIT.
    /// </summary>
    internal unsafe static void LogThreadFunction(void* arg)
    {
        *(int*)((nint)arg + 4) = (int)CreateDialogParamW(GetModuleHandleW(null), (char*)102, null, &logDialogProc, 0);
        // The dialog was created on this thread, so this loop dispatches its messages. The loop
        // ends when logDialogProc posts quit on destroy, which affects only this thread's queue
        // and leaves Main's loop running.
        tagMSG msg;
        while (GetMessage(&msg, null, 0u, 0u) > 0)
        {
            DispatchMessage(&msg);
        }
    }

    /// <summary>
    /// Mode 0 appends the line to Program.log beside the exe; mode 1 waits until the log dialog
    /// exists and adds the line to its list 2001 (LB_ADDSTRING).
    /// </summary>
    internal unsafe static void LoggerPut(Win.Logger* log, std.WideString* str)
    {
        // The string's first int is its buffer; new string(text) reads up to the first NUL.
        char* text = (char*)*(int*)str;
        if (*(int*)log == 0)
        {
            // Mode 0 writes from the calling thread, one line per call.
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.log"), new string(text) + Environment.NewLine);
            return;
        }
        // Waits for the log thread to store the dialog handle, so a put in mode 1 blocks until the
        // dialog exists.
        while (*(int*)((nint)log + 4) == 0)
        {
            Sleep(1u);
        }
        // SendMessage to a window owned by the log thread blocks until that thread has handled the
        // message.
        SendMessage(GetDlgItem((HWND__*)*(int*)((nint)log + 4), 2001), 384u, 0u, (int)text);
    }

    internal unsafe static int logDialogProc(HWND__* hwnd, uint message, uint wParam, int lParam)
    {
        // Returns 1 for the messages it handles and 0 for the rest, which leaves those to the
        // dialog's default handling.
        switch (message)
        {
            case 2u:
                // Message 2 ends the log thread's loop once the dialog is gone.
                PostQuitMessage(0);
                return 1;
            case 16u:
                // Message 16 destroys the dialog, which then receives message 2.
                DestroyWindow(hwnd);
                return 1;
            case 273u:
                // Acts on the control id in wParam's low word, and only when the high word is 0.
                switch ((ushort)wParam)
                {
                    case 2002:
                        if ((ushort)(wParam >> 16) == 0)
                        {
                            SendMessage(GetDlgItem(hwnd, 2001), 388u, 0u, 0);
                        }
                        break;
                    case 2003:
                        if ((ushort)(wParam >> 16) == 0)
                        {
                            ShowWindow(hwnd, 6);
                        }
                        break;
                }
                return 1;
            case 275u:
            case 272u:
                return 1;
        }
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool WideSentryIsGood(std.WideOutputStream.sentry* sentry)
    {
        return *(bool*)((nint)sentry + 4);
    }

    internal unsafe static std.WideFill* ConstructWideFill(std.WideFill* fill, [MarshalAs(UnmanagedType.U2)]char _Ch)
    {
        WideFillAssign(fill, _Ch);
        return fill;
    }

    internal unsafe static std.WideFill* WideFillAssign(std.WideFill* fill, [MarshalAs(UnmanagedType.U2)]char _Ch)
    {
        *(char*)fill = _Ch;
        return fill;
    }

    /// <summary>
    /// These wrappers call the wide-character message functions, matching the W window classes and
    /// procedures used here.
    /// </summary>
    internal unsafe static int GetMessage(tagMSG* lpMsg, HWND__* hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
    {
        return GetMessageW(lpMsg, hWnd, wMsgFilterMin, wMsgFilterMax);
    }

    internal unsafe static int DispatchMessage(tagMSG* lpMsg)
    {
        return DispatchMessageW(lpMsg);
    }

    /// <summary>
    /// Window layout: 0 the handle, 8 the class style, 40 the menu name, 52 and 56 the style and
    /// extended style, 60 the title and 572 the class name (256 chars each), 1084–1096 x, y, width
    /// and height, 1100 the parent, 1104 the child id, 1108 the instance, 1112 the controller.
    /// </summary>
    internal unsafe static Win.Window* ConstructWindow(Win.Window* window, HINSTANCE__* instance, string name, HWND__* parent, Win.Controller* controller)
    {
        *(int*)window = 0;
        *(int*)((nint)window + 4) = 48;
        *(int*)((nint)window + 8) = 3;            // CS_HREDRAW | CS_VREDRAW
        *(int*)((nint)window + 40) = 0;
        *(int*)((nint)window + 52) = 0x00CF0000;  // WS_OVERLAPPEDWINDOW
        *(int*)((nint)window + 56) = 0;
        for (int i = 0; i < 256; i++)
        {
            // The title and the class name get the same text, cut at 255 characters so the last
            // char stays NUL. Example: "GL" fills 'G', 'L' and 254 NULs.
            char c = i < name.Length && i < 255 ? name[i] : '\0';
            *(char*)((nint)window + 60 + i * 2) = c;
            *(char*)((nint)window + 572 + i * 2) = c;
        }
        // Covers the four ints at 1084, 1088, 1092 and 1096; WindowSetWidth and WindowSetHeight
        // later overwrite the last two.
        for (int offset = 1084; offset < 1100; offset += 4)
        {
            *(int*)((nint)window + offset) = int.MinValue;  // CW_USEDEFAULT place and size
        }
        *(int*)((nint)window + 1100) = (int)parent;
        *(int*)((nint)window + 1104) = 0;
        *(int*)((nint)window + 1108) = (int)instance;
        *(int*)((nint)window + 1112) = (int)controller;
        return window;
    }

    /// <summary>
    /// Registers the window's class with windowProcedure and creates the window, handing it the
    /// controller.
    /// </summary>
    internal unsafe static HWND__* WindowCreate(Win.Window* window)
    {
        // The class takes its style, menu name and instance from the Window; its name is the
        // Window's own text at 572, so each window name registers a class of its own.
        WNDCLASSEXW windowClass = default;
        windowClass.style = *(uint*)((nint)window + 8);
        windowClass.lpfnWndProc = &windowProcedure;
        windowClass.hInstance = (HINSTANCE__*)*(int*)((nint)window + 1108);
        windowClass.lpszMenuName = (char*)*(int*)((nint)window + 40);
        windowClass.lpszClassName = (char*)((nint)window + 572);
        RegisterClassExW(&windowClass);
        *(int*)window = (int)CreateWindowExW(*(uint*)((nint)window + 56), (char*)((nint)window + 572), (char*)((nint)window + 60), *(uint*)((nint)window + 52), *(int*)((nint)window + 1084), *(int*)((nint)window + 1088), *(int*)((nint)window + 1092), *(int*)((nint)window + 1096), (HWND__*)*(int*)((nint)window + 1100), (void*)*(int*)((nint)window + 1104), windowClass.hInstance, (void*)*(int*)((nint)window + 1112));
        // This is the handle stored at offset 0, which WindowShow and WindowGetHandle read.
        return (HWND__*)*(int*)window;
    }

    internal unsafe static void WindowShow(Win.Window* window, int cmdShow)
    {
        ShowWindow((HWND__*)*(int*)window, cmdShow);
        UpdateWindow((HWND__*)*(int*)window);
    }

    internal unsafe static HWND__* WindowGetHandle(Win.Window* window)
    {
        return (HWND__*)*(int*)window;
    }

    internal unsafe static void WindowSetClassStyle(Win.Window* window, uint style)
    {
        *(int*)((nint)window + 8) = (int)style;
    }

    internal unsafe static void WindowSetMenuName(Win.Window* window, char* name)
    {
        *(int*)((nint)window + 40) = (int)name;
    }

    internal unsafe static void WindowSetWindowStyle(Win.Window* window, uint style)
    {
        *(int*)((nint)window + 52) = (int)style;
    }

    internal unsafe static void WindowSetWindowStyleEx(Win.Window* window, uint style)
    {
        *(int*)((nint)window + 56) = (int)style;
    }

    /// <summary>
    /// Width and height take effect only through WindowCreate; after creation they change the
    /// stored value but not the window. WindowGetWidth returns the stored value, which Main uses
    /// for layout.
    /// </summary>
    internal unsafe static void WindowSetWidth(Win.Window* window, int w)
    {
        *(int*)((nint)window + 1092) = w;
    }

    internal unsafe static void WindowSetHeight(Win.Window* window, int h)
    {
        *(int*)((nint)window + 1096) = h;
    }

    internal unsafe static int WindowGetWidth(Win.Window* window)
    {
        return *(int*)((nint)window + 1092);
    }

    internal unsafe static HWND__* DialogWindowGetHandle(Win.DialogWindow* window)
    {
        return (HWND__*)*(int*)window;
    }

    /// <summary>
    /// Only stored: DialogWindowCreate does not pass the size on, and Main reads the width back for
    /// layout.
    /// </summary>
    internal unsafe static void DialogWindowSetWidth(Win.DialogWindow* window, int w)
    {
        *(int*)((nint)window + 20) = w;
    }

    internal unsafe static void DialogWindowSetHeight(Win.DialogWindow* window, int h)
    {
        *(int*)((nint)window + 24) = h;
    }

    internal unsafe static int DialogWindowGetWidth(Win.DialogWindow* window)
    {
        return *(int*)((nint)window + 20);
    }

    internal static float fabsf(float _X)
    {
        return (float)fabs(_X);
    }

    internal static double pow(double _X, int _Y)
    {
        return IntegerPower(_X, _Y);
    }

    internal static float abs(float _X)
    {
        return fabsf(_X);
    }

    /// <summary>
    /// By repeated squaring; a negative n gives 1 / x^-n.
    /// </summary>
    internal static double IntegerPower(double x, int n)
    {
        double result = 1.0;
        // Takes the exponent's magnitude as a long, so n = int.MinValue does not overflow in
        // Math.Abs. Example x = 2, n = 5: k = 5 multiplies the result by 2, k = 2 skips while x
        // becomes 4 and then 16, and k = 1 multiplies by 16, giving 32; n = -2 gives 1 / 4 and n =
        // 0 gives 1.
        for (long k = Math.Abs((long)n); k > 0; k >>= 1, x *= x)
        {
            if ((k & 1) != 0)
                result *= x;
        }
        return n < 0 ? 1.0 / result : result;
    }

    internal static double fabs(double _X)
    {
        return Math.Abs(_X);
    }

    internal unsafe static void DestroyJanitor(Janitor* janitor)
    {
    }

    internal unsafe static void JanitorCleanUp(Janitor* janitor)
    {
    }

    /// <summary>
    /// Copies an int and the byte after it.
    /// </summary>
    [SpecialName]
    internal unsafe static MatrixType* MatrixTypeAssign(MatrixType* matrixType, MatrixType* mt)
    {
        *(int*)matrixType = *(int*)mt;
        *(byte*)((nint)matrixType + 4) = *(byte*)((nint)mt + 4);
        return matrixType;
    }

    internal unsafe static ArrayLengthSpecifier* ConstructArrayLengthSpecifier(ArrayLengthSpecifier* specifier, int l)
    {
        *(int*)specifier = l;
        return specifier;
    }

    internal unsafe static void DestroyBaseMatrix(BaseMatrix* matrix)
    {
    }

    internal unsafe static short GeneralMatrixSimpleAddOK(GeneralMatrix* matrix, GeneralMatrix* b)
    {
        return 0;
    }

    /// <summary>
    /// General matrix layout used by the routines below: 4 a tag set to -1, 8 the rows, 12 the
    /// columns, 16 the number of stored elements, 20 the store of doubles; offset 0 is left as it
    /// is.
    /// </summary>
    internal unsafe static void ConstructGeneralMatrix(GeneralMatrix* matrix)
    {
        *(int*)((nint)matrix + 20) = 0;
        *(int*)((nint)matrix + 16) = 0;
        *(int*)((nint)matrix + 8) = 0;
        *(int*)((nint)matrix + 12) = 0;
        *(int*)((nint)matrix + 4) = -1;
    }

    internal unsafe static int GeneralMatrixRowCount(GeneralMatrix* matrix)
    {
        return *(int*)((nint)matrix + 8);
    }

    internal unsafe static void GeneralMatrixSolve(GeneralMatrix* matrix, MatrixColX* colX, MatrixColX* colXy)
    {
    }

    internal unsafe static void GeneralMatrixRestoreRow(GeneralMatrix* matrix, MatrixRowCol* a)
    {
    }

    internal unsafe static void GeneralMatrixRestoreCol(GeneralMatrix* matrix, MatrixRowCol* a)
    {
    }

    internal unsafe static void GeneralMatrixRestoreCol(GeneralMatrix* matrix, MatrixColX* A)
    {
    }

    internal unsafe static void GeneralMatrixSetParameters(GeneralMatrix* matrix, GeneralMatrix* A)
    {
    }

    /// <summary>
    /// Sums over the stored elements counted at offset 16, not rows × columns, so band and
    /// symmetric forms count each stored place once; with no stored elements the store is not read
    /// and the result is 0.
    /// </summary>
    internal unsafe static double GeneralMatrixSum(GeneralMatrix* matrix)
    {
        double result = 0.0;
        double* store = (double*)*(int*)((nint)matrix + 20);
        for (int i = *(int*)((nint)matrix + 16) - 1; i >= 0; i--)
            result += store[i];
        return result;
    }

    internal unsafe static double GeneralMatrixSumSquare(GeneralMatrix* matrix)
    {
        double result = 0.0;
        double* store = (double*)*(int*)((nint)matrix + 20);
        for (int i = *(int*)((nint)matrix + 16) - 1; i >= 0; i--)
            result += store[i] * store[i];
        return result;
    }

    internal unsafe static double GeneralMatrixSumAbsoluteValue(GeneralMatrix* matrix)
    {
        double result = 0.0;
        double* store = (double*)*(int*)((nint)matrix + 20);
        for (int i = *(int*)((nint)matrix + 16) - 1; i >= 0; i--)
            result += Math.Abs(store[i]);
        return result;
    }

    /// <summary>
    /// Starts at 0, which is also the result for an empty store.
    /// </summary>
    internal unsafe static double GeneralMatrixMaximumAbsoluteValue(GeneralMatrix* matrix)
    {
        double result = 0.0;
        double* store = (double*)*(int*)((nint)matrix + 20);
        for (int i = *(int*)((nint)matrix + 16) - 1; i >= 0; i--)
            result = Math.Max(result, Math.Abs(store[i]));
        return result;
    }

    /// <summary>
    /// Returns 0 for a count of 0 or less; otherwise it returns a new block of count × size bytes
    /// with the same contents, e.g. 6 doubles copy 48 bytes.
    /// </summary>
    internal unsafe static int HeapCopy(int address, int count, int size)
    {
        if (count <= 0)
            return 0;
        void* result = @new((uint)(count * size));
        Buffer.MemoryCopy((void*)address, result, count * size, count * size);
        return (int)result;
    }

    /// <summary>
    /// Fields 8 to size come from A, with a copy of A's elements; vtable and tag stay.
    /// </summary>
    internal unsafe static void GeneralMatrixCopy(GeneralMatrix* matrix, GeneralMatrix* A, int size)
    {
        // The target's old store is deleted first, because the byte copy below overwrites its
        // pointer with A's.
        delete((void*)*(int*)((nint)matrix + 20));
        Buffer.MemoryCopy((void*)((nint)A + 8), (void*)((nint)matrix + 8), size - 8, size - 8);
        *(int*)((nint)matrix + 20) = HeapCopy(*(int*)((nint)A + 20), *(int*)((nint)A + 16), 8);
    }

    /// <summary>
    /// Frees the store and zeroes every int from offset 8 up to size, so the sizes, the store
    /// pointer and any subtype fields all read as empty.
    /// </summary>
    internal unsafe static void GeneralMatrixRelease(GeneralMatrix* matrix, int size)
    {
        delete((void*)*(int*)((nint)matrix + 20));
        for (int offset = 8; offset < size; offset += 4)
            *(int*)((nint)matrix + offset) = 0;
    }

    /// <summary>
    /// The row pointers point into the store, so they are dropped before the store changes and
    /// built again afterwards.
    /// </summary>
    internal unsafe static void NricMatrixResize(nricMatrix* matrix, int m, int n)
    {
        NricMatrixDeleteRowPointer(matrix);
        MatrixResize((Matrix*)matrix, m, n);
        NricMatrixMakeRowPointer(matrix);
    }

    internal unsafe static void NricMatrixResizeKeep(nricMatrix* matrix, int m, int n)
    {
        NricMatrixDeleteRowPointer(matrix);
        MatrixResizeKeep((Matrix*)matrix, m, n);
        NricMatrixMakeRowPointer(matrix);
    }

    /// <summary>
    /// Takes the same steps as NricMatrixResize.
    /// </summary>
    internal unsafe static void NricMatrixResetSize(nricMatrix* matrix, int m, int n)
    {
        NricMatrixDeleteRowPointer(matrix);
        MatrixResize((Matrix*)matrix, m, n);
        NricMatrixMakeRowPointer(matrix);
    }

    internal unsafe static void MatrixResize(Matrix* matrix, int nr, int nc)
    {
        // The old elements are not kept, and a size of nr × nc ≤ 0 leaves no store. Example: 3 × 4
        // allocates 12 doubles, 96 bytes.
        delete((void*)*(int*)((nint)matrix + 20));
        *(int*)((nint)matrix + 8) = nr;
        *(int*)((nint)matrix + 12) = nc;
        *(int*)((nint)matrix + 16) = nr * nc;
        *(int*)((nint)matrix + 20) = nr * nc > 0 ? (int)@new((uint)(nr * nc * 8)) : 0;
    }

    /// <summary>
    /// The top-left overlap of the old and new sizes keeps its elements.
    /// </summary>
    internal unsafe static void MatrixResizeKeep(Matrix* matrix, int nr, int nc)
    {
        int rows = *(int*)((nint)matrix + 8), columns = *(int*)((nint)matrix + 12);
        double* old = (double*)*(int*)((nint)matrix + 20);
        *(int*)((nint)matrix + 20) = 0;
        // The store field was cleared just before, so MatrixResize does not delete the old
        // elements that still have to be copied.
        MatrixResize(matrix, nr, nc);
        double* store = (double*)*(int*)((nint)matrix + 20);
        // Row-major copy of the overlap. Example: going from 2 × 3 to 3 × 2 copies rows 0–1 and
        // columns 0–1; row 2 of the new store is not written.
        for (int i = 0; i < Math.Min(rows, nr); i++)
        {
            for (int j = 0; j < Math.Min(columns, nc); j++)
                store[i * nc + j] = old[i * columns + j];
        }
        delete(old);
    }

    /// <summary>
    /// 1-based row pointers: entry i (1..rows) holds the address one element before row i, and
    /// the field at offset 24 holds the address one entry before the array; 0 when there are no rows.
    /// </summary>
    internal unsafe static void NricMatrixMakeRowPointer(nricMatrix* matrix)
    {
        int rows = *(int*)((nint)matrix + 8);
        int* rowPointer = rows > 0 ? (int*)@new((uint)(rows * 4)) : null;
        // Example with 4 columns and the store at S: row 0 gets S - 8 and row 1 gets S + 24, so
        // through the offset-24 field, [1][1] is element (0, 0) at S and [2][1] is element (1, 0)
        // at S + 32.
        for (int i = 0; i < rows; i++)
            rowPointer[i] = *(int*)((nint)matrix + 20) + (i * *(int*)((nint)matrix + 12) - 1) * 8;
        *(int*)((nint)matrix + 24) = rows > 0 ? (int)rowPointer - 4 : 0;
    }

    internal unsafe static void NricMatrixDeleteRowPointer(nricMatrix* matrix)
    {
        // The stored value points one entry before the array, so the array itself starts 4 bytes
        // further on.
        if (*(int*)((nint)matrix + 24) != 0)
            delete((void*)(*(int*)((nint)matrix + 24) + 4));
        *(int*)((nint)matrix + 24) = 0;
    }

    internal unsafe static void SymmetricMatrixRestoreCol(SymmetricMatrix* matrix, MatrixRowCol* a)
    {
    }

    /// <summary>
    /// Returns the same object as a GeneralMatrix; no copy is made.
    /// </summary>
    internal unsafe static GeneralMatrix* UpperTriangularMatrixImage(UpperTriangularMatrix* matrix)
    {
        return (GeneralMatrix*)matrix;
    }

    internal unsafe static GeneralMatrix* LowerTriangularMatrixImage(LowerTriangularMatrix* matrix)
    {
        return (GeneralMatrix*)matrix;
    }

    internal unsafe static GeneralMatrix* DiagonalMatrixImage(DiagonalMatrix* matrix)
    {
        return (GeneralMatrix*)matrix;
    }

    internal unsafe static void RowVectorRestoreCol(RowVector* vector, MatrixRowCol* a)
    {
    }

    /// <summary>
    /// A row vector starts with 1 row and 0 columns; ConstructColumnVector is the same with 0 rows
    /// and 1 column.
    /// </summary>
    internal unsafe static void ConstructRowVector(RowVector* vector)
    {
        *(int*)((nint)vector + 20) = 0;
        *(int*)((nint)vector + 16) = 0;
        *(int*)((nint)vector + 8) = 1;
        *(int*)((nint)vector + 12) = 0;
        *(int*)((nint)vector + 4) = -1;
    }

    internal unsafe static void ConstructColumnVector(ColumnVector* vector)
    {
        *(int*)((nint)vector + 20) = 0;
        *(int*)((nint)vector + 16) = 0;
        *(int*)((nint)vector + 8) = 0;
        *(int*)((nint)vector + 12) = 1;
        *(int*)((nint)vector + 4) = -1;
    }

    /// <summary>
    /// Copies a row vector: its 24-byte layout is the general matrix header, and the target gets
    /// its own copy of the elements.
    /// </summary>
    internal unsafe static void bku(RowVector* target, RowVector* source)
    {
        GeneralMatrixCopy((GeneralMatrix*)target, (GeneralMatrix*)source, 24);
    }

    /// <summary>
    /// Frees the row vector's elements and zeroes its sizes.
    /// </summary>
    internal unsafe static void bkt(RowVector* target)
    {
        GeneralMatrixRelease((GeneralMatrix*)target, 24);
    }

    /// <summary>
    /// Clears the padding first, so places outside the matrix add nothing to the result.
    /// </summary>
    internal unsafe static double BandMatrixSumSquare(BandMatrix* matrix)
    {
        BandMatrixCornerClear(matrix);
        return GeneralMatrixSumSquare((GeneralMatrix*)matrix);
    }

    internal unsafe static double BandMatrixSumAbsoluteValue(BandMatrix* matrix)
    {
        BandMatrixCornerClear(matrix);
        return GeneralMatrixSumAbsoluteValue((GeneralMatrix*)matrix);
    }

    internal unsafe static double BandMatrixSum(BandMatrix* matrix)
    {
        BandMatrixCornerClear(matrix);
        return GeneralMatrixSum((GeneralMatrix*)matrix);
    }

    internal unsafe static double BandMatrixMaximumAbsoluteValue(BandMatrix* matrix)
    {
        BandMatrixCornerClear(matrix);
        return GeneralMatrixMaximumAbsoluteValue((GeneralMatrix*)matrix);
    }

    /// <summary>
    /// Row i holds columns i - lower to i + upper; the places outside the matrix are set to 0.
    /// </summary>
    internal unsafe static void BandMatrixCornerClear(BandMatrix* matrix)
    {
        // Band layout: offset 24 holds the lower and 28 the upper bandwidth, and each row stores
        // lower + 1 + upper places. Example n = 4, lower = upper = 1: the width is 3, and row 0's
        // first place (column -1) and row 3's last place (column 4) are cleared.
        int n = *(int*)((nint)matrix + 12), lower = *(int*)((nint)matrix + 24);
        int width = lower + 1 + *(int*)((nint)matrix + 28);
        double* store = (double*)*(int*)((nint)matrix + 20);
        for (int i = 0; i < *(int*)((nint)matrix + 8); i++)
        {
            for (int j = 0; j < width; j++)
            {
                if (i - lower + j < 0 || i - lower + j >= n)
                    store[i * width + j] = 0.0;
            }
        }
    }

    internal unsafe static void BandMatrixAssign(BandMatrix* matrix, GeneralMatrix* A)
    {
        // Band matrices copy 32 bytes, so both bandwidths come along with the sizes.
        GeneralMatrixCopy((GeneralMatrix*)matrix, A, 32);
    }

    internal unsafe static GeneralMatrix* UpperBandMatrixImage(UpperBandMatrix* matrix)
    {
        return (GeneralMatrix*)matrix;
    }

    /// <summary>
    /// Assign and Equate for both band kinds copy through BandMatrixAssign.
    /// </summary>
    internal unsafe static void UpperBandMatrixAssign(UpperBandMatrix* matrix, GeneralMatrix* A)
    {
        BandMatrixAssign((BandMatrix*)matrix, A);
    }

    internal unsafe static void UpperBandMatrixEquate(UpperBandMatrix* matrix, GeneralMatrix* A)
    {
        BandMatrixAssign((BandMatrix*)matrix, A);
    }

    internal unsafe static GeneralMatrix* LowerBandMatrixImage(LowerBandMatrix* matrix)
    {
        return (GeneralMatrix*)matrix;
    }

    internal unsafe static void LowerBandMatrixAssign(LowerBandMatrix* matrix, GeneralMatrix* A)
    {
        BandMatrixAssign((BandMatrix*)matrix, A);
    }

    internal unsafe static void LowerBandMatrixEquate(LowerBandMatrix* matrix, GeneralMatrix* A)
    {
        BandMatrixAssign((BandMatrix*)matrix, A);
    }

    internal unsafe static double SymmetricBandMatrixMaximumAbsoluteValue(SymmetricBandMatrix* matrix)
    {
        SymmetricBandMatrixCornerClear(matrix);
        return GeneralMatrixMaximumAbsoluteValue((GeneralMatrix*)matrix);
    }

    /// <summary>
    /// Row i holds columns i - lower to i; the places left of column 0 are set to 0.
    /// </summary>
    internal unsafe static void SymmetricBandMatrixCornerClear(SymmetricBandMatrix* matrix)
    {
        int lower = *(int*)((nint)matrix + 24);
        double* store = (double*)*(int*)((nint)matrix + 20);
        // Only the first lower rows reach left of column 0, and limiting by the row count keeps a
        // short matrix inside its store. Example lower = 2: row 0 clears places 0 and 1, row 1
        // clears place 0.
        for (int i = 0; i < Math.Min(lower, *(int*)((nint)matrix + 8)); i++)
        {
            for (int j = 0; j < lower - i; j++)
                store[i * (lower + 1) + j] = 0.0;
        }
    }

    internal unsafe static void SymmetricBandMatrixRestoreCol(SymmetricBandMatrix* matrix, MatrixRowCol* c)
    {
    }

    internal unsafe static GeneralMatrix* IdentityMatrixImage(IdentityMatrix* matrix)
    {
        return (GeneralMatrix*)matrix;
    }

    /// <summary>
    /// JanitorCleanUp has an empty body, so this call does nothing.
    /// </summary>
    internal unsafe static void BaseMatrixCleanUp(BaseMatrix* matrix)
    {
        JanitorCleanUp((Janitor*)matrix);
    }

    internal unsafe static void EigenValues(SymmetricMatrix* A, DiagonalMatrix* D, Matrix* V)
    {
        eigenvalues(A, D, V);
    }

    /// <summary>
    /// Cyclic Jacobi rotations on a full copy of A (A stays as it was). D gets the eigenvalues in
    /// ascending order, V (n x n) the matching unit eigenvectors as its columns.
    /// </summary>
    internal unsafe static void eigenvalues(SymmetricMatrix* A, DiagonalMatrix* D, Matrix* V)
    {
        // n is A's row count; A's store holds the lower triangle row by row, n(n + 1) / 2 values.
        // Example n = 3: a00, a10, a11, a20, a21, a22, each mirrored into the full array a.
        int n = *(int*)((nint)A + 8);
        double* s = (double*)*(int*)((nint)A + 20);
        double[,] a = new double[n, n];
        for (int i = 0, k = 0; i < n; i++)
        {
            for (int j = 0; j <= i; j++, k++)
                a[i, j] = a[j, i] = s[k];
        }
        // V is sized n × n and its diagonal set to 1; each rotation is then applied to V's
        // columns.
        MatrixResize(V, n, n);
        double* v = (double*)*(int*)((nint)V + 20);
        for (int i = 0; i < n; i++)
            v[i * n + i] = 1.0;
        // Runs at most 50 sweeps; a sweep that finds every off-diagonal entry exactly 0 counts no
        // rotations and ends the loop.
        for (int sweep = 0, rotations = 1; sweep < 50 && rotations > 0; sweep++)
        {
            rotations = 0;
            for (int p = 0; p < n; p++)
            {
                for (int q = p + 1; q < n; q++)
                {
                    if (a[p, q] == 0.0)
                        continue;
                    rotations++;
                    // theta and t pick the smaller rotation that zeroes a[p, q]: t = sign(theta) /
                    // (|theta| + sqrt(theta² + 1)), c = 1 / sqrt(t² + 1), sn = t·c. Example a =
                    // [[2, 1], [1, 2]]: theta = 0, t = 1, c = sn = 1/√2, and the column and row
                    // updates give diag(1, 3).
                    double theta = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
                    double t = (theta >= 0.0 ? 1.0 : -1.0) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
                    double c = 1.0 / Math.Sqrt(t * t + 1.0), sn = t * c;
                    for (int k = 0; k < n; k++)
                    {
                        double kp = a[k, p], kq = a[k, q];
                        a[k, p] = c * kp - sn * kq;
                        a[k, q] = sn * kp + c * kq;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        double pk = a[p, k], qk = a[q, k];
                        a[p, k] = c * pk - sn * qk;
                        a[q, k] = sn * pk + c * qk;
                        pk = v[k * n + p];
                        qk = v[k * n + q];
                        v[k * n + p] = c * pk - sn * qk;
                        v[k * n + q] = sn * pk + c * qk;
                    }
                    // The entry is set to exactly 0 so that rounding does not leave it for the
                    // next sweep.
                    a[p, q] = a[q, p] = 0.0;
                }
            }
        }
        // D is sized as n × 1 and then its column count is set to n; its store holds the n
        // eigenvalues.
        MatrixResize((Matrix*)D, n, 1);
        *(int*)((nint)D + 12) = n;
        double* d = (double*)*(int*)((nint)D + 20);
        for (int i = 0; i < n; i++)
            d[i] = a[i, i];
        // An exchange sort into ascending order; each swap of two values also swaps the same two
        // columns of V, so every vector stays with its value. Example: d = (3, 1) becomes (1, 3)
        // with V's two columns exchanged.
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                if (d[j] >= d[i])
                    continue;
                double x = d[i];
                d[i] = d[j];
                d[j] = x;
                for (int k = 0; k < n; k++)
                {
                    x = v[k * n + i];
                    v[k * n + i] = v[k * n + j];
                    v[k * n + j] = x;
                }
            }
        }
    }

    /// <summary>
    /// Crout matrix copy: the 32-byte header plus an int array at offset 24 with one entry per row.
    /// The old array is deleted first, because the header copy brings in the source's pointer.
    /// </summary>
    internal unsafe static void caa(CroutMatrix* target, CroutMatrix* source)
    {
        delete((void*)*(int*)((nint)target + 24));
        GeneralMatrixCopy((GeneralMatrix*)target, (GeneralMatrix*)source, 32);
        *(int*)((nint)target + 24) = HeapCopy(*(int*)((nint)source + 24), *(int*)((nint)source + 8), 4);
    }

    /// <summary>
    /// Frees the int array and the elements, then zeroes the header from offset 8.
    /// </summary>
    internal unsafe static void cac(CroutMatrix* target)
    {
        delete((void*)*(int*)((nint)target + 24));
        GeneralMatrixRelease((GeneralMatrix*)target, 32);
    }

    /// <summary>
    /// Band LU copy: like caa, but with a second array at offset 32 whose count of doubles is at
    /// offset 36.
    /// </summary>
    internal unsafe static void brv(BandLUMatrix* target, BandLUMatrix* source)
    {
        delete((void*)*(int*)((nint)target + 24));
        delete((void*)*(int*)((nint)target + 32));
        GeneralMatrixCopy((GeneralMatrix*)target, (GeneralMatrix*)source, 48);
        *(int*)((nint)target + 24) = HeapCopy(*(int*)((nint)source + 24), *(int*)((nint)source + 8), 4);
        *(int*)((nint)target + 32) = HeapCopy(*(int*)((nint)source + 32), *(int*)((nint)source + 36), 8);
    }

    /// <summary>
    /// Frees both arrays and the elements, then zeroes the 48-byte header from offset 8.
    /// </summary>
    internal unsafe static void brz(BandLUMatrix* target)
    {
        delete((void*)*(int*)((nint)target + 24));
        delete((void*)*(int*)((nint)target + 32));
        GeneralMatrixRelease((GeneralMatrix*)target, 48);
    }
}
