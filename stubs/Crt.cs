// Stand-in for the C runtime (heap, threads, pointer encoding, exit) so the program runs under
// Mono on Linux. The heap hands out zeroed blocks below 2 GB, since the program keeps native
// addresses in 4-byte fields.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
    [DllImport("libc")]
    private unsafe static extern void* mmap(void* address, nuint length, int protection, int flags, int fd, nint offset);

    private static readonly object heapLock = new object();
    private static nint heapNext, heapEnd;
    private static readonly Dictionary<nint, uint> heapSizes = new Dictionary<nint, uint>();
    private static readonly Dictionary<uint, Stack<nint>> heapFree = new Dictionary<uint, Stack<nint>>();
    private static readonly nint pointerKey = (nint)new Random().Next(1, int.MaxValue) << 4;

    /// <summary>
    /// Blocks are rounded to 16 bytes; a freed block is handed out again for the same rounded size.
    /// The region is reserved lazily, 256 MB at a low hint address (no fixed mapping).
    /// </summary>
    internal unsafe static void* @new(uint size)
    {
        size = (size + 15u) & ~15u;
        lock (heapLock)
        {
            nint block;
            if (heapFree.TryGetValue(size, out Stack<nint> stack) && stack.Count > 0)
            {
                block = stack.Pop();
                for (long* p = (long*)block; p < (long*)(block + (nint)size); p++)
                    *p = 0;
            }
            else
            {
                if (heapNext == 0)
                {
                    // PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE
                    for (nint hint = 0x10000000; hint < 0x80000000 && (heapNext == 0 || (ulong)heapNext + 0x10000000 > 0x80000000); hint += 0x10000000)
                        heapNext = (nint)mmap((void*)hint, 0x10000000, 3, 0x4022, -1, 0);
                    if ((ulong)heapNext + 0x10000000 > 0x80000000)
                        throw new OutOfMemoryException();
                    heapEnd = heapNext + 0x10000000;
                }
                if (heapNext + (nint)size > heapEnd)
                    throw new OutOfMemoryException();
                block = heapNext;
                heapNext += (nint)size;
            }
            heapSizes[block] = size;
            return (void*)block;
        }
    }

    internal unsafe static void delete(void* block)
    {
        if (block == null)
            return;
        lock (heapLock)
        {
            uint size = heapSizes[(nint)block];
            heapSizes.Remove((nint)block);
            if (!heapFree.TryGetValue(size, out Stack<nint> stack))
                heapFree[size] = stack = new Stack<nint>();
            stack.Push((nint)block);
        }
    }

    internal unsafe static nuint _beginthread(delegate*<void*, void> start, uint stackSize, void* arg)
    {
        nint function = (nint)start, argument = (nint)arg;
        Thread thread = new Thread(() => ((delegate*<void*, void>)function)((void*)argument), (int)stackSize);
        thread.IsBackground = true;
        thread.Start();
        return (nuint)thread.ManagedThreadId;
    }

    internal static void Sleep(uint milliseconds)
    {
        Thread.Sleep((int)milliseconds);
    }

    internal unsafe static void* _encode_pointer(void* pointer)
    {
        return (void*)((nint)pointer ^ pointerKey);
    }

    internal unsafe static void* _decode_pointer(void* pointer)
    {
        return (void*)((nint)pointer ^ pointerKey);
    }

    internal static void _cexit()
    {
        Console.Out.Flush();
        Console.Error.Flush();
    }
}
