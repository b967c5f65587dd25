/*
 * Declares an 8-byte native-layout struct with no managed fields; Assign forwards both pointers to
 * Module1.MatrixTypeAssign.
 */
using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct MatrixType
{
    [SpecialName]
    public unsafe static void Assign(MatrixType* target, MatrixType* source)
    {
        Module1.MatrixTypeAssign(target, source);
    }
}
