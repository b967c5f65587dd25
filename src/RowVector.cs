/*
 * Declares a 24-byte native-layout struct with no managed fields; Assign passes target and source,
 * and Destruct passes target, to separate Module1 functions.
 */
using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), DebugInfoInPDB, MiscellaneousBits(64), NativeCppClass]
internal struct RowVector
{
    [SpecialName]
    public unsafe static void Assign(RowVector* target, RowVector* source)
    {
        Module1.bku(target, source);
    }

    [SpecialName]
    public unsafe static void Destruct(RowVector* target)
    {
        Module1.bkt(target);
    }
}
