using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace DrataFen.Source.Machines;

/// <summary>The images in a Windows image file (.wim or .esd), read and applied with <c>wimgapi.dll</c>.</summary>
internal static class WindowsImage
{
    /// <summary>One image: its index in the file, its name, and the edition it installs, if it's one.</summary>
    internal sealed record Image(int Index, string Name, string? EditionId);

    private const uint GenericRead = 0x80000000;
    private const uint OpenExisting = 3;

    /// <summary>The file's images, in the order of their index.</summary>
    public static IEnumerable<Image> Images(string path)
    {
        nint file = WIMCreateFile(path, GenericRead, OpenExisting, 0, 0, out _);
        if (file == nint.Zero) throw new IOException($"{path} can't be read: {new Win32Exception().Message}");
        string xml;
        try
        {
            if (!WIMGetImageInformation(file, out nint information, out uint bytes))
                throw new IOException($"{path} says nothing of its images: {new Win32Exception().Message}");
            try { xml = Marshal.PtrToStringUni(information, (int)bytes / 2); }
            finally { LocalFree(information); }
        }
        finally { WIMCloseHandle(file); }
        // The description is UTF-16 XML that begins with its byte order mark.
        return XDocument.Parse(xml.TrimStart('\uFEFF')).Root!.Elements("IMAGE")
            .Select(image => new Image(
                int.Parse((string?)image.Attribute("INDEX") ?? "0"),
                (string?)image.Element("NAME") ?? "",
                (string?)image.Element("WINDOWS")?.Element("EDITIONID")))
            .OrderBy(image => image.Index)
            .ToList();
    }

    /// <summary>Writes the image at <paramref name="index"/> of the file into <paramref name="root"/>, a volume's root.</summary>
    public static void Apply(string path, int index, string root)
    {
        nint file = WIMCreateFile(path, GenericRead, OpenExisting, 0, 0, out _);
        if (file == nint.Zero) throw new IOException($"{path} can't be read: {new Win32Exception().Message}");
        try
        {
            // wimgapi needs somewhere of its own to unpack into while it applies.
            if (!WIMSetTemporaryPath(file, Path.GetTempPath()))
                throw new IOException($"{path} can't be applied: {new Win32Exception().Message}");
            nint image = WIMLoadImage(file, (uint)index);
            if (image == nint.Zero) throw new IOException($"{path} has no image {index}: {new Win32Exception().Message}");
            try
            {
                if (!WIMApplyImage(image, root, 0))
                    throw new IOException($"Image {index} of {path} couldn't be applied: {new Win32Exception().Message}");
            }
            finally { WIMCloseHandle(image); }
        }
        finally { WIMCloseHandle(file); }
    }

    [DllImport("wimgapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WIMSetTemporaryPath(nint file, string path);

    [DllImport("wimgapi.dll", SetLastError = true)]
    private static extern nint WIMLoadImage(nint file, uint index);

    [DllImport("wimgapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WIMApplyImage(nint image, string path, uint flags);

    [DllImport("wimgapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint WIMCreateFile(string path, uint access, uint disposition, uint flags, uint compression,
        out uint creationResult);

    [DllImport("wimgapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WIMGetImageInformation(nint file, out nint information, out uint bytes);

    [DllImport("wimgapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WIMCloseHandle(nint handle);

    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);
}
