using System;
using System.IO;

namespace Selmetra.Thermography.Utils
{
    /// <summary>
    /// Checks paths given for input and output files.
    /// </summary>
    public static class FileUtils
    {
        public enum FileError
        {
            NONE,
            EMPTY_PATH,
            WRONG_EXTENSION,
            FILE_NOT_FOUND,
            DIRECTORY_NOT_FOUND
        }

        public static FileError ValidateFile(string path, bool mustExist)
        {
            return ValidateFile(path, mustExist, null);
        }

        /// <summary>
        /// NONE when the path is usable: not empty, with the extension (when one is given, ignoring
        /// case), and an existing file when mustExist, else an existing folder to write it in.
        /// </summary>
        public static FileError ValidateFile(string path, bool mustExist, string extension)
        {
            if (string.IsNullOrEmpty(path))
                return FileError.EMPTY_PATH;

            if (!string.IsNullOrEmpty(extension) && !string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase))
                return FileError.WRONG_EXTENSION;

            if (mustExist)
                return File.Exists(path) ? FileError.NONE : FileError.FILE_NOT_FOUND;

            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            return Directory.Exists(directory) ? FileError.NONE : FileError.DIRECTORY_NOT_FOUND;
        }
    }
}
