using System;
using CrtImplementationDetails;
using Xunit;

/// <summary>
/// The jobs and rules below the windows: module start-up and teardown, the global lock, strings,
/// and the GL view's mouse and the form's trackbar rules, through the program's own functions.
/// </summary>
public unsafe class ModuleTests
{
    private static void Initialize()
    {
        LanguageSupport support;
        Module1.ConstructLanguageSupport(&support);
        try
        {
            Module1.Initialize(&support);
        }
        finally
        {
            Module1.DestroyLanguageSupport(&support);
        }
    }

    private static void Throw()
    {
        throw new InvalidOperationException("exit");
    }

    [Fact]
    public void StartUpRunsEveryStageAndDomainUnloadTearsDownOnce()
    {
        Assert.Equal(Progress.State.Initialized, Module1.initializedVtables);
        Assert.Equal(Progress.State.Initialized, Module1.initializedNative);
        Assert.Equal(Progress.State.Initialized, Module1.initializedPerProcess);
        Assert.Equal(Progress.State.Initialized, Module1.initializedPerAppDomain);
        Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
        int count = Module1.domainCount;
        Module1.DomainUnload(null, null);
        Module1.DomainUnload(null, null);
        Assert.Equal(count - 1, Module1.domainCount);
        Assert.Equal(Progress.State.Uninitialized, Module1.initializedVtables);
        Assert.Equal(Progress.State.Uninitialized, Module1.initializedPerAppDomain);
        Assert.False(Module1.IsLockInitialized());
        Assert.True(Module1.__onexitbegin_app_domain == null && Module1.onExitBegin == null);
        Initialize();
        Assert.Equal(count, Module1.domainCount);
        Assert.Equal(Progress.State.Initialized, Module1.initializedNative);
    }

    [Fact]
    public void FailingStageGivesItsLoadErrorAndRollsTheCountBack()
    {
        int count = Module1.domainCount;
        string handler = Module1.controllerHandlers[0];
        Module1.controllerHandlers[0] = "Missing";
        try
        {
            ModuleLoadException error = Assert.Throws<ModuleLoadException>(() => Initialize());
            Assert.Contains("vtable", error.Message);
            Assert.IsType<NullReferenceException>(error.InnerException);
            Assert.Equal(count, Module1.domainCount);

            // A teardown that fails too is nested with the load error.
            Module1._initatexit_app_domain();
            void** end = (void**)Module1._decode_pointer(Module1.__onexitend_app_domain);
            *end = Module1._encode_pointer((delegate*<void>)&Throw);
            Module1.__onexitend_app_domain = (void**)Module1._encode_pointer(end + 1);
            error = Assert.Throws<ModuleLoadException>(() => Initialize());
            Assert.IsType<NullReferenceException>(error.InnerException);
            Assert.Equal("exit", error.NestedException.Message);
            Module1.__onexitend_app_domain = (void**)Module1._encode_pointer(end);
            Module1._app_exit_callback();
        }
        finally
        {
            Module1.controllerHandlers[0] = handler;
            LanguageSupport support;
            Module1.ConstructLanguageSupport(&support);
            Module1.InitializeLanguageSupport(&support);
            Module1.DestroyLanguageSupport(&support);
        }
    }

    [Fact]
    public void GlobalLockIsGoneWhenItsCountIsBackToZero()
    {
        int count = Module1.lockReferenceCount;
        Assert.True(Module1.AllocateGlobalLock());
        Assert.True(Module1.EnterGlobalLock());
        Assert.True(Module1.ExitGlobalLock());
        Module1.DeallocateGlobalLock();
        Assert.Equal(count, Module1.lockReferenceCount);
        for (int i = 0; i < count; i++)
            Module1.DeallocateGlobalLock();
        Assert.False(Module1.EnterGlobalLock());
        for (int i = 0; i < count; i++)
            Module1.AllocateGlobalLock();
    }

    [Fact]
    public void StringsMarshalToAnsiAndWideAndLiveUntilDispose()
    {
        std.AnsiString ansi = default;
        std.WideString wide = default;
        Module1.MarshalString("colour", &ansi);
        Module1.MarshalString("colour", &wide);
        Assert.Equal("colour", new string((sbyte*)*(int*)&ansi));
        Assert.Equal("colour", new string((char*)*(int*)&wide));
        Assert.Equal(6, *(int*)((byte*)&wide + 16));
        var context = new msclr.interop.marshal_context();
        char* text = context.MarshalString("level");
        Assert.Equal("level", new string(text));
        context.Dispose();
    }

    private static Win.ControllerGL* GLController(out ModelGL* model)
    {
        model = Module1.ConstructModelGL((ModelGL*)Module1.@new(140u));
        return Module1.ConstructControllerGL((Win.ControllerGL*)Module1.@new(20u), model, Module1.ConstructViewGL((Win.ViewGL*)Module1.@new(8u)));
    }

    [Fact]
    public void LeftButtonSelectsOnlyWithTheLeftButtonAlone()
    {
        Win.ControllerGL* controller = GLController(out ModelGL* model);
        Module1.GLControllerLeftButtonDown(controller, 5u, 10, 10);
        Module1.GLControllerMouseMove(controller, 1u, 40, 30);
        Assert.Equal(0, *(int*)((byte*)model + 64));
        Module1.GLControllerLeftButtonDown(controller, 1u, 10, 10);
        Module1.GLControllerMouseMove(controller, 1u, 40, 30);
        Module1.GLControllerMouseMove(controller, 3u, 50, 50);
        Assert.Equal(new[] { 10, 10, 40, 30 }, new[] { *(int*)((byte*)model + 56), *(int*)((byte*)model + 60), *(int*)((byte*)model + 64), *(int*)((byte*)model + 68) });
    }

    [Fact]
    public void RightButtonDragRotatesOnlyWithTheRightButtonAlone()
    {
        Win.ControllerGL* controller = GLController(out ModelGL* model);
        Module1.GLControllerRightButtonDown(controller, 6u, 10, 10);
        Module1.GLControllerMouseMove(controller, 2u, 30, 15);
        Assert.Equal(0f, *(float*)((byte*)model + 76));
        Module1.GLControllerRightButtonDown(controller, 2u, 10, 10);
        Module1.GLControllerMouseMove(controller, 2u, 30, 15);
        Module1.GLControllerMouseMove(controller, 2u, 40, 15);
        Assert.Equal(30f, *(float*)((byte*)model + 76));
        Assert.Equal(5f, *(float*)((byte*)model + 72));
    }

    [Fact]
    public void RenderThreadDrawsUntilTheGLViewCloses()
    {
        Win.ControllerGL* controller = GLController(out ModelGL* model);
        Win.Window* window = Module1.ConstructWindow((Win.Window*)Module1.@new(1116u), null, "GLTest", null, (Win.Controller*)controller);
        HWND__* handle = Module1.WindowCreate(window);
        Assert.True(*(bool*)((byte*)controller + 17));
        Module1.SendMessage(handle, 16u, 0u, 0);
        Assert.False(*(bool*)((byte*)controller + 17));
        Assert.True(Module1.ViewGetRenderingContext((Win.ViewGL*)*(int*)((byte*)controller + 12)) == null);
    }

    [Fact]
    public void TrackbarRequestsFiveAndEightOnlyAndEightReadsThePositionBack()
    {
        ModelGL* model = Module1.ConstructModelGL((ModelGL*)Module1.@new(140u));
        Win.ControllerFormGL* controller = Module1.ConstructControllerFormGL((Win.ControllerFormGL*)Module1.@new(16u), model, Module1.ConstructViewFormGL((Win.ViewFormGL*)Module1.@new(52u), model));
        Win.DialogWindow* form = Module1.ConstructDialogWindow((Win.DialogWindow*)Module1.@new(36u), null, 101, null, (Win.Controller*)controller);
        HWND__* dialog = Module1.DialogWindowCreate(form);
        HWND__* red = Module1.GetDlgItem(dialog, 1007);
        Module1.SendMessage(red, 1029u, 1u, 100);
        Module1.SendMessage(dialog, 276u, 3u | (200u << 16), (int)red);
        Assert.Equal(1f, *(float*)model);
        Module1.SendMessage(dialog, 276u, 8u | (200u << 16), (int)red);
        Assert.Equal(100f / 255f, *(float*)model, 5);
        Module1.DestroyWindow(dialog);
    }
}
