// Stand-in for the address server's native client library: the exported calls the Rentatia adapter makes, answered locally from RentatiaSample.txt.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Rentatia
{
    /// <summary>
    /// The library's exports. Every block it hands out lies below 2 GB, because the adapter keeps
    /// handles and pointers in 32-bit ints.
    /// </summary>
    public static unsafe class Module1
    {
        #region Low memory heap

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        // PROT_READ | PROT_WRITE; MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT (Linux x86-64).
        private const int PROT_RW = 0x3;
        private const int MAP_LOW = 0x02 | 0x20 | 0x40;
        private const long CHUNK = 1 << 20;

        private static readonly object s_heapLock = new object();
        private static readonly Dictionary<int, Stack<long>> s_free = new Dictionary<int, Stack<long>>();
        private static long s_next, s_end;
        private static void* s_processHeap;

        // Blocks come in power-of-two sizes with an 8-byte header that holds the size class.
        private static void* Alloc(uint size)
        {
            int sizeClass = 4;
            while ((1L << sizeClass) < (long)size + 8)
                sizeClass++;
            long block;
            lock (s_heapLock)
            {
                Stack<long> free;
                if (s_free.TryGetValue(sizeClass, out free) && free.Count > 0)
                {
                    block = free.Pop();
                }
                else
                {
                    long need = 1L << sizeClass;
                    if (s_next + need > s_end)
                    {
                        long length = Math.Max(CHUNK, need);
                        s_next = MapLow(length);
                        s_end = s_next + length;
                    }
                    block = s_next;
                    s_next += need;
                }
            }
            byte* p = (byte*)block;
            for (long i = 0; i < (1L << sizeClass); i++)
                p[i] = 0;
            *(long*)p = sizeClass;
            return p + 8;
        }

        private static void Free(void* p)
        {
            if (p == null)
                return;
            long block = (long)p - 8;
            int sizeClass = (int)*(long*)block;
            lock (s_heapLock)
            {
                Stack<long> free;
                if (!s_free.TryGetValue(sizeClass, out free))
                    s_free[sizeClass] = free = new Stack<long>();
                free.Push(block);
            }
        }

        private static long MapLow(long length)
        {
            if (IntPtr.Size == 4)
                return (long)Marshal.AllocHGlobal(new IntPtr(length));
            long p = (long)mmap(IntPtr.Zero, new UIntPtr((ulong)length), PROT_RW, MAP_LOW, -1, IntPtr.Zero);
            if (p == -1 || p + length > int.MaxValue)
                throw new OutOfMemoryException("No memory below 2 GB");
            return p;
        }

        /// <summary>Copies a string into a new zero-terminated block in the given encoding.</summary>
        internal static sbyte* NewString(string s, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(s ?? string.Empty);
            byte* p = (byte*)Alloc((uint)bytes.Length + 1);
            Marshal.Copy(bytes, 0, (IntPtr)p, bytes.Length);
            return (sbyte*)p;
        }

        /// <summary>Reads a zero-terminated string; null stays null.</summary>
        internal static string ReadString(sbyte* p, Encoding encoding)
        {
            if (p == null)
                return null;
            int length = 0;
            while (p[length] != 0)
                length++;
            return new string(p, 0, length, encoding);
        }

        /// <summary>Builds a list of strings that the library owns until the next call on the connection.</summary>
        internal static sbyte** NewList(string[] values, Encoding encoding, List<IntPtr> owned)
        {
            sbyte** list = (sbyte**)Alloc((uint)((values.Length + 1) * sizeof(sbyte*)));
            owned.Add((IntPtr)list);
            for (int i = 0; i < values.Length; i++)
            {
                list[i] = NewString(values[i], encoding);
                owned.Add((IntPtr)list[i]);
            }
            return list;
        }

        internal static void FreeAll(List<IntPtr> owned)
        {
            foreach (IntPtr p in owned)
                Free((void*)p);
            owned.Clear();
        }

        #endregion

        #region Memory exports

        public static void jg(void* p)
        {
            Free(p);
        }

        public static void* @new(uint size)
        {
            return Alloc(size);
        }

        public static void delete(void* p)
        {
            Free(p);
        }

        /// <summary>
        /// Gives an 8-byte block that is allocated once and then shared by every caller, where the
        /// Windows GetProcessHeap returns the handle of the process's default heap; HeapAlloc and
        /// HeapFree here never read this block.
        /// </summary>
        public static void* GetProcessHeap()
        {
            lock (s_heapLock)
            {
                if (s_processHeap == null)
                    s_processHeap = Alloc(8);
                return s_processHeap;
            }
        }

        /// <summary>Blocks are always zero-filled, so HEAP_ZERO_MEMORY needs no work.</summary>
        public static void* HeapAlloc(void* hHeap, uint flags, uint size)
        {
            // The heap handle and flags are ignored. The Windows HeapAlloc returns null when it
            // cannot allocate, unless HEAP_GENERATE_EXCEPTIONS is set, but here running out of
            // memory below 2 GB throws OutOfMemoryException.
            return Alloc(size);
        }

        public static int HeapFree(void* hHeap, uint flags, void* p)
        {
            // The heap handle and flags are ignored and 1 is returned for any pointer, where the
            // Windows HeapFree frees from the heap given and returns 0 when it fails.
            Free(p);
            return 1;
        }

        #endregion

        #region Errors

        [ThreadStatic]
        private static int* t_errno;

        private static readonly Dictionary<int, IntPtr> s_errorStrings = new Dictionary<int, IntPtr>();

        public static int* __mc_errno_location()
        {
            if (t_errno == null)
                t_errno = (int*)Alloc(4);
            return t_errno;
        }

        /// <summary>Sets the calling thread's last error.</summary>
        internal static void SetError(int number)
        {
            *__mc_errno_location() = number;
        }

        public static sbyte* McErrorStr(int errorNumber)
        {
            string text = SampleServer.ErrorText(errorNumber);
            if (text == null)
                return null;
            lock (s_errorStrings)
            {
                IntPtr p;
                if (!s_errorStrings.TryGetValue(errorNumber, out p))
                    s_errorStrings[errorNumber] = p = (IntPtr)NewString(text, Encoding.ASCII);
                return (sbyte*)p;
            }
        }

        #endregion

        #region Client exports

        public static int McSetConnectionMode(int connectionType, int mode)
        {
            return SampleServer.SetConnectionMode(connectionType, mode) ? 1 : 0;
        }

        public static int McSetParam(int paramID, sbyte* name, sbyte* value)
        {
            return SampleServer.SetParam(paramID, ReadString(name, Encoding.Default),
                ReadString(value, Encoding.Default)) ? 1 : 0;
        }

        /// <summary>The configuration names the server; this stand-in answers locally whatever it names.</summary>
        public static int McStartup(sbyte* configuration, int startWinSock)
        {
            return SampleServer.Startup() ? 1 : 0;
        }

        public static int McCleanup()
        {
            SampleServer.Cleanup();
            return 1;
        }

        /// <summary>Returns a handle below 2 GB, or null when the pool is unknown.</summary>
        public static void* McConnect(sbyte* pool, sbyte* user)
        {
            return SampleServer.Connect(ReadString(pool, Encoding.Default));
        }

        public static int McShutdownConnection(int hConnection)
        {
            return SampleServer.Shutdown(hConnection) ? 1 : 0;
        }

        public static int McSwitchPool(int hConnection, sbyte* pools)
        {
            return SampleServer.SwitchPool(hConnection, ReadString(pools, Encoding.Default)) ? 1 : 0;
        }

        /// <summary>The code page of the first known pool named, else of the connection's pool; 0 for a bad handle.</summary>
        public static int McGetPoolCodePage(int hConnection, sbyte* pools)
        {
            return SampleServer.CodePage(hConnection, ReadString(pools, Encoding.Default));
        }

        public static sbyte** McColumns(int hConnection, short* count, int timeout)
        {
            return SampleServer.Columns(hConnection, count);
        }

        public static sbyte** McSearch(int hConnection, short searchType, short selectCount, sbyte** select,
            short whereCount, sbyte** where, sbyte** data, int timeout)
        {
            return SampleServer.Search(hConnection, searchType, selectCount, select, whereCount, where, data);
        }

        #endregion
    }
}
