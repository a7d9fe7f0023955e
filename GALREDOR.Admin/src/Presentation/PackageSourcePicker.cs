/*
 * Shows the shell's file-open dialog through COM so one dialog can return either files or a
 * folder, validated by Accepts. Show sets options, title, filter and labels, adds a push button,
 * advises an Events sink before the modal call, then unadvises and releases the dialog in finally.
 * The sink acts inside the modal loop: OnFileOk keeps the dialog open until every chosen item
 * passes Accepts, and the push button takes the selected or current folder and closes the dialog.
 * Show returns what the sink stored, falling back to the dialog's results.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GALREDOR.Presentation;

// Vista-style shell picker with an extra button that accepts a folder. The
// legacy FolderBrowserDialog cannot pick files and folders in one dialog.
public static class PackageSourcePicker {
    /// <summary>
    /// Marshaled as two wide-string pointers, one entry per SetFileTypes filter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Filter {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string Spec;
    }

    /// <summary>
    /// Calls on these interfaces go by slot position, so each declaration must keep its members in
    /// their interface order; reordering or dropping one calls the wrong method.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem {
        void BindToHandler(nint context, ref Guid handler, ref Guid iid, out nint result);
        void GetParent(out IShellItem item);
        void GetDisplayName(uint mode, out nint name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem item, uint hint, out int order);
    }

    /// <summary>
    /// Without PreserveSig a failing HRESULT surfaces as an exception; Show keeps PreserveSig so a
    /// cancel comes back as a return code instead.
    /// </summary>
    [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog {
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Filter[] filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IEvents events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName(out nint name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, uint alignment);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
        void GetResults(out IShellItemArray items);
        void GetSelectedItems(out IShellItemArray items);
    }

    [ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray {
        void BindToHandler(nint context, ref Guid handler, ref Guid iid, out nint result);
        void GetPropertyStore(uint flags, ref Guid iid, out nint result);
        void GetPropertyDescriptionList(nint key, ref Guid iid, out nint result);
        void GetAttributes(uint flags, uint mask, out uint attributes);
        void GetCount(out uint count);
        void GetItemAt(uint index, out IShellItem item);
        void EnumItems(out nint items);
    }

    /// <summary>
    /// From OnFileOk, 0 lets the dialog close and a nonzero value such as 1 keeps it open.
    /// </summary>
    [ComImport, Guid("973510DB-7D7F-452B-8975-74A85828D354"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEvents {
        [PreserveSig] int OnFileOk(IFileOpenDialog dialog);
        [PreserveSig] int OnFolderChanging(IFileOpenDialog dialog, IShellItem folder);
        [PreserveSig] int OnFolderChange(IFileOpenDialog dialog);
        [PreserveSig] int OnSelectionChange(IFileOpenDialog dialog);
        [PreserveSig] int OnShareViolation(IFileOpenDialog dialog, IShellItem item, out uint response);
        [PreserveSig] int OnTypeChange(IFileOpenDialog dialog);
        [PreserveSig] int OnOverwrite(IFileOpenDialog dialog, IShellItem item, out uint response);
    }

    [ComImport, Guid("36116642-D713-4B97-9B83-7484A9D00433"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IControlEvents {
        [PreserveSig] int OnItemSelected(ICustomize dialog, uint control, uint item);
        [PreserveSig] int OnButtonClicked(ICustomize dialog, uint control);
        [PreserveSig] int OnCheckButtonToggled(ICustomize dialog, uint control, [MarshalAs(UnmanagedType.Bool)] bool selected);
        [PreserveSig] int OnControlActivating(ICustomize dialog, uint control);
    }

    /// <summary>
    /// Only the leading members are declared, enough to reach AddPushButton.
    /// </summary>
    [ComImport, Guid("E6FDD21A-163F-4975-9C8C-A69F1BA37034"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICustomize {
        void EnableOpenDropDown(uint control);
        void AddMenu(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label);
        void AddPushButton(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label);
    }

    /// <summary>
    /// One object serves both sink interfaces, so advising it for dialog events also lets the
    /// dialog deliver the push-button click to OnButtonClicked. It holds the dialog to query the
    /// selection.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class Events(IFileOpenDialog dialog, string kind) : IEvents, IControlEvents {
        /// <summary>
        /// Set only when the sink accepts a choice; stays null otherwise.
        /// </summary>
        public string[]? Selected;

        /// <summary>
        /// An empty result, a rejected path or a COM failure returns 1, leaving the dialog open
        /// with Selected unchanged.
        /// </summary>
        public int OnFileOk(IFileOpenDialog value) {
            try {
                string[] selected = ReadResults(value);
                if (selected.Length == 0 || selected.Any(path => !Accepts(path, kind))) return 1;
                Selected = selected;
                return 0;
            } catch (COMException) { return 1; }
        }
        public int OnFolderChanging(IFileOpenDialog value, IShellItem item) => 0;
        public int OnFolderChange(IFileOpenDialog value) => 0;
        public int OnSelectionChange(IFileOpenDialog value) => 0;
        public int OnShareViolation(IFileOpenDialog value, IShellItem item, out uint response) {
            response = 0;
            return 0;
        }
        public int OnTypeChange(IFileOpenDialog value) => 0;
        public int OnOverwrite(IFileOpenDialog value, IShellItem item, out uint response) {
            response = 0;
            return 0;
        }
        public int OnItemSelected(ICustomize value, uint control, uint item) => 0;
        /// <summary>
        /// Prefers the highlighted item when it is an existing folder; if nothing is highlighted
        /// GetCurrentSelection throws and is ignored, and a file or missing path also falls back to
        /// the folder being browsed. Close(0) ends the modal call with 0, so Show returns the
        /// stored folder.
        /// </summary>
        public int OnButtonClicked(ICustomize value, uint control) {
            if (control != FolderButton) return 0;
            try {
                string? path = null;
                try {
                    dialog.GetCurrentSelection(out IShellItem item);
                    path = ReadPath(item);
                } catch (COMException) { }
                if (path is null || !Directory.Exists(path)) {
                    dialog.GetFolder(out IShellItem item);
                    path = ReadPath(item);
                }
                if (!Directory.Exists(path) || !Accepts(path, kind)) return 0;
                Selected = [path];
                dialog.Close(0);
            } catch (COMException) { }
            return 0;
        }
        public int OnCheckButtonToggled(ICustomize value, uint control, bool selected) => 0;
        public int OnControlActivating(ICustomize value, uint control) => 0;
    }

    /// <summary>
    /// Control id tying AddPushButton to the check in OnButtonClicked.
    /// </summary>
    private const uint FolderButton = 1001;

    // Accepts rooted paths to existing folders, ZIP files and, for missions, .miz files.
    public static bool Accepts(string path, string kind) =>
        Path.IsPathRooted(path) &&
        (Directory.Exists(path) ||
         (File.Exists(path) &&
          (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
           (kind == "Mission" && Path.GetExtension(path).Equals(".miz", StringComparison.OrdinalIgnoreCase)))));

    // Null means canceled; otherwise the accepted selected paths.
    public static string[]? Show(Window owner, string kind) {
        // Creates the dialog COM object from its class id.
        Type? type = Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"));
        object instance = Activator.CreateInstance(type!)!;
        IFileOpenDialog dialog = (IFileOpenDialog)instance;
        // Stays 0 until Advise succeeds, so finally only unadvises a sink that was attached.
        uint cookie = 0;
        try {
            // FOS_NOCHANGEDIR | FOS_FORCEFILESYSTEM | FOS_ALLOWMULTISELECT | FOS_PATHMUSTEXIST | FOS_FILEMUSTEXIST | FOS_DONTADDTORECENT
            dialog.SetOptions(0x8 | 0x40 | 0x200 | 0x800 | 0x1000 | 0x2000000);
            dialog.SetTitle(kind == "Mission" ? "Ordner, Mission oder ZIP auswählen" : "Ordner oder ZIP auswählen");
            dialog.SetFileTypes(1, [new Filter { Name = "Alle Dateien", Spec = "*.*" }]);
            dialog.SetOkButtonLabel("Übernehmen");
            ((ICustomize)instance).AddPushButton(FolderButton, "Ordner übernehmen");
            var events = new Events(dialog, kind);
            dialog.Advise(events, out cookie);
            // EnsureHandle supplies an owner handle even if the window has none yet.
            int hr = dialog.Show(new WindowInteropHelper(owner).EnsureHandle());
            // This HRESULT is treated as the cancel result and maps to null; any other failure is
            // thrown.
            if (hr == unchecked((int)0x800704C7)) return null;
            Marshal.ThrowExceptionForHR(hr);
            // If the sink stored nothing, the dialog's results are read again and paths Accepts
            // rejects are dropped, so the array can be empty.
            return events.Selected ?? ReadResults(dialog).Where(p => Accepts(p, kind)).ToArray();
        } finally {
            if (cookie != 0) dialog.Unadvise(cookie);
            // Releases the wrapper's references to the dialog, which also backs the ICustomize
            // cast.
            Marshal.FinalReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// Takes ownership of item: the native string is copied, then freed with FreeCoTaskMem, and
    /// item is released in every case, so callers must not use it afterwards.
    /// </summary>
    private static string ReadPath(IShellItem item) {
        try {
            item.GetDisplayName(0x80058000u, out nint pointer);
            try { return Marshal.PtrToStringUni(pointer)!; } finally { Marshal.FreeCoTaskMem(pointer); }
        } finally { Marshal.ReleaseComObject(item); }
    }

    private static string[] ReadResults(IFileOpenDialog dialog) {
        dialog.GetResults(out IShellItemArray array);
        try {
            array.GetCount(out uint count);
            // Zero or more than 200 items yield an empty array, which OnFileOk treats as rejection
            // and Show as nothing accepted.
            if (count == 0 || count > 200) return [];
            var paths = new string[count];
            for (uint i = 0; i < count; i++) {
                array.GetItemAt(i, out IShellItem item);
                paths[i] = ReadPath(item);
            }
            return paths;
        } finally { Marshal.ReleaseComObject(array); }
    }
}
