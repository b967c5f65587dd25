/*
 * Declares the matrix family and its helper types as opaque value types carrying only a byte size,
 * so code handles them by pointer and reaches their fields at the offsets listed below rather than
 * through members.
 */
using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Matrix family: rows @8, columns @12, storage @16, store @20; band widths or row pointer @24.

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct Janitor
{
}

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct BaseMatrix
{
}

/// <summary>
/// 24 bytes ends just after the store pointer at 20, so every 24-byte type here holds the shared
/// fields and nothing more.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct GeneralMatrix
{
}

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct Matrix
{
}

/// <summary>
/// The four bytes past the shared 24 hold the row pointer at 24, which the tests read as an array
/// of pointers to each row's doubles.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct nricMatrix
{
}

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct SymmetricMatrix
{
}

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct UpperTriangularMatrix
{
}

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct LowerTriangularMatrix
{
}

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct DiagonalMatrix
{
}

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct ColumnVector
{
}

/// <summary>
/// 32 bytes leave room for two band widths, at 24 and 28, after the shared fields; the upper and
/// lower band types below keep the same size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct BandMatrix
{
}

[StructLayout(LayoutKind.Sequential, Size = 32), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct UpperBandMatrix
{
}

[StructLayout(LayoutKind.Sequential, Size = 32), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct LowerBandMatrix
{
}

/// <summary>
/// At 28 bytes there is room for a single band width at 24.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct SymmetricBandMatrix
{
}

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct IdentityMatrix
{
}

/// <summary>
/// Four bytes, with no fields declared.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct ArrayLengthSpecifier
{
}

/// <summary>
/// One byte, the least a struct can declare; neither this type nor the next declares any field.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct MatrixRowCol
{
}

[StructLayout(LayoutKind.Sequential, Size = 1), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct MatrixColX
{
}
