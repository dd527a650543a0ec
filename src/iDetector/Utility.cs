using System;
using System.IO;

namespace iDetector
{
    public static class Utility
    {
        /// <summary>
        /// Copies the raw bytes of src into dst, as many as both hold: byte[] to ushort[], ushort[]
        /// to byte[] or ushort[] to ushort[].
        /// </summary>
        public static void Memcopy(Array src, Array dst)
        {
            Buffer.BlockCopy(src, 0, dst, 0, Math.Min(Buffer.ByteLength(src), Buffer.ByteLength(dst)));
        }

        /// <summary>
        /// Free space in MiB.
        /// </summary>
        public static long GetDiskFreeSpace(string diskName)
        {
            return new DriveInfo(diskName).AvailableFreeSpace / 1024 / 1024;
        }

        /// <summary>
        /// The root of the path's drive, such as "D:\" or "/".
        /// </summary>
        public static string GetDiskName(string path)
        {
            return Path.GetPathRoot(Path.GetFullPath(path));
        }

        public static bool IsDirectoryExisted(string path)
        {
            return Directory.Exists(path);
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
