/*
 * Drives the module's start-up, teardown, lock, string and window functions directly through
 * pointers and checks the rules they keep. Initialize builds a LanguageSupport on the stack, runs
 * either the staged or the single-call start-up, and destroys it even when a stage throws. Tests
 * that tear the module down or break a stage start it up again before they end, so later tests
 * find it initialized. The GL tests build a model, view and controller in raw allocations and read
 * the model's fields by byte offset.
 */
using System;
using System.IO;
using CrtImplementationDetails;
using Xunit;

/// <summary>
/// Module start-up and teardown, the global lock, strings, and the rules of the GL view's mouse
/// handlers and the form's trackbars, through the program's own functions.
/// </summary>
public unsafe class ModuleTests
{
    private static void Initialize(bool stages = false)
    {
        LanguageSupport support;
        Module1.ConstructLanguageSupport(&support);
        try
        {
            if (stages)
                Module1.InitializeLanguageSupport(&support);
            else
                Module1.Initialize(&support);
        }
        finally
        {
            Module1.DestroyLanguageSupport(&support);
        }
    }

    /// <summary>
    /// Registered below as an exit callback; its "exit" message is what the nested exception of a
    /// failed load is checked against.
    /// </summary>
    private static void Throw() => throw new InvalidOperationException("exit");

    [Fact]
    public void StartUpRunsEveryStageAndDomainUnloadTearsDownOnce()
    {
        Assert.Equal(Progress.State.Initialized, Module1.initializedVtables);
        Assert.Equal(Progress.State.Initialized, Module1.initializedPerAppDomain);
        Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
        int count = Module1.domainCount;
        // Two unloads lower the domain count by exactly one, and they leave the native state
        // uninitialized, the lock freed and both exit tables null.
        Module1.DomainUnload(null, null);
        Module1.DomainUnload(null, null);
        Assert.Equal(count - 1, Module1.domainCount);
        Assert.Equal(Progress.State.Uninitialized, Module1.initializedNative);
        Assert.False(Module1.IsLockInitialized());
        Assert.True(Module1.__onexitbegin_app_domain == null && Module1.onExitBegin == null);
        // Starting up again gives back the count and native state for the tests that follow.
        Initialize();
        Assert.Equal(count, Module1.domainCount);
        Assert.Equal(Progress.State.Initialized, Module1.initializedNative);
    }

    [Fact]
    public void FailingStageGivesItsLoadErrorAndRollsTheCountBack()
    {
        int count = Module1.domainCount;
        string handler = Module1.controllerHandlers[0];
        // An unknown handler name makes the vtable stage fail; the load error names that stage,
        // and the domain count is put back to its value before the attempt.
        Module1.controllerHandlers[0] = "Missing";
        try
        {
            ModuleLoadException error = Assert.Throws<ModuleLoadException>(() => Initialize());
            Assert.Contains("vtable", error.Message);
            Assert.Equal(count, Module1.domainCount);

            // A teardown that fails too is nested with the load error.
            Module1._initatexit_app_domain();
            // The table's end is stored encoded, so it is decoded, the slot it points at gets the
            // encoded address of Throw, and the end is re-encoded one slot further on.
            void** end = (void**)Module1._decode_pointer(Module1.__onexitend_app_domain);
            *end = Module1._encode_pointer((delegate*<void>)&Throw);
            Module1.__onexitend_app_domain = (void**)Module1._encode_pointer(end + 1);
            // This load fails with a NullReferenceException as the inner exception, and the
            // teardown that runs Throw adds its failure as the nested exception.
            error = Assert.Throws<ModuleLoadException>(() => Initialize());
            Assert.IsType<NullReferenceException>(error.InnerException);
            Assert.Equal("exit", error.NestedException.Message);
            // Moving the end back drops Throw from the table before the exit callback runs it.
            Module1.__onexitend_app_domain = (void**)Module1._encode_pointer(end);
            Module1._app_exit_callback();
        }
        finally
        {
            Module1.controllerHandlers[0] = handler;
            // Puts the real handler name back and starts the module up again, stage by stage.
            Initialize(true);
        }
    }

    [Fact]
    public void GlobalLockIsGoneWhenItsCountIsBackToZero()
    {
        int count = Module1.lockReferenceCount;
        Assert.True(Module1.AllocateGlobalLock() && Module1.EnterGlobalLock() && Module1.ExitGlobalLock());
        // One more allocation makes the count count + 1, so count + 1 releases bring it to zero;
        // with a count of 2, the allocation gives 3, three releases free the lock, and Enter then
        // fails.
        for (int i = 0; i <= count; i++)
            Module1.DeallocateGlobalLock();
        Assert.False(Module1.EnterGlobalLock());
        // Allocates count times to leave the reference count as the test found it.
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
        // The first 32-bit field of each string object is read as the address of its characters:
        // bytes for the ANSI string, UTF-16 for the wide one.
        Assert.Equal("colour", new string((sbyte*)*(int*)&ansi));
        Assert.Equal("colour", new string((char*)*(int*)&wide));
        // The returned buffer belongs to the context until it is disposed, so it is read inside
        // the using block.
        using (var context = new msclr.interop.marshal_context())
            Assert.Equal("level", new string(context.MarshalString("level")));
    }

    [Fact]
    public void LogWriteInFileModeAppendsToProgramLog()
    {
        std.WideString line = default;
        Module1.MarshalString("logged", &line);
        Module1.LogWrite(&line);
        // The log file is appended to, so only its end is checked for the line and a newline.
        Assert.EndsWith("logged" + Environment.NewLine, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.log")));
    }

    private static Win.ControllerGL* GLController(out ModelGL* model)
    {
        // Raw blocks of 140, 20 and 8 bytes go to the constructors; the model comes back through
        // out so tests can read its fields.
        model = Module1.ConstructModelGL((ModelGL*)Module1.@new(140u));
        return Module1.ConstructControllerGL((Win.ControllerGL*)Module1.@new(20u), model, Module1.ConstructViewGL((Win.ViewGL*)Module1.@new(8u)));
    }

    private static int At(ModelGL* model, int offset) => *(int*)((byte*)model + offset);

    [Fact]
    public void LeftButtonSelectsOnlyWithTheLeftButtonAlone()
    {
        Win.ControllerGL* controller = GLController(out ModelGL* model);
        // With flags 5 the press starts no selection, so the value at offset 64 is still 0 after
        // the move.
        Module1.GLControllerLeftButtonDown(controller, 5u, 10, 10);
        Module1.GLControllerMouseMove(controller, 1u, 40, 30);
        Assert.Equal(0, At(model, 64));
        // With flags 1, the press at (10,10) and the move to (40,30) set the start at offsets 56
        // and 60 and the end at 64 and 68; the move with flags 3 changes neither.
        Module1.GLControllerLeftButtonDown(controller, 1u, 10, 10);
        Module1.GLControllerMouseMove(controller, 1u, 40, 30);
        Module1.GLControllerMouseMove(controller, 3u, 50, 50);
        Assert.Equal(new[] { 10, 10, 40, 30 }, new[] { At(model, 56), At(model, 60), At(model, 64), At(model, 68) });
    }

    [Fact]
    public void RightButtonDragRotatesOnlyWithTheRightButtonAlone()
    {
        Win.ControllerGL* controller = GLController(out ModelGL* model);
        // With flags 6 there is no rotation, so the float at 76 stays 0.
        Module1.GLControllerRightButtonDown(controller, 6u, 10, 10);
        Module1.GLControllerMouseMove(controller, 2u, 30, 15);
        Assert.Equal(0f, *(float*)((byte*)model + 76));
        // With flags 2 the floats at 72 and 76 end as 5 and 30: the vertical moves 5 + 0 and the
        // horizontal moves 20 + 10, summed over both moves.
        Module1.GLControllerRightButtonDown(controller, 2u, 10, 10);
        Module1.GLControllerMouseMove(controller, 2u, 30, 15);
        Module1.GLControllerMouseMove(controller, 2u, 40, 15);
        Assert.Equal(new[] { 5f, 30f }, new[] { *(float*)((byte*)model + 72), *(float*)((byte*)model + 76) });
    }

    [Fact]
    public void RenderThreadDrawsUntilTheGLViewCloses()
    {
        Win.ControllerGL* controller = GLController(out ModelGL* model);
        Win.Window* window = Module1.ConstructWindow((Win.Window*)Module1.@new(1116u), null, "GLTest", null, (Win.Controller*)controller);
        HWND__* handle = Module1.WindowCreate(window);
        // The bool at byte 17 of the controller is set once the window exists and cleared after
        // message 16 is handled.
        Assert.True(*(bool*)((byte*)controller + 17));
        Module1.SendMessage(handle, 16u, 0u, 0);
        Assert.False(*(bool*)((byte*)controller + 17));
    }

    [Fact]
    public void TrackbarRequestsFiveAndEightOnlyAndEightReadsThePositionBack()
    {
        ModelGL* model = Module1.ConstructModelGL((ModelGL*)Module1.@new(140u));
        Win.ControllerFormGL* controller = Module1.ConstructControllerFormGL((Win.ControllerFormGL*)Module1.@new(16u), model, Module1.ConstructViewFormGL((Win.ViewFormGL*)Module1.@new(52u), model));
        HWND__* dialog = Module1.DialogWindowCreate(Module1.ConstructDialogWindow((Win.DialogWindow*)Module1.@new(36u), null, 101, null, (Win.Controller*)controller));
        HWND__* red = Module1.GetDlgItem(dialog, 1007);
        Module1.SendMessage(red, 1029u, 1u, 100);
        // The low word of the third argument is the request and the high word is 200; request 3
        // leaves the model's first float at 1.
        Module1.SendMessage(dialog, 276u, 3u | (200u << 16), (int)red);
        Assert.Equal(1f, *(float*)model);
        // Request 8 reads the red control's position back instead of using the 200, giving 100 /
        // 255, about 0.392, checked to five places.
        Module1.SendMessage(dialog, 276u, 8u | (200u << 16), (int)red);
        Assert.Equal(100f / 255f, *(float*)model, 5);
        Module1.DestroyWindow(dialog);
    }
}
