/*
 * Shows the Windows open and save dialogs through compile-time generated COM interop and returns
 * the chosen file-system paths. Open and Save each create a dialog object with CoCreateInstance,
 * wrap it with one shared StrategyBasedComWrappers, set option bits, and pass it to Show. Show
 * applies the title, starting folder and filters, then runs the dialog modally over the owner
 * window. After a successful Show, the results come back as IShellItem objects, and PathOf reads
 * and frees each item's file-system name. The interface methods below must stay in declaration
 * order, because the generated wrappers map each method to the next vtable slot.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace MultiSyncStudio;

/// <summary>Windows' common item dialogs (files, folders, several at once, filters), shown modally over the window.</summary>
public static partial class FileDialogs
{
    /// <summary>
    /// Each flag is a single bit, so they combine with |. For example, Open with folder and multi
    /// both true passes 0x40|0x8|0x20|0x200 = 0x268.
    /// </summary>
    private const uint OverwritePrompt = 0x2, NoChangeDir = 0x8, PickFolders = 0x20, ForceFileSystem = 0x40, AllowMultiSelect = 0x200;
    private const uint FileSystemPath = 0x80058000;
    /// <summary>
    /// One wrapper instance serves every call. The objects it creates can be cast to any of the
    /// generated interfaces below.
    /// </summary>
    private static readonly StrategyBasedComWrappers Com = new();

    /// <summary>The chosen paths; empty when the dialog was cancelled.</summary>
    public static List<string> Open(IntPtr owner, string title, bool folder, bool multi, string? folderOverride = null,
        (string Name, string Pattern)[]? filters = null)
    {
        // Stays empty on cancel, so callers always get a list and never null.
        var paths = new List<string>();
        var dialog = (IFileOpenDialog)Create("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
        dialog.SetOptions(ForceFileSystem | NoChangeDir | (folder ? PickFolders : 0) | (multi ? AllowMultiSelect : 0));
        if (!Show(dialog, owner, title, folderOverride, filters)) return paths;
        // GetResults returns an array even when only one item could be chosen.
        dialog.GetResults(out var items);
        items.GetCount(out var count);
        for (uint i = 0; i < count; i++)
        {
            items.GetItemAt(i, out var item);
            paths.Add(PathOf(item));
        }
        return paths;
    }

    /// <summary>The path to write; null when the dialog was cancelled.</summary>
    public static string? Save(IntPtr owner, string title, string name, string ext, string filterName, string? initialDir)
    {
        // This dialog is only used through IFileDialog, because Save needs no results array.
        var dialog = (IFileDialog)Create("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B");
        dialog.SetOptions(ForceFileSystem | NoChangeDir | OverwritePrompt);
        dialog.SetFileName(name);
        // ext carries no dot, because the filter below adds "*.". For example, "csv" gives the
        // pattern "*.csv".
        dialog.SetDefaultExtension(ext);
        if (!Show(dialog, owner, title, initialDir, [(filterName, "*." + ext)])) return null;
        dialog.GetResult(out var item);
        return PathOf(item);
    }

    /// <summary>
    /// IFileOpenDialog derives from IFileDialog, so both Open and Save pass their dialog here.
    /// </summary>
    private static bool Show(IFileDialog dialog, IntPtr owner, string title, string? folder, (string Name, string Pattern)[]? filters)
    {
        dialog.SetTitle(title);
        // A null, empty or unparsable folder skips SetFolder, and the dialog keeps its own
        // starting place.
        if (!string.IsNullOrEmpty(folder) && SHCreateItemFromParsingName(folder, IntPtr.Zero, typeof(IShellItem).GUID, out var start) == 0)
        {
            dialog.SetFolder(start);
            // The parsed item arrives as a raw owned reference, so it is released once the dialog
            // has been given it.
            Marshal.Release(start);
        }
        // The filter texts stay allocated until the dialog has closed.
        var texts = new List<IntPtr>();
        // Every pointer handed out is recorded, so the finally block frees all of them whether
        // SetFileTypes or Show returns or throws.
        IntPtr Text(string s) { var p = Marshal.StringToCoTaskMemUni(s); texts.Add(p); return p; }
        try
        {
            if (filters is { Length: > 0 })
                dialog.SetFileTypes((uint)filters.Length, filters.Select(f => new FilterSpec(Text(f.Name), Text(f.Pattern))).ToArray());
            // Any failure, cancelling included, counts as nothing chosen.
            return dialog.Show(owner) == 0;
        }
        finally { texts.ForEach(Marshal.FreeCoTaskMem); }
    }

    private static object Create(string clsid)
    {
        // A failing HRESULT becomes an exception, so a dialog that cannot be created propagates
        // out of Open or Save instead of looking like a cancel.
        Marshal.ThrowExceptionForHR(CoCreateInstance(new Guid(clsid), IntPtr.Zero, 1, new Guid("00000000-0000-0000-C000-000000000046"), out var unknown));
        // The wrapper keeps its own reference. Releasing the raw pointer drops the reference that
        // CoCreateInstance handed out.
        try { return Com.GetOrCreateObjectForComInstance(unknown, CreateObjectFlags.None); }
        finally { Marshal.Release(unknown); }
    }

    private static string PathOf(IShellItem item)
    {
        // The name is allocated in COM task memory, so it is copied to a managed string and then
        // freed. A null pointer yields "".
        item.GetDisplayName(FileSystemPath, out var text);
        try { return Marshal.PtrToStringUni(text) ?? ""; }
        finally { Marshal.FreeCoTaskMem(text); }
    }

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid clsid, IntPtr outer, uint context, in Guid iid, out IntPtr result);

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHCreateItemFromParsingName(string path, IntPtr bindContext, in Guid iid, out IntPtr item);
}

/// <summary>
/// The two pointers are laid out name first, then pattern. The array of these is passed to
/// SetFileTypes.
/// </summary>
internal readonly record struct FilterSpec(IntPtr Name, IntPtr Pattern);

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16), Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
internal partial interface IFileDialog
{
    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing, so a cancel reaches Show as a nonzero
    /// value. Methods without it throw on failure.
    /// </summary>
    [PreserveSig] int Show(IntPtr owner);
    /// <summary>
    /// The array length is taken from count.
    /// </summary>
    void SetFileTypes(uint count, [MarshalUsing(CountElementName = "count")] FilterSpec[] specs);
    void SetFileTypeIndex(uint index);
    void GetFileTypeIndex(out uint index);
    void Advise(IntPtr events, out uint cookie);
    void Unadvise(uint cookie);
    void SetOptions(uint options);
    void GetOptions(out uint options);
    void SetDefaultFolder(IntPtr item);
    void SetFolder(IntPtr item);
    void GetFolder(out IntPtr item);
    void GetCurrentSelection(out IntPtr item);
    void SetFileName(string name);
    void GetFileName(out IntPtr name);
    void SetTitle(string title);
    void SetOkButtonLabel(string text);
    void SetFileNameLabel(string label);
    void GetResult(out IShellItem item);
    void AddPlace(IntPtr item, int place);
    void SetDefaultExtension(string ext);
    void Close(int result);
    void SetClientGuid(in Guid guid);
    void ClearClientData();
    void SetFilter(IntPtr filter);
}

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16), Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
internal partial interface IFileOpenDialog : IFileDialog
{
    void GetResults(out IShellItemArray items);
}

[GeneratedComInterface, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
internal partial interface IShellItem
{
    void BindToHandler(IntPtr bindContext, in Guid handler, in Guid iid, out IntPtr result);
    void GetParent(out IntPtr parent);
    void GetDisplayName(uint type, out IntPtr name);
}

[GeneratedComInterface, Guid("b63ea76d-1f85-456f-a19c-48159efa858b")]
internal partial interface IShellItemArray
{
    void BindToHandler(IntPtr bindContext, in Guid handler, in Guid iid, out IntPtr result);
    void GetPropertyStore(int flags, in Guid iid, out IntPtr store);
    void GetPropertyDescriptionList(IntPtr keyType, in Guid iid, out IntPtr list);
    void GetAttributes(int flags, uint mask, out uint attributes);
    void GetCount(out uint count);
    void GetItemAt(uint index, out IShellItem item);
}
