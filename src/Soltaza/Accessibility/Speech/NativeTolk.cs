/*
 * Nothing in the native library runs until the file's SHA-256 matches the expected value.
 * Initialize must succeed before Output is called: it hashes the file, loads it, binds Tolk_Unload
 * and Tolk_Output, and calls Tolk_Load. It then records the detected screen reader and whether
 * speech is available. Dispose reverses these steps, and the _loaded flag and _library handle tell
 * it how far Initialize got.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Soltaza.Accessibility.Speech {
    /// <summary>
    /// Loads the exact Tolk.dll whose SHA-256 matches the embedded identity and calls its cdecl
    /// exports through delegates: LoadLibraryW/GetProcAddress on Windows, dlopen/dlsym elsewhere.
    /// </summary>
    internal sealed class NativeTolk : IDisposable {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void VoidCall();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr TextCall();
        /// <summary>
        /// The I1 return marshalling reads the native result as a one-byte C bool rather than the
        /// default four-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool FlagCall();
        /// <summary>
        /// The text crosses as a UTF-16 (LPWStr) string, and interrupt is passed as a single byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool OutputCall([MarshalAs(UnmanagedType.LPWStr)] string text, [MarshalAs(UnmanagedType.I1)] bool interrupt);

        /// <summary>
        /// Only Win32NT uses kernel32; every other platform goes through libdl.
        /// </summary>
        private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        private IntPtr _library;
        /// <summary>
        /// Set only after Tolk_Load has returned, so Dispose calls Tolk_Unload exactly when
        /// Tolk_Load ran.
        /// </summary>
        private bool _loaded;
        private VoidCall _unload;
        private OutputCall _output;

        internal string LoadedPath { get; private set; }
        internal string Sha256 { get; private set; }
        internal string Reader { get; private set; }
        internal bool HasSpeech { get; private set; }

        internal void Initialize(string dllPath, string expectedSha256) {
            string path = Path.GetFullPath(dllPath);
            if (!File.Exists(path)) { throw new FileNotFoundException("Tolk.dll not found.", path); }
            string actual;
            // The hash becomes uppercase hex without separators: bytes AB 01 give "AB-01" and then
            // "AB01". The case-insensitive comparison below also accepts a lowercase expected
            // value.
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha256 = SHA256.Create()) { actual = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", ""); }
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Tolk.dll identity mismatch: " + actual);
            }
            // A file whose hash differs never reaches this load, so none of its code runs.
            _library = Windows ? LoadLibraryW(path) : dlopen(path, 2);
            if (_library == IntPtr.Zero) { throw new DllNotFoundException("Tolk.dll could not be loaded: " + path); }
            // Unload and Output are bound before Tolk_Load runs, so a missing export throws while
            // _loaded is still false, and Dispose then only frees the library.
            _unload = Export<VoidCall>("Tolk_Unload");
            _output = Export<OutputCall>("Tolk_Output");
            Export<VoidCall>("Tolk_Load")();
            // Set right after Tolk_Load, so that if a later export lookup throws, Dispose still
            // unloads Tolk.
            _loaded = true;
            LoadedPath = path;
            Sha256 = actual;
            IntPtr reader = Export<TextCall>("Tolk_DetectScreenReader")();
            // A zero pointer gives a null Reader; otherwise the UTF-16 text up to its terminating
            // null is read.
            Reader = reader == IntPtr.Zero ? null : Marshal.PtrToStringUni(reader);
            HasSpeech = Export<FlagCall>("Tolk_HasSpeech")();
        }

        /// <summary>
        /// Before a successful Initialize, _output is null and this call throws
        /// NullReferenceException.
        /// </summary>
        internal bool Output(string text, bool interrupt) { return _output(text, interrupt); }

        private T Export<T>(string name) where T : class {
            // GetProcAddress takes the export name as ANSI, matching the byte-string names in the
            // export table.
            IntPtr address = Windows ? GetProcAddress(_library, name) : dlsym(_library, name);
            if (address == IntPtr.Zero) { throw new EntryPointNotFoundException("Tolk export missing: " + name); }
            // The cast goes through object because T is only constrained to class, and C# does not
            // allow a direct Delegate-to-T conversion.
            return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
        }

        public void Dispose() {
            // Also runs after a failed Initialize: Tolk_Unload only when Tolk_Load ran, then the
            // library is freed.
            if (_loaded) { _unload(); }
            // Clearing the flag first means a second Dispose skips Tolk_Unload.
            _loaded = false;
            if (_library != IntPtr.Zero) {
                if (Windows) { FreeLibrary(_library); } else { dlclose(_library); }
                // Zeroing the handle makes repeated Dispose calls harmless.
                _library = IntPtr.Zero;
            }
        }

        /// <summary>
        /// LoadLibraryW is the UTF-16 entry point, which matches CharSet.Unicode.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryW(string path);
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32")] private static extern bool FreeLibrary(IntPtr module);
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr handle, string name);
        [DllImport("libdl.so.2")] private static extern int dlclose(IntPtr handle);
    }
}
