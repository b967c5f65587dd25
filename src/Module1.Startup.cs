using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;
    internal static int domainCount;
    internal static int defaultDomainInitialized;
    internal static int defaultDomainUninitialized;
    internal static bool isDefaultDomain;
    internal static bool defaultDomainInitializedPerProcess;
    internal static bool defaultDomainInitializedNative;
    internal static bool initializedNativeFromStaticConstructor;
    internal static CrtImplementationDetails.Progress.State initializedVtables;
    internal static CrtImplementationDetails.Progress.State initializedNative;
    internal static CrtImplementationDetails.Progress.State initializedPerProcess;
    internal static CrtImplementationDetails.Progress.State initializedPerAppDomain;
    internal unsafe static void* lockHandle;
    internal static int lockReferenceCount;
    internal unsafe static void** onExitBegin;
    internal unsafe static void** onExitEnd;
    internal static uint exitListSize;
    internal unsafe static void** __onexitbegin_app_domain;
    internal unsafe static void** __onexitend_app_domain;
    internal static uint __exit_list_size_app_domain;

    unsafe static Module1()
    {
        CrtImplementationDetails.LanguageSupport support;
        ConstructLanguageSupport(&support);
        try
        {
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
    internal static bool HasPerProcess()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNative()
    {
        return true;
    }

    internal unsafe static void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
    {
        SetSlotText((NativeSlot*)support, "The C++ module failed to load during vtable initialization.\n");
        initializedVtables = CrtImplementationDetails.Progress.State.Started;
        InitializeVtables();
        initializedVtables = CrtImplementationDetails.Progress.State.Initialized;
        InitializeDefaultAppDomain(support);
        SetSlotText((NativeSlot*)support, "The C++ module failed to load during appdomain initialization.\n");
        initializedPerAppDomain = CrtImplementationDetails.Progress.State.Started;
        _initatexit_app_domain();
        initializedPerAppDomain = CrtImplementationDetails.Progress.State.Initialized;
        InitializeUninitializer(support);
        defaultDomainInitialized = 1;
    }

    internal static void InitializeDefaultDomain()
    {
        if (NeedsInitialization())
        {
            initializedPerProcess = CrtImplementationDetails.Progress.State.Started;
            _initatexit_m();
            defaultDomainInitializedPerProcess = true;
            initializedPerProcess = CrtImplementationDetails.Progress.State.Initialized;
            initializedNative = CrtImplementationDetails.Progress.State.Started;
            __native_startup_state = __enative_startup_state.__initializing;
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
    /// Runs the app-domain exit list from its end, frees it and releases its global lock reference.
    /// </summary>
    internal unsafe static void _app_exit_callback()
    {
        if (__onexitbegin_app_domain != null)
        {
            RunExitList((void**)_decode_pointer(__onexitbegin_app_domain), (void**)_decode_pointer(__onexitend_app_domain));
            Marshal.FreeHGlobal((IntPtr)_decode_pointer(__onexitbegin_app_domain));
            __onexitbegin_app_domain = null;
            __onexitend_app_domain = null;
            __exit_list_size_app_domain = 0u;
            DeallocateGlobalLock();
        }
    }

    internal unsafe static void _exit_callback()
    {
        if (onExitBegin != null)
        {
            RunExitList((void**)_decode_pointer(onExitBegin), (void**)_decode_pointer(onExitEnd));
            Marshal.FreeHGlobal((IntPtr)_decode_pointer(onExitBegin));
            onExitBegin = null;
            onExitEnd = null;
            exitListSize = 0u;
            DeallocateGlobalLock();
        }
    }

    internal unsafe static void RunExitList(void** begin, void** end)
    {
        while (--end >= begin)
        {
            delegate*<void> function = (delegate*<void>)_decode_pointer(*end);
            if (function != null)
            {
                function();
            }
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

    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal unsafe static void SetLockObject(object obj)
    {
        lockHandle = ((IntPtr)GCHandle.Alloc(obj)).ToPointer();
    }

    internal unsafe static void DestroyLock()
    {
        ((GCHandle)GetLockHandle()).Free();
        lockHandle = null;
    }

    /// <summary>
    /// The handlers of each controller table, in slot order; a controller without its own
    /// handler takes the base Controller's.
    /// </summary>
    internal static readonly string[] controllerHandlers = { "Close", "Command", "ContextMenu", "Create", "Destroy", "Enable", "EraseBackground", "HorizontalScroll", "KeyDown", "KeyUp", "LeftButtonDown", "LeftButtonUp", "MiddleButtonDown", "MiddleButtonUp", "MouseMove", "Notify", "Paint", "RightButtonDown", "RightButtonUp", "Size", "Timer", "VerticalScroll", "Resize", "MouseLeave" };

    internal static readonly string[] controllerClasses = { "Controller", "MainController", "GLController", "FormController" };

    /// <summary>
    /// The tables of Controller, ControllerMain, ControllerGL and ControllerFormGL, in that order.
    /// </summary>
    internal static readonly int[] controllerVtables = new int[4];

    internal unsafe static void InitializeVtables()
    {
        for (int i = 0; i < controllerClasses.Length; i++)
        {
            void** vtable = (void**)(controllerVtables[i] != 0 ? (void*)controllerVtables[i] : @new((uint)(controllerHandlers.Length * sizeof(void*))));
            for (int slot = 0; slot < controllerHandlers.Length; slot++)
            {
                MethodInfo method = typeof(Module1).GetMethod(controllerClasses[i] + controllerHandlers[slot], BindingFlags.Static | BindingFlags.NonPublic) ?? typeof(Module1).GetMethod("Controller" + controllerHandlers[slot], BindingFlags.Static | BindingFlags.NonPublic);
                vtable[slot] = ResolveMethod((delegate*<void*>)method.MetadataToken);
            }
            controllerVtables[i] = (int)vtable;
        }
    }
}
