using System;
using System.IO;

namespace DRAVETIA
{
    internal static class Utils
    {
        internal static DateTime Now()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// The pattern with {host} replaced by the host less a trailing '/'.
        /// </summary>
        internal static string FormatURI(string pattern, string host)
        {
            return pattern.Replace("{host}", FormatAddress(host));
        }

        internal static string FormatAddress(string url)
        {
            return url.TrimEnd('/');
        }

        internal static bool DirectoryExists(string dir)
        {
            return Directory.Exists(dir);
        }

        internal static void CreateDirectory(string dir)
        {
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// A read/write stream on the file at path, created when missing, or an in-memory stream
        /// when path is null.
        /// </summary>
        internal static Stream CreateStream(string path)
        {
            if (path == null)
            {
                return new MemoryStream();
            }
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        }
    }
}
