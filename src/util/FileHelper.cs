/*
 * Small file helpers: folders sent as .folder.zip archives and their names, files locked by
 * another process, 32 or 16 pixel icons, unzipping, and plain holders for UDP packet data.
 * FileHelper is used through its static Instance.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using ICSharpCode.SharpZipLib.Zip;

namespace dravaza.sdk.win.util
{
    /// <summary>
    /// 文件帮助：文件夹以“名称.folder.zip”压缩后传输
    /// </summary>
    public class FileHelper
    {
        public const string FOLDER_ZIP = ".folder.zip";
        public static readonly FileHelper Instance = new FileHelper();

        public bool IsFolder(string path)
        {
            // A path counts as a folder if it is an existing directory or is named like a zipped
            // folder, whether or not that file exists.
            return Directory.Exists(path) || path.EndsWith(FOLDER_ZIP, StringComparison.OrdinalIgnoreCase);
        }

        public string GetZipFolderName(string path)
        {
            // Takes the text after the last backslash or slash, so out\\docs.folder.zip gives
            // docs; a name without the suffix comes back whole.
            string name = path.Substring(Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/')) + 1);
            return name.EndsWith(FOLDER_ZIP, StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - FOLDER_ZIP.Length) : name;
        }

        /// <summary>
        /// 文件是否被其他程序占用
        /// </summary>
        public bool IsOpen(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                // An exclusive read-write open succeeds only when no other process holds the file.
                // An IOException counts as in use, and a missing file counts as not open.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// 文件图标（System.Drawing）
    /// </summary>
    public static class IconReader
    {
        public enum IconSize { Large, Small }
        public enum FolderType { Open, Closed }

        public static Icon GetFileIcon(string path, IconSize size, bool linkOverlay)
        {
            // A missing file gets the WinLogo system icon instead of an exception.
            if (!File.Exists(path)) return Sized(SystemIcons.WinLogo, size);
            using (Icon icon = Icon.ExtractAssociatedIcon(path)) return Sized(icon, size);
        }

        public static Icon GetFolderIcon(IconSize size, FolderType folderType)
        {
            return Sized(SystemIcons.WinLogo, size);
        }

        private static Icon Sized(Icon icon, IconSize size)
        {
            // Large is 32 by 32 pixels and Small is 16 by 16; each call returns a new Icon.
            int n = size == IconSize.Large ? 32 : 16;
            return new Icon(icon, n, n);
        }
    }

    public class ZipTool
    {
        public void UnZip(string zipFile, string destDir)
        {
            Directory.CreateDirectory(destDir);
            // A null filter extracts every entry.
            new FastZip().ExtractZip(zipFile, destDir, null);
        }
    }

    /// <summary>
    /// UDP数据包：Command(2字符)+数据
    /// </summary>
    public class PackageData
    {
        public string Command;
        public IPEndPoint IPRemote;
        public byte[] Data;
        public int PackageLen;
    }

    public class UDPData
    {
        public PackageData PkgData;
        public System.Net.Sockets.UdpClient UDPListen;
    }
}
