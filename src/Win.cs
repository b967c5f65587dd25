using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Win
{
    /// <summary>
    /// vtable @0 (24 pointer-size slots), HWND @4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct Controller
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct ControllerMain
    {
    }

    /// <summary>
    /// ModelGL* @8, ViewGL* @12, render loop flag @16, render thread running @17.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 20), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct ControllerGL
    {
    }

    /// <summary>
    /// ModelGL* @8, ViewFormGL* @12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct ControllerFormGL
    {
    }

    /// <summary>
    /// HDC @0, HGLRC @4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct ViewGL
    {
    }

    /// <summary>
    /// ModelGL* @0, dialog @4, the five trackbars @8-24, their value labels @28-44, text control @48.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 52), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct ViewFormGL
    {
    }

    /// <summary>
    /// HWND @0, a WNDCLASSEX image @4-51 (class style @8, menu name @40), style @52, style ex @56,
    /// title @60 and class name @572 (256 wchar each), x @1084, y @1088, width @1092, height @1096,
    /// parent @1100, id @1104, instance @1108, controller @1112.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 1116), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct Window
    {
    }

    /// <summary>
    /// HWND @0, parent @4, template id @8, x @12, y @16, width @20, height @24, instance @28,
    /// controller @32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 36), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct DialogWindow
    {
    }

    /// <summary>
    /// Mode @0 (0 file, 1 dialog), log dialog @4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct Logger
    {
    }
}

/// <summary>
/// Chosen colour r, g, b, a @0-12 and level @16; drawn colour @20-32 and level @36; window width
/// @40, height @44; mouse x @48, y @52; selection x1 @56, y1 @60, x2 @64, y2 @68; rotation x @72,
/// y @76; form controller @80; selection shown @84; left button @120, right button @121; drag start
/// x @132, y @136.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 140), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct ModelGL
{
}
