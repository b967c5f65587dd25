using System;
using System.IO;

internal partial class Module1
{
    // ---- D strings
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
        while ((size == 1 ? text[length] : ((char*)text)[length]) != 0)
        {
            length++;
        }
        byte* copy = (byte*)@new((uint)((length + 1) * size));
        Buffer.MemoryCopy(text, copy, length * size, length * size);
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

    // ---- F log
    internal unsafe static Win.Logger* logger;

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
        char* text = (char*)*(int*)str;
        if (*(int*)log == 0)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.log"), new string(text) + Environment.NewLine);
            return;
        }
        while (*(int*)((nint)log + 4) == 0)
        {
            Sleep(1u);
        }
        SendMessage(GetDlgItem((HWND__*)*(int*)((nint)log + 4), 2001), 384u, 0u, (int)text);
    }

    // ---- E controllers
    internal unsafe static Win.ControllerMain* ConstructControllerMain(Win.ControllerMain* controller)
    {
        *(int*)controller = controllerVtables[1];
        *(int*)((nint)controller + 4) = 0;
        return controller;
    }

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

    internal unsafe static Win.ControllerFormGL* ConstructControllerFormGL(Win.ControllerFormGL* controller, ModelGL* model, Win.ViewFormGL* view)
    {
        *(int*)controller = controllerVtables[3];
        *(int*)((nint)controller + 4) = 0;
        *(int*)((nint)controller + 8) = (int)model;
        *(int*)((nint)controller + 12) = (int)view;
        return controller;
    }

    /// <summary>
    /// Calls the controller's slot for the message; false when no slot takes it. Mouse messages
    /// carry the keys in wParam and x, y in lParam; WM_SIZE the width and height.
    /// </summary>
    internal unsafe static bool ControllerHandleMessage(Win.Controller* controller, uint msg, uint wParam, int lParam, int* result)
    {
        void** vtable = (void**)*(int*)controller;
        int x = (short)lParam;
        int y = (short)(lParam >> 16);
        switch (msg)
        {
            case 1u: *result = ((delegate*<Win.Controller*, int>)vtable[3])(controller); break;
            case 2u: *result = ((delegate*<Win.Controller*, int>)vtable[4])(controller); break;
            case 5u: *result = ((delegate*<Win.Controller*, int, int, uint, int>)vtable[19])(controller, (ushort)lParam, (ushort)(lParam >> 16), wParam); break;
            case 10u: *result = ((delegate*<Win.Controller*, bool, int>)vtable[5])(controller, wParam != 0u); break;
            case 15u: *result = ((delegate*<Win.Controller*, int>)vtable[16])(controller); break;
            case 16u: *result = ((delegate*<Win.Controller*, int>)vtable[0])(controller); break;
            case 20u: *result = ((delegate*<Win.Controller*, HDC__*, int>)vtable[6])(controller, (HDC__*)wParam); break;
            case 78u: *result = ((delegate*<Win.Controller*, int, int, int>)vtable[15])(controller, (int)wParam, lParam); break;
            case 123u: *result = ((delegate*<Win.Controller*, HWND__*, int, int, int>)vtable[2])(controller, (HWND__*)wParam, x, y); break;
            case 256u: *result = ((delegate*<Win.Controller*, int, int, int>)vtable[8])(controller, (int)wParam, lParam); break;
            case 257u: *result = ((delegate*<Win.Controller*, int, int, int>)vtable[9])(controller, (int)wParam, lParam); break;
            case 273u: *result = ((delegate*<Win.Controller*, int, int, int, int>)vtable[1])(controller, (ushort)wParam, (ushort)(wParam >> 16), lParam); break;
            case 275u: *result = ((delegate*<Win.Controller*, uint, int, int>)vtable[20])(controller, wParam, lParam); break;
            case 276u: *result = ((delegate*<Win.Controller*, uint, int, int>)vtable[7])(controller, wParam, lParam); break;
            case 277u: *result = ((delegate*<Win.Controller*, uint, int, int>)vtable[21])(controller, wParam, lParam); break;
            case 512u: *result = ((delegate*<Win.Controller*, uint, int, int, int>)vtable[14])(controller, wParam, x, y); break;
            case 513u: *result = ((delegate*<Win.Controller*, uint, int, int, int>)vtable[10])(controller, wParam, x, y); break;
            case 514u: *result = ((delegate*<Win.Controller*, uint, int, int, int>)vtable[11])(controller, wParam, x, y); break;
            case 516u: *result = ((delegate*<Win.Controller*, uint, int, int, int>)vtable[17])(controller, wParam, x, y); break;
            case 517u: *result = ((delegate*<Win.Controller*, uint, int, int, int>)vtable[18])(controller, wParam, x, y); break;
            case 519u: *result = ((delegate*<Win.Controller*, uint, int, int, int>)vtable[12])(controller, wParam, x, y); break;
            case 520u: *result = ((delegate*<Win.Controller*, uint, int, int, int>)vtable[13])(controller, wParam, x, y); break;
            case 675u: *result = ((delegate*<Win.Controller*, int>)vtable[23])(controller); break;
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
        if (msg == 129u)
        {
            Win.Controller* created = (Win.Controller*)((CREATESTRUCTW*)(nint)lParam)->lpCreateParams;
            *(int*)((nint)created + 4) = (int)hwnd;
            SetWindowLongPtrW(hwnd, -21, (nint)created);
        }
        Win.Controller* controller = (Win.Controller*)GetWindowLongPtrW(hwnd, -21);
        int result;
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
        if (msg == 272u)
        {
            *(int*)((nint)lParam + 4) = (int)hwnd;
            SetWindowLongPtrW(hwnd, -21, lParam);
            msg = 1u;
        }
        Win.Controller* controller = (Win.Controller*)GetWindowLongPtrW(hwnd, -21);
        int result = 0;
        if (controller != null)
        {
            ControllerHandleMessage(controller, msg, wParam, lParam, &result);
        }
        return result;
    }

    internal unsafe static int MainControllerClose(Win.ControllerMain* controller)
    {
        EnumChildWindows((HWND__*)*(int*)((nint)controller + 4), &enumerateChildren, 16);
        DestroyWindow((HWND__*)*(int*)((nint)controller + 4));
        int result = 0;
        return result;
    }

    /// <summary>
    /// Makes the view's rendering context and starts the render thread: the loop flag @16 keeps it
    /// drawing, @17 stays set until it has ended.
    /// </summary>
    internal unsafe static int GLControllerCreate(Win.ControllerGL* controller)
    {
        ViewCreateContext((Win.ViewGL*)*(int*)((nint)controller + 12), (HWND__*)*(int*)((nint)controller + 4));
        *(bool*)((nint)controller + 16) = true;
        *(bool*)((nint)controller + 17) = true;
        _beginthread(&GLControllerThreadFunction, 0u, controller);
        int result = 0;
        return result;
    }

    internal unsafe static int GLControllerClose(Win.ControllerGL* controller)
    {
        *(bool*)((nint)controller + 16) = false;
        while (*(bool*)((nint)controller + 17))
        {
            Sleep(1u);
        }
        ViewCloseContext((Win.ViewGL*)*(int*)((nint)controller + 12), (HWND__*)*(int*)((nint)controller + 4));
        DestroyWindow((HWND__*)*(int*)((nint)controller + 4));
        int result = 0;
        return result;
    }

    internal unsafe static void GLControllerRunThread(Win.ControllerGL* controller)
    {
        Win.ViewGL* view = (Win.ViewGL*)*(int*)((nint)controller + 12);
        wglMakeCurrent(ViewGetDeviceContext(view), ViewGetRenderingContext(view));
        while (*(bool*)((nint)controller + 16))
        {
            ModelDraw((ModelGL*)*(int*)((nint)controller + 8));
            SwapBuffers(ViewGetDeviceContext(view));
            Sleep(1u);
        }
        wglMakeCurrent(null, null);
        *(bool*)((nint)controller + 17) = false;
    }

    // ---- E windows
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
            char c = i < name.Length && i < 255 ? name[i] : '\0';
            *(char*)((nint)window + 60 + i * 2) = c;
            *(char*)((nint)window + 572 + i * 2) = c;
        }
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
        WNDCLASSEXW windowClass = default;
        windowClass.style = *(uint*)((nint)window + 8);
        windowClass.lpfnWndProc = &windowProcedure;
        windowClass.hInstance = (HINSTANCE__*)*(int*)((nint)window + 1108);
        windowClass.lpszMenuName = (char*)*(int*)((nint)window + 40);
        windowClass.lpszClassName = (char*)((nint)window + 572);
        RegisterClassExW(&windowClass);
        *(int*)window = (int)CreateWindowExW(*(uint*)((nint)window + 56), (char*)((nint)window + 572), (char*)((nint)window + 60), *(uint*)((nint)window + 52), *(int*)((nint)window + 1084), *(int*)((nint)window + 1088), *(int*)((nint)window + 1092), *(int*)((nint)window + 1096), (HWND__*)*(int*)((nint)window + 1100), (void*)*(int*)((nint)window + 1104), windowClass.hInstance, (void*)*(int*)((nint)window + 1112));
        return (HWND__*)*(int*)window;
    }

    internal unsafe static void WindowShow(Win.Window* window, int cmdShow)
    {
        ShowWindow((HWND__*)*(int*)window, cmdShow);
        UpdateWindow((HWND__*)*(int*)window);
    }

    internal unsafe static HWND__* DialogWindowCreate(Win.DialogWindow* window)
    {
        *(int*)window = (int)CreateDialogParamW((HINSTANCE__*)*(int*)((nint)window + 28), (char*)*(ushort*)((nint)window + 8), (HWND__*)*(int*)((nint)window + 4), &dialogProcedure, *(int*)((nint)window + 32));
        return (HWND__*)*(int*)window;
    }

    // ---- E views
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
        SetPixelFormat(dc, ChoosePixelFormat(dc, descriptor), descriptor);
        *(int*)view = (int)dc;
        *(int*)((nint)view + 4) = (int)wglCreateContext(dc);
    }

    internal unsafe static void ViewCloseContext(Win.ViewGL* view, HWND__* handle)
    {
        wglDeleteContext(ViewGetRenderingContext(view));
        ReleaseDC(handle, ViewGetDeviceContext(view));
        *(int*)view = 0;
        *(int*)((nint)view + 4) = 0;
    }

    /// <summary>
    /// The form's trackbars: red, green, blue, transparency, level. Each value label has the id of
    /// its trackbar + 100.
    /// </summary>
    internal static readonly int[] formTrackbars = { 1007, 1008, 1009, 1012, 1026 };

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
            HWND__* trackbar = GetDlgItem(dialog, formTrackbars[i]);
            *(int*)((nint)view + 8 + i * 4) = (int)trackbar;
            *(int*)((nint)view + 28 + i * 4) = (int)GetDlgItem(dialog, formTrackbars[i] + 100);
            SendMessage(trackbar, 1030u, 1u, (i < 3 ? 255 : i == 3 ? 100 : 10) << 16);  // TBM_SETRANGE 0..max
        }
        *(int*)((nint)view + 48) = (int)GetDlgItem(dialog, 1040);
        ViewFormUpdate(view);
    }

    /// <summary>
    /// Trackbars and labels follow the model's chosen values: colour = pos/255, alpha = 1 - pos/100,
    /// level = pos.
    /// </summary>
    internal unsafe static void ViewFormUpdate(Win.ViewFormGL* view)
    {
        float* chosen = (float*)*(int*)view;
        for (int i = 0; i < 5; i++)
        {
            int position = i < 3 ? (int)Math.Round(chosen[i] * 255f) : i == 3 ? (int)Math.Round((1f - chosen[3]) * 100f) : *(int*)(chosen + 4);
            HWND__* trackbar = (HWND__*)*(int*)((nint)view + 8 + i * 4);
            SendMessage(trackbar, 1029u, 1u, position);  // TBM_SETPOS
            ViewFormUpdateTrackbar(view, trackbar, position);
        }
    }

    internal unsafe static void ViewFormUpdateTrackbar(Win.ViewFormGL* view, HWND__* trackbar, int position)
    {
        for (int i = 0; i < 5; i++)
        {
            if (*(int*)((nint)view + 8 + i * 4) == (int)trackbar)
            {
                fixed (char* text = position.ToString())
                {
                    SetWindowTextW((HWND__*)*(int*)((nint)view + 28 + i * 4), text);
                }
            }
        }
    }

    internal unsafe static void ViewFormShowText(Win.ViewFormGL* view, string s)
    {
        using (msclr.interop.marshal_context context = new msclr.interop.marshal_context())
        {
            SetWindowTextW((HWND__*)*(int*)((nint)view + 48), context.MarshalString(s));
        }
    }

    // ---- E model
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

    internal unsafe static void ModelSetMousePosition(ModelGL* model, int x, int y)
    {
        *(int*)((nint)model + 48) = x;
        *(int*)((nint)model + 52) = y;
    }

    internal unsafe static void ModelResizeWindow(ModelGL* model, int w, int h)
    {
        *(int*)((nint)model + 40) = w;
        *(int*)((nint)model + 44) = h;
    }

    internal unsafe static void ModelBeginSelection(ModelGL* model)
    {
        *(int*)((nint)model + 56) = *(int*)((nint)model + 64) = *(int*)((nint)model + 48);
        *(int*)((nint)model + 60) = *(int*)((nint)model + 68) = *(int*)((nint)model + 52);
    }

    internal unsafe static void ModelTrackMouse(ModelGL* model)
    {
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
            ModelReport(model, $"Selection ({*(int*)((nint)model + 56)}, {*(int*)((nint)model + 60)}) - ({*(int*)((nint)model + 64)}, {*(int*)((nint)model + 68)})");
        }
    }

    /// <summary>
    /// While the right button drag runs, the rotation turns by the mouse movement since the drag
    /// start (x about the y axis, y about the x axis), and the drag start moves to the mouse.
    /// </summary>
    internal unsafe static void ModelDrag(ModelGL* model)
    {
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
        for (int i = 0; i < 5; i++)
        {
            *(int*)((nint)model + 20 + i * 4) = *(int*)((nint)model + i * 4);
        }
        ModelReport(model, FormattableString.Invariant($"Apply: red {values[5]:0.00}, green {values[6]:0.00}, blue {values[7]:0.00}, alpha {values[8]:0.00}, level {*(int*)((nint)model + 36)}"));
    }

    internal unsafe static void ModelOnReset(ModelGL* model)
    {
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
        std.WideString line = default;
        MarshalString(text, &line);
        LogWrite(&line);
        delete((void*)*(int*)&line);
    }

    /// <summary>
    /// One quad at the level in the drawn colour, alpha blended, turned by the rotation; then the
    /// selection rectangle in window coordinates when it is shown.
    /// </summary>
    internal unsafe static void ModelDraw(ModelGL* model)
    {
        float* values = (float*)model;
        int w = *(int*)((nint)model + 40);
        int h = *(int*)((nint)model + 44);
        float z = *(int*)((nint)model + 36) / 10f;
        glViewport(0, 0, w, h);
        glClearColor(0f, 0f, 0f, 1f);
        glClear(16640u);  // GL_COLOR_BUFFER_BIT | GL_DEPTH_BUFFER_BIT
        glLoadIdentity();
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
        if (*(bool*)((nint)model + 84))
        {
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

    // ---- G the start
    /// <summary>
    /// The log goes to its window; the model, views, controllers and windows are made and laid
    /// out; the message loop runs until WM_QUIT, whose wParam is returned.
    /// </summary>
    internal unsafe static int Main()
    {
        LogSetMode(1);
        HINSTANCE__* instance = GetModuleHandleW(null);
        ModelGL* model = ConstructModelGL((ModelGL*)@new(140u));
        Win.ViewGL* viewGL = ConstructViewGL((Win.ViewGL*)@new(8u));
        Win.ViewFormGL* viewForm = ConstructViewFormGL((Win.ViewFormGL*)@new(52u), model);
        Win.ControllerMain* mainController = ConstructControllerMain((Win.ControllerMain*)@new(8u));
        Win.ControllerGL* glController = ConstructControllerGL((Win.ControllerGL*)@new(20u), model, viewGL);
        Win.ControllerFormGL* formController = ConstructControllerFormGL((Win.ControllerFormGL*)@new(16u), model, viewForm);
        *(int*)((nint)model + 80) = (int)formController;  // the model reports through the form

        Win.Window* mainWindow = ConstructWindow((Win.Window*)@new(1116u), instance, "Program", null, (Win.Controller*)mainController);
        WindowSetWidth(mainWindow, 1000);
        WindowSetHeight(mainWindow, 600);
        HWND__* mainHandle = WindowCreate(mainWindow);
        fixed (char* statusBar = "msctls_statusbar32")
        {
            CreateWindowExW(0u, statusBar, null, 0x50000000u, 0, 0, 0, 0, mainHandle, (void*)1010, instance, null);  // WS_CHILD | WS_VISIBLE
        }

        Win.Window* glWindow = ConstructWindow((Win.Window*)@new(1116u), instance, "GL", mainHandle, (Win.Controller*)glController);
        WindowSetClassStyle(glWindow, 32u);  // CS_OWNDC
        WindowSetWindowStyle(glWindow, 0x56000000u);  // WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN
        *(int*)((nint)glWindow + 1104) = 1000;  // its control id
        WindowCreate(glWindow);

        Win.DialogWindow* formDialog = ConstructDialogWindow((Win.DialogWindow*)@new(36u), instance, 101, mainHandle, (Win.Controller*)formController);
        DialogWindowSetWidth(formDialog, 450);
        DialogWindowSetHeight(formDialog, 580);
        DialogWindowCreate(formDialog);

        // The GL view fills the left, the form is docked at the right above the status bar.
        int x = WindowGetWidth(mainWindow) - DialogWindowGetWidth(formDialog) + 15;
        GLControllerResize(glController, x, 580);
        FormControllerResize(formController, x, 580);

        WindowShow(mainWindow, 10);  // SW_SHOWDEFAULT
        DialogWindowShow(formDialog, 5);  // SW_SHOW
        tagMSG msg;
        while (GetMessage(&msg, null, 0u, 0u) > 0)
        {
            DispatchMessage(&msg);
        }
        return (int)msg.wParam;
    }
}
