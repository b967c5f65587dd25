/*
 * Declares empty value types whose declared byte size and native-class attributes are their only
 * content, two three-step startup state enums, and an exception for a failed module load that can
 * carry a second exception besides its inner one.
 */
using System;
using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
    /// <summary>
    /// No managed fields; the 4-byte size comes from the attribute alone.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct LanguageSupport
    {
    }

    internal class Progress
    {
        internal enum State
        {
            Uninitialized,
            Started,
            Initialized
        }
    }

    internal class ThisModule
    {
    }

    /// <summary>
    /// The module failed to load; NestedException holds a failure of the teardown that followed,
    /// when there was one.
    /// </summary>
    internal class ModuleLoadException : Exception
    {
        internal readonly Exception NestedException;

        /// <summary>
        /// nestedException defaults to null, so a caller with a single failure can leave it out and
        /// NestedException stays null.
        /// </summary>
        internal ModuleLoadException(string message, Exception innerException, Exception nestedException = null)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }
    }
}

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass, DebugInfoInPDB, MiscellaneousBits(64)]
internal struct NativeSlot
{
}

/// <summary>
/// The three states run in order from uninitialized through initializing to initialized, the same
/// shape as Progress.State.
/// </summary>
internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}
