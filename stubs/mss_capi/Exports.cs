// Stand-in for the product's native engine (mss_capi), which this repository does not include:
// the six C functions that src/Native.cs imports, over the C# Engine beside this file.
using System.Runtime.InteropServices;

namespace MssCapi;

static unsafe class Exports
{
    // mss_version hands out this text; the caller does not free it.
    static readonly IntPtr VersionText = Marshal.StringToCoTaskMemUTF8(Engine.Version);

    static Engine Of(IntPtr app) => (Engine)GCHandle.FromIntPtr(app).Target!;

    [UnmanagedCallersOnly(EntryPoint = "mss_app_create")]
    static IntPtr Create(IntPtr dataDir, IntPtr documentsDir) =>
        GCHandle.ToIntPtr(GCHandle.Alloc(new Engine(Marshal.PtrToStringUTF8(dataDir) ?? "", Marshal.PtrToStringUTF8(documentsDir) ?? "")));

    [UnmanagedCallersOnly(EntryPoint = "mss_app_destroy")]
    static void Destroy(IntPtr app)
    {
        var handle = GCHandle.FromIntPtr(app);
        ((Engine)handle.Target!).Dispose();
        handle.Free();
    }

    [UnmanagedCallersOnly(EntryPoint = "mss_app_set_listener")]
    static void SetListener(IntPtr app, delegate* unmanaged[Cdecl]<IntPtr, int, int, IntPtr, int, void> fn, IntPtr context) =>
        Of(app).SetListener(fn == null ? null : (ev, ok, text, index) =>
        {
            // The text lives only for the call; the listener copies it.
            var p = Marshal.StringToCoTaskMemUTF8(text);
            try { fn(context, ev, ok ? 1 : 0, p, index); }
            finally { Marshal.FreeCoTaskMem(p); }
        });

    [UnmanagedCallersOnly(EntryPoint = "mss_app_command")]
    static IntPtr Command(IntPtr app, IntPtr name, IntPtr args) =>
        Marshal.StringToCoTaskMemUTF8(Of(app).Command(Marshal.PtrToStringUTF8(name) ?? "", Marshal.PtrToStringUTF8(args) ?? "{}"));

    [UnmanagedCallersOnly(EntryPoint = "mss_free")]
    static void Free(IntPtr text) => Marshal.FreeCoTaskMem(text);

    [UnmanagedCallersOnly(EntryPoint = "mss_version")]
    static IntPtr Version() => VersionText;
}
