/*
 * Declares the standard string, wide stream and fill types as opaque fixed-size value types known
 * only by their byte sizes, plus the offsets documented on the narrow string.
 */
using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// Text @0 (own heap copy, NUL-ended), length @16, capacity @20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct AnsiString
    {
    }

    /// <summary>
    /// Same 24-byte size as the narrow string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct WideString
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct WideOutputStream
    {
        /// <summary>
        /// The nested sentry takes 8 bytes, twice its stream's declared size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
        internal struct sentry
        {
        }
    }

    /// <summary>
    /// Two bytes, the size of one UTF-16 char.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 2), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct WideFill
    {
    }
}
