using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SolsaRo.KillSwitch;

/// <summary>
/// File operations for the service's state directory. A file is opened without following a reparse
/// point at its final component, and a handle that turns out to be a directory, a reparse point or a
/// file with more than one hard link is refused before it is used.
/// </summary>
internal static class SafeFile
{
    private static SafeFileHandle Open(string path, uint access, uint disposition)
    {
        // The reparse flag opens a link itself, not its target, so the checks below see it. Share
        // read only keeps other writers and deleters out while the handle is open.
        var h = Native.CreateFileW(path, access,
            Native.FILE_SHARE_READ,
            IntPtr.Zero, disposition,
            Native.FILE_FLAG_OPEN_REPARSE_POINT | Native.FILE_ATTRIBUTE_NORMAL,
            IntPtr.Zero);
        if (h.IsInvalid)
        {
            // Read before Dispose so no later call can replace the error code.
            int e = Marshal.GetLastWin32Error();
            h.Dispose();
            throw new Win32Exception(e);
        }
        // BY_HANDLE_FILE_INFORMATION is 52 bytes: attributes at offset 0, link count at 0x28.
        var raw = new byte[0x34];
        if (!Native.GetFileInformationByHandle(h, raw))
        {
            int e = Marshal.GetLastWin32Error();
            h.Dispose();
            throw new Win32Exception(e);
        }
        uint attrs = BitConverter.ToUInt32(raw, 0);
        uint links = BitConverter.ToUInt32(raw, 0x28);
        // A second hard link would make the same data reachable from another path.
        if ((attrs & (Native.FILE_ATTRIBUTE_DIRECTORY | Native.FILE_ATTRIBUTE_REPARSE_POINT)) != 0 || links != 1)
        {
            h.Dispose();
            throw new IOException("Refusing an unsafe file (link or reparse point): " + Path.GetFileName(path));
        }
        return h;
    }

    /// <summary>True if there is a file or directory at the path.</summary>
    public static bool Exists(string path)
    {
        // Both return false on any error, so an unreadable path counts as absent.
        return File.Exists(path) || Directory.Exists(path);
    }

    /// <summary>Removes a file, or a directory reparse point without touching its target.
    /// A real directory is refused.</summary>
    public static void DeleteEntry(string path)
    {
        if (!Exists(path)) return;
        var attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.Directory) != 0)
        {
            if ((attrs & FileAttributes.ReparsePoint) == 0)
            {
                throw new IOException("Unexpected folder: " + Path.GetFileName(path));
            }
            // Non-recursive, so nothing behind the link is walked.
            Directory.Delete(path);
            return;
        }
        File.Delete(path);
    }

    /// <summary>The size of the file, or 0 if there is none.</summary>
    public static long LengthOrZero(string path)
    {
        var fi = new FileInfo(path);
        return fi.Exists ? fi.Length : 0;
    }

    /// <summary>
    /// Returns null when absent. At most maxBytes are read in one call and the rest is dropped
    /// without error. Non-ASCII bytes do not survive decoding.
    /// </summary>
    public static string ReadAllText(string path, int maxBytes)
    {
        if (!Exists(path)) return null;
        using (var h = Open(path, Native.GENERIC_READ, Native.OPEN_EXISTING))
        using (var fs = new FileStream(h, FileAccess.Read))
        {
            var buf = new byte[maxBytes];
            int n = fs.Read(buf, 0, buf.Length);
            return System.Text.Encoding.ASCII.GetString(buf, 0, n);
        }
    }

    public static void WriteNew(string path, byte[] data)
    {
        DeleteEntry(path);                          // never inherit a link or reparse point
        // CREATE_NEW fails if anything reappeared after the delete instead of opening it.
        // FILE_READ_ATTRIBUTES lets the write-only handle pass the check in Open.
        using (var h = Open(path, Native.GENERIC_WRITE | Native.FILE_READ_ATTRIBUTES, Native.CREATE_NEW))
        using (var fs = new FileStream(h, FileAccess.Write))
        {
            fs.Write(data, 0, data.Length);
            // Data reaches the disk before ReplaceWith renames it into place.
            fs.Flush(true);
        }
    }

    public static void Append(string path, byte[] data)
    {
        // If the file appears or vanishes after this check, the open fails instead of touching
        // something else.
        uint disp = Exists(path) ? Native.OPEN_EXISTING : Native.CREATE_NEW;
        using (var h = Open(path, Native.GENERIC_WRITE | Native.FILE_READ_ATTRIBUTES, disp))
        using (var fs = new FileStream(h, FileAccess.Write))
        {
            // The handle starts at offset 0.
            fs.Seek(0, SeekOrigin.End);
            fs.Write(data, 0, data.Length);
        }
    }

    public static void ReplaceWith(string source, string target)
    {
        if (!Native.MoveFileExW(source, target, Native.MOVEFILE_REPLACE_EXISTING | Native.MOVEFILE_WRITE_THROUGH))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
