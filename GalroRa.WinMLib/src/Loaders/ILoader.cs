/*
 * Declares the download contract and the interop types a native loader works with: the structs
 * keep their fields in declared order, and the callback delegate lets the loader report progress
 * and read back a cancel request.
 */
using System;
using System.Runtime.InteropServices;

namespace GalroRa.WinMLib.Loaders {
    public interface ILoader {
        void Download(string TargetFile, out int ErrorCode);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct COMM_SETTINGS {
        public int port;
        public int baud;
        public int databits;
        public int parity;
        public int stopbits;
        public int flow;
        public int echo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LOADER_SETTINGS {
        public COMM_SETTINGS commSettings;
        /// <summary>
        /// Marshalled inline as five ints, so this array should hold five elements.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public int[] reserved;
    }

    /// <summary>
    /// Filled by the native loader for each callback; cancelRequested is the reply read back after
    /// the callback returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LoaderCallback {
        public IntPtr outputMsg;
        public int cancelRequested;
    }

    /// <summary>
    /// Cdecl is the convention the native caller uses; a delegate passed to it must stay referenced
    /// while it can still be called.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CallbackLoaderDelegate(int progress, ref LoaderCallback callbackData);
}
