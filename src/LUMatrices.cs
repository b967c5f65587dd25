/*
 * Declares two native-layout structs with no managed fields, sized 32 and 48 bytes, so they are
 * handled only by pointer. Each one's Assign and Destruct pass those pointers straight to Module1
 * functions, which do all the work.
 */
using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 32), MiscellaneousBits(64), NativeCppClass, DebugInfoInPDB]
internal struct CroutMatrix
{
    /// <summary>
    /// Target comes first and source second, and both Assign methods here pass them on in that
    /// order.
    /// </summary>
    [SpecialName]
    public unsafe static void Assign(CroutMatrix* target, CroutMatrix* source)
    {
        Module1.caa(target, source);
    }

    [SpecialName]
    public unsafe static void Destruct(CroutMatrix* target)
    {
        Module1.cac(target);
    }
}

[StructLayout(LayoutKind.Sequential, Size = 48), NativeCppClass, MiscellaneousBits(64), DebugInfoInPDB]
internal struct BandLUMatrix
{
    [SpecialName]
    public unsafe static void Assign(BandLUMatrix* target, BandLUMatrix* source)
    {
        Module1.brv(target, source);
    }

    [SpecialName]
    public unsafe static void Destruct(BandLUMatrix* target)
    {
        Module1.brz(target);
    }
}
