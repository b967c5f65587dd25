// Stand-in for the Windows API (user32, gdi32, opengl32, kernel32) so the program runs under Mono
// on Linux: windows under small-integer handles, a message queue per thread, the person at the
// screen typing lines on standard input, each change on the screen printed as one line, and an
// OpenGL renderer that draws nothing.
using Microsoft.VisualC;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct HWND__ { }

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct HDC__ { }

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct HGLRC__ { }

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct HINSTANCE__ { }

/// <summary>
/// Lacks the time and cursor-point fields of the Windows MSG.
/// </summary>
internal unsafe struct tagMSG
{
    public HWND__* hwnd;
    public uint message;
    public uint wParam;
    public int lParam;
}

// Mono 6.8 crashes on a struct field of function pointer type, so the procedure is kept as void*.
internal unsafe struct WNDCLASSEXW
{
    public uint style;
    private void* procedure;
    public HINSTANCE__* hInstance;
    public char* lpszMenuName;
    public char* lpszClassName;
    public delegate*<HWND__*, uint, uint, int, int> lpfnWndProc { get => (delegate*<HWND__*, uint, uint, int, int>)procedure; set => procedure = value; }
}

internal unsafe struct CREATESTRUCTW
{
    public void* lpCreateParams;
}

internal partial class Module1
{
    private class WindowRecord
    {
        public string cls, text;
        public int handle, parent, id, x, y, width, height, shown, position, min, max = 100, lines;
        public nint procedure, userData;
        public bool closing;
        public MessageQueue queue;
    }

    // A thread's queue; pending counts the messages posted to it that its thread has not finished.
    private class MessageQueue : BlockingCollection<tagMSG>
    {
        public int pending;
    }

    private static readonly ConcurrentDictionary<int, WindowRecord> windows = new();
    private static readonly ConcurrentDictionary<string, nint> classes = new(StringComparer.OrdinalIgnoreCase);
    // device context -> its pixel format (0 until set); rendering context -> its device context
    private static readonly ConcurrentDictionary<int, int> deviceContexts = new(), renderingContexts = new();
    private static int lastHandle = 1; // 1 is the module's handle
    private static readonly ConcurrentBag<MessageQueue> queues = new();
    [ThreadStatic] private static MessageQueue threadQueue;
    [ThreadStatic] private static bool madeTopLevel, dispatching;

    private static MessageQueue Queue
    {
        get
        {
            if (threadQueue == null)
                queues.Add(threadQueue = new MessageQueue());
            return threadQueue;
        }
    }

    private static void Enqueue(MessageQueue queue, tagMSG msg)
    {
        Interlocked.Increment(ref queue.pending);
        queue.Add(msg);
    }

    private unsafe static WindowRecord Find(HWND__* h) => windows.TryGetValue((int)h, out WindowRecord w) ? w : null;

    private static List<WindowRecord> Where(Func<WindowRecord, bool> test) => windows.Values.Where(test).OrderBy(w => w.handle).ToList();

    private static WindowRecord MainWindow() => Where(w => w.parent == 0 && w.cls != "#32770").FirstOrDefault();

    private static int MakeLong(int low, int high) => (low & 65535) | (high << 16);

    private static int Number(string s) => s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s);

    private static void Screen(string line)
    {
        lock (windows)
            Console.Out.WriteLine(line);
    }

    private static void Print(WindowRecord w, string what) => Screen(w.cls + " " + w.id + ": " + what);

    private unsafe static void Post(WindowRecord w, uint message, uint wParam, int lParam)
    {
        if (w != null)
            Enqueue(w.queue, new tagMSG { hwnd = (HWND__*)w.handle, message = message, wParam = wParam, lParam = lParam });
    }

    private static void SetPosition(WindowRecord w, int position)
    {
        position = Math.Max(w.min, Math.Min(w.max, position));
        if (w.position != position)
            Print(w, "position " + (w.position = position));
    }

    internal unsafe static ushort RegisterClassExW(WNDCLASSEXW* wc) => (ushort)(classes.TryAdd(new string(wc->lpszClassName), (nint)wc->lpfnWndProc) ? 0xC000 + classes.Count : 0);

    private unsafe static HWND__* Add(string cls, char* text, HWND__* parent, int id, nint procedure, int x, int y, int width, int height)
    {
        int handle = Interlocked.Increment(ref lastHandle);
        windows[handle] = new WindowRecord { cls = cls, text = new string(text), handle = handle, parent = (int)parent, id = id, procedure = procedure, x = x, y = y, width = width, height = height, queue = Queue };
        return (HWND__*)handle;
    }

    internal unsafe static HWND__* CreateWindowExW(uint exStyle, char* className, char* windowName, uint style, int x, int y, int width, int height, HWND__* parent, void* menu, HINSTANCE__* instance, void* param)
    {
        if (x == int.MinValue) // CW_USEDEFAULT
            (x, y) = (0, 0);
        if (width == int.MinValue)
            (width, height) = (640, 480);
        string cls = new string(className);
        classes.TryGetValue(cls, out nint procedure);
        HWND__* h = Add(cls, windowName, parent, (int)(nint)menu, procedure, x, y, width, height);
        madeTopLevel |= parent == null;
        CREATESTRUCTW* create = (CREATESTRUCTW*)@new((uint)sizeof(CREATESTRUCTW));
        create->lpCreateParams = param;
        bool created = SendMessageW(h, 129u, 0u, (int)create) != 0; // WM_NCCREATE
        // A WM_CREATE result of -1 makes CreateWindowExW return NULL in Windows; this stub ignores
        // what WM_CREATE returns.
        if (created)
            SendMessageW(h, 1u, 0u, (int)create); // WM_CREATE
        delete(create);
        if (!created)
        {
            windows.TryRemove((int)h, out _);
            return null;
        }
        SendMessageW(h, 5u, 0u, MakeLong(width, height)); // WM_SIZE
        if ((style & 0x10000000) != 0) // WS_VISIBLE
            ShowWindow(h, 5);
        return h;
    }

    // The template is read from the resource script embedded in the exe; dialog units are pixels.
    internal unsafe static HWND__* CreateDialogParamW(HINSTANCE__* instance, char* templateName, HWND__* parent, delegate*<HWND__*, uint, uint, int, int> dialogProc, int initParam)
    {
        int id = (int)(nint)templateName, style = 0;
        string[][] lines = new StreamReader(typeof(Module1).Assembly.GetManifestResourceStream("Program.rc")).ReadToEnd().Split('\n').Select(line => Regex.Matches(line, "\"[^\"]*\"|[^\\s,]+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray()).ToArray();
        int i = Array.FindIndex(lines, t => t.Length > 5 && t[1] == "DIALOGEX" && Number(t[0]) == id);
        if (i < 0)
            return null;
        string[] d = lines[i];
        HWND__* h = Add("#32770", null, parent, id, (nint)dialogProc, Number(d[2]), Number(d[3]), Number(d[4]), Number(d[5]));
        foreach (string[] t in lines.Skip(i + 1).TakeWhile(t => t.FirstOrDefault() != "END"))
        {
            // LISTBOX id, x, y, w, h; CONTROL "text", id, "class", style, x, y, w, h; others "text", id, x, y, w, h
            string kind = t.FirstOrDefault();
            int at = kind == "LISTBOX" ? 1 : 2, place = kind == "CONTROL" ? 5 : at + 1;
            if (kind == "STYLE")
                style = Number(t[1]);
            else if (kind == "CAPTION")
                Find(h).text = t[1];
            else if (kind == "PUSHBUTTON" || kind == "LTEXT" || kind == "LISTBOX" || kind == "CONTROL")
                fixed (char* name = kind == "CONTROL" ? t[3] : kind == "LTEXT" ? "Static" : kind == "LISTBOX" ? "ListBox" : "Button", text = at == 1 ? "" : t[1])
                    CreateWindowExW(0u, name, text, 0x40000000u, Number(t[place]), Number(t[place + 1]), Number(t[place + 2]), Number(t[place + 3]), h, (void*)Number(t[at]), instance, null);
        }
        SendMessageW(h, 272u, 0u, initParam); // WM_INITDIALOG
        if ((style & 0x10000000) != 0) // WS_VISIBLE
            ShowWindow(h, 5);
        return h;
    }

    /// <summary>
    /// Every message besides WM_CLOSE and WM_NCCREATE gives 0 with no action here, while the
    /// Windows default procedure handles many more.
    /// </summary>
    internal unsafe static int DefWindowProcW(HWND__* h, uint msg, uint wParam, int lParam)
    {
        if (msg == 16u) // WM_CLOSE
            DestroyWindow(h);
        return msg == 129u ? 1 : 0; // WM_NCCREATE
    }

    internal unsafe static int DestroyWindow(HWND__* h)
    {
        WindowRecord w = Find(h);
        if (w == null)
            return 0;
        DestroyTree(w);
        Print(w, "destroyed");
        return 1;
    }

    private unsafe static void DestroyTree(WindowRecord w)
    {
        // Children get WM_DESTROY before their parent; Windows sends it to the parent first and
        // then to its children, and follows with WM_NCDESTROY, which this stub never sends.
        foreach (WindowRecord child in Where(c => c.parent == w.handle))
            DestroyTree(child);
        SendMessageW((HWND__*)w.handle, 2u, 0u, 0); // WM_DESTROY
        windows.TryRemove(w.handle, out _);
    }

    internal static void PostQuitMessage(int exitCode) => Enqueue(Queue, new tagMSG { message = 18u, wParam = (uint)exitCode }); // WM_QUIT

    // A thread that made a top-level window reads what the person types while it owns the main
    // window and its queue is empty, once the other threads have handled what was posted to them;
    // without one it gets WM_QUIT. Other threads wait on their queue.
    internal unsafe static int GetMessageW(tagMSG* msg, HWND__* hWnd, uint min, uint max)
    {
        // hWnd, min and max are ignored and every queued message is taken in order, while Windows
        // filters by them.
        MessageQueue queue = Queue;
        if (dispatching)
            Interlocked.Decrement(ref queue.pending);
        tagMSG next;
        dispatching = true;
        while (!queue.TryTake(out next))
        {
            WindowRecord main = MainWindow();
            if (!madeTopLevel || main == null || main.queue != queue || main.closing)
            {
                dispatching = !madeTopLevel;
                next = madeTopLevel ? new tagMSG { message = 18u } : queue.Take(); // WM_QUIT
                break;
            }
            while (queues.Any(q => q != queue && q.pending > 0))
                Thread.Sleep(1);
            if (Console.In.ReadLine() is string line)
                Input(line);
            else
            {
                main.closing = true;
                Post(main, 16u, 0u, 0); // WM_CLOSE
            }
        }
        *msg = next;
        if (next.message == 18u && dispatching)
            Interlocked.Decrement(ref queue.pending);
        dispatching &= next.message != 18u;
        return next.message == 18u ? 0 : 1;
    }

    // click ID, slide ID POS, mouse ID MSG KEYS X Y, size ID W H, close ID; ID 0 is the main window.
    private unsafe static void Input(string line)
    {
        string[] t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (t.Length == 0)
            return;
        int[] n = new int[t.Length];
        bool numbers = true;
        for (int i = 1; i < t.Length; i++)
            numbers &= int.TryParse(t[i], out n[i]);
        if (!numbers || Array.IndexOf(new[] { "click 2", "slide 3", "mouse 6", "size 4", "close 2" }, t[0] + " " + t.Length) < 0)
        {
            Screen("cannot read \"" + line + "\"");
            return;
        }
        WindowRecord w = n[1] == 0 ? MainWindow() : Where(c => c.id == n[1]).FirstOrDefault(), parent = Find((HWND__*)(w?.parent ?? 0));
        if (w == null)
            Screen("no window " + n[1]);
        else if (t[0] == "click")
            Post(parent, 273u, (uint)MakeLong(n[1], 0), w.handle); // WM_COMMAND, BN_CLICKED
        else if (t[0] == "slide")
        {
            SetPosition(w, n[2]);
            Post(parent, 276u, (uint)MakeLong(5, w.position), w.handle); // WM_HSCROLL, TB_THUMBTRACK
            Post(parent, 276u, 8u, w.handle); // TB_ENDTRACK
        }
        else if (t[0] == "mouse")
            Post(w, (uint)n[2], (uint)n[3], MakeLong(n[4], n[5]));
        else if (t[0] == "size")
            SetWindowPos((HWND__*)w.handle, null, w.x, w.y, n[2], n[3], 4u);
        else
            Post(w, 16u, 0u, 0); // WM_CLOSE
    }

    internal unsafe static int DispatchMessageW(tagMSG* msg) => SendMessageW(msg->hwnd, msg->message, msg->wParam, msg->lParam);

    // The window's procedure runs on the calling thread; built-in controls answer for themselves.
    internal unsafe static int SendMessageW(HWND__* h, uint msg, uint wParam, int lParam)
    {
        WindowRecord w = Find(h);
        if (w == null)
            return 0;
        if (w.procedure != 0)
            return ((delegate*<HWND__*, uint, uint, int, int>)w.procedure)(h, msg, wParam, lParam);
        switch (w.cls + " " + msg)
        {
            case "ListBox 384": // LB_ADDSTRING
                Print(w, "added \"" + new string((char*)(nint)lParam) + "\"");
                return Interlocked.Increment(ref w.lines) - 1;
            case "ListBox 388": // LB_RESETCONTENT
                Print(w, "cleared");
                return w.lines = 0;
            case "msctls_trackbar32 1024": // TBM_GETPOS
                return w.position;
            case "msctls_trackbar32 1029": // TBM_SETPOS
                SetPosition(w, lParam);
                return 0;
            case "msctls_trackbar32 1030": // TBM_SETRANGE
                w.min = (short)lParam;
                w.max = lParam >> 16;
                SetPosition(w, w.position);
                return 0;
            case "msctls_statusbar32 5": // WM_SIZE: along the bottom of the parent
                WindowRecord parent = Find((HWND__*)w.parent);
                if (parent != null)
                    SetWindowPos(h, null, 0, parent.height - 20, parent.width, 20, 4u);
                return 0;
        }
        return DefWindowProcW(h, msg, wParam, lParam);
    }

    internal unsafe static HWND__* GetDlgItem(HWND__* parent, int id)
    {
        int p = (int)parent;
        return (HWND__*)(Where(w => w.parent == p && w.id == id).FirstOrDefault()?.handle ?? 0);
    }

    internal unsafe static int GetDlgCtrlID(HWND__* h) => Find(h)?.id ?? 0;

    internal unsafe static int SetWindowPos(HWND__* h, HWND__* insertAfter, int x, int y, int cx, int cy, uint flags)
    {
        WindowRecord w = Find(h);
        if (w == null)
            return 0;
        // flags and insertAfter are ignored, so SWP_NOMOVE or SWP_NOSIZE still apply x, y, cx and
        // cy here, where Windows would keep the old values.
        bool sized = w.width != cx || w.height != cy, moved = w.x != x || w.y != y;
        (w.x, w.y, w.width, w.height) = (x, y, cx, cy);
        if (moved || sized)
            Print(w, "moved to " + x + "," + y + " size " + cx + "x" + cy);
        if (sized)
            SendMessageW(h, 5u, 0u, MakeLong(cx, cy)); // WM_SIZE
        return 1;
    }

    internal unsafe static int ShowWindow(HWND__* h, int cmd)
    {
        WindowRecord w = Find(h);
        if (w == null)
            return 0;
        int before = w.shown;
        w.shown = cmd == 0 ? 0 : cmd == 2 || cmd == 6 || cmd == 7 ? 2 : 1; // SW_HIDE; SW_SHOWMINIMIZED, SW_MINIMIZE, SW_SHOWMINNOACTIVE
        if (w.shown != before)
            Print(w, new[] { "hidden", "shown", "minimized" }[w.shown]);
        return before != 0 ? 1 : 0;
    }

    internal unsafe static int UpdateWindow(HWND__* h)
    {
        if (Find(h) == null)
            return 0;
        // WM_PAINT is sent on every call, while Windows sends it only when the update region is
        // not empty.
        SendMessageW(h, 15u, 0u, 0); // WM_PAINT
        return 1;
    }

    /// <summary>
    /// Nothing is marked for repainting, so no WM_PAINT follows as it would in Windows.
    /// </summary>
    internal unsafe static int InvalidateRect(HWND__* h, void* rect, int erase) => Find(h) != null ? 1 : 0;

    internal unsafe static nint SetWindowLongPtrW(HWND__* h, int index, nint value)
    {
        WindowRecord w = Find(h);
        // Only GWLP_USERDATA is kept; in Windows other indexes work too, such as GWLP_WNDPROC
        // replacing the procedure.
        if (w == null || index != -21) // GWLP_USERDATA
            return 0;
        nint previous = w.userData;
        w.userData = value;
        return previous;
    }

    internal unsafe static nint GetWindowLongPtrW(HWND__* h, int index) => index == -21 ? Find(h)?.userData ?? 0 : 0;

    /// <summary>
    /// Only direct children are visited; Windows enumerates their descendants as well.
    /// </summary>
    internal unsafe static int EnumChildWindows(HWND__* parent, delegate*<HWND__*, int, bool> callback, int lParam)
    {
        int p = (int)parent;
        foreach (WindowRecord child in Where(w => w.parent == p))
            if (windows.ContainsKey(child.handle) && !callback((HWND__*)child.handle, lParam))
                break;
        return 1;
    }

    internal unsafe static int SetWindowTextW(HWND__* h, char* text)
    {
        WindowRecord w = Find(h);
        if (w == null)
            return 0;
        if (w.text != (w.text = new string(text)))
            Print(w, "text \"" + w.text + "\"");
        return 1;
    }

    /// <summary>
    /// Any non-null name gives null, while Windows returns the handle of that module when it is
    /// loaded.
    /// </summary>
    internal unsafe static HINSTANCE__* GetModuleHandleW(char* name) => (HINSTANCE__*)(name == null ? 1 : 0);

    internal unsafe static HDC__* GetDC(HWND__* h)
    {
        if (Find(h) == null)
            return null;
        int dc = Interlocked.Increment(ref lastHandle);
        deviceContexts[dc] = 0;
        return (HDC__*)dc;
    }

    internal unsafe static int ReleaseDC(HWND__* h, HDC__* dc) => deviceContexts.TryRemove((int)dc, out _) ? 1 : 0;

    /// <summary>
    /// The descriptor is ignored and format 1 is given for any live DC, while Windows picks the
    /// format closest to it.
    /// </summary>
    internal unsafe static int ChoosePixelFormat(HDC__* dc, void* descriptor) => deviceContexts.ContainsKey((int)dc) ? 1 : 0;

    internal unsafe static int SetPixelFormat(HDC__* dc, int format, void* descriptor) => format > 0 && deviceContexts.TryUpdate((int)dc, format, 0) ? 1 : 0;

    internal unsafe static int SwapBuffers(HDC__* dc) => deviceContexts.TryGetValue((int)dc, out int format) && format > 0 ? 1 : 0;

    internal unsafe static HGLRC__* wglCreateContext(HDC__* dc)
    {
        if (SwapBuffers(dc) == 0)
            return null;
        int rc = Interlocked.Increment(ref lastHandle);
        renderingContexts[rc] = (int)dc;
        return (HGLRC__*)rc;
    }

    internal unsafe static int wglMakeCurrent(HDC__* dc, HGLRC__* rc) => rc == null || renderingContexts.ContainsKey((int)rc) && SwapBuffers(dc) != 0 ? 1 : 0;

    internal unsafe static int wglDeleteContext(HGLRC__* rc) => renderingContexts.TryRemove((int)rc, out _) ? 1 : 0;

    /// <summary>
    /// These OpenGL calls do nothing and keep no state.
    /// </summary>
    internal static void glViewport(int x, int y, int w, int h) { }
    internal static void glClearColor(float r, float g, float b, float a) { }
    internal static void glClear(uint mask) { }
    internal static void glLoadIdentity() { }
    internal static void glRotatef(float angle, float x, float y, float z) { }
    internal static void glEnable(uint cap) { }
    internal static void glBlendFunc(uint s, uint d) { }
    internal static void glColor4f(float r, float g, float b, float a) { }
    internal static void glBegin(uint mode) { }
    internal static void glVertex3f(float x, float y, float z) { }
    internal static void glEnd() { }
}
