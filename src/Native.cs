/*
 * Declares the calls into the native mss_capi library: creating and destroying an app handle,
 * registering a callback, sending named commands with JSON argument text, and freeing native
 * pointers. Every import uses the Cdecl convention and marshals string arguments as UTF-8.
 */
using System;
using System.Runtime.InteropServices;

namespace MultiSyncStudio;

internal static class Native
{
    private const string Lib = "mss_capi";

    /// <summary>
    /// The Cdecl attribute must match how native code calls the listener back. The marshaller does
    /// not keep a delegate passed to native code alive, so the caller must hold a reference while
    /// it is registered.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Listener(IntPtr context, int ev, int ok, IntPtr text, int index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mss_app_create([MarshalAs(UnmanagedType.LPUTF8Str)] string dataDir, [MarshalAs(UnmanagedType.LPUTF8Str)] string documentsDir);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mss_app_destroy(IntPtr app);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mss_app_set_listener(IntPtr app, Listener? listener, IntPtr context);
    /// <summary>
    /// The result is a raw pointer rather than a string, so no marshalling copies or frees it;
    /// reading and releasing it is left to the caller.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mss_app_command(IntPtr app, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string argsJson);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mss_free(IntPtr text);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mss_version();
}
