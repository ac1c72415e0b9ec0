using System;
using System.IO;

namespace BelraVex.ObmeRix
{
    public static class PathUtils
    {
        /// <summary>
        /// A relative path is joined to currentDirectory, then made full. False for an empty or
        /// invalid path.
        /// </summary>
        public static bool ExpandRelativePath(ref string path, string currentDirectory)
        {
            if (string.IsNullOrWhiteSpace(path) || !IsPathValid(path))
                return false;
            try
            {
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(currentDirectory, path);
                path = Path.GetFullPath(path);
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// Files must not be written into the system folder: for it, or a folder under it, the
        /// temp folder is returned, else the directory as given.
        /// </summary>
        public static string RedirectToTempIfSystemPath(string directory)
        {
            var systemDirectory = Environment.SystemDirectory;
            // Mono has no system folder and reports it as empty.
            if (string.IsNullOrEmpty(systemDirectory) || string.IsNullOrEmpty(directory))
                return directory;
            string relativePath;
            return ConstructRelativePath(systemDirectory, directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, out relativePath)
                ? Path.GetTempPath()
                : directory;
        }

        /// <summary>
        /// True when absolutePath lies under root, with the part after root and no leading
        /// separator. Example: "C:\proj\" and "C:\proj\src\a.cpp" give "src\a.cpp".
        /// </summary>
        public static bool ConstructRelativePath(string root, string absolutePath, out string relativePath)
        {
            relativePath = string.Empty;
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(absolutePath))
                return false;
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            if (!absolutePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return false;
            relativePath = absolutePath.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return true;
        }

        public static bool IsPathValid(string path)
        {
            return path != null && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }

        public static bool IsFileNameValid(string fileName)
        {
            return fileName != null && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
}
