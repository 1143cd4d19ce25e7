/*
 * String extension helpers over Directory and Path, used by both tasks to walk station folders.
 * They cover recursive subdirectory listing, last-segment naming, and file listing with an
 * optional search pattern.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.InstationAdapter.Extensions
{
    internal static class FileExtensions
    {
        public static List<string> GetDirectories(this string path)
        {
            return Directory.GetDirectories(path,"*",SearchOption.AllDirectories).ToList();
        }

        /// <summary>
        /// Path.GetFileName returns the last path segment, so "root\A12" gives "A12".
        /// </summary>
        public static string GetDirectoryName(this string path)
        {
            return Path.GetFileName(path);
        }

        public static List<string> GetFiles(this string path,string options = null)
        {
            return !string.IsNullOrEmpty(options) ? Directory.GetFiles(path,options).ToList() : Directory.GetFiles(path).ToList();
        }
    }
}
