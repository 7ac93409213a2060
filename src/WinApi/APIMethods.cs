/*
 * Wraps System.IO path and file calls for the custom actions and adds two pieces of pure string
 * work. ConvertToUNCPath adds the extended-length prefix to drive and UNC paths.
 * GetFileNameInNewFolder moves a file's path from below a source folder to the same relative place
 * below a destination folder. CreateDirectory and CopyFile turn any exception into false, so
 * callers test a result instead of catching.
 */
using System;
using System.IO;

namespace WinApi
{
    // File system calls of the custom actions, built on System.IO: .NET Framework 4.8 takes
    // "\\?\" long paths there, and Mono has no kernel32.
    public static class APIMethods
    {
        public static string RestorePath(string path)
        {
            // A blank entry stays blank, so that CopyData reports it as empty.
            if (string.IsNullOrWhiteSpace(path)) { return path; }
            return Path.GetFullPath(path);
        }

        public static string GetParentPath(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public static string[] GetFilesRecurse(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        }

        public static string ConvertToUNCPath(string path)
        {
            // An already prefixed path is returned as it is, so it is never prefixed twice.
            if (path.StartsWith(@"\\?\")) { return path; }
            // The two leading backslashes are dropped: "\\server\share\dir" becomes
            // "\\?\UNC\server\share\dir".
            if (path.StartsWith(@"\\")) { return @"\\?\UNC\" + path.Substring(2); }
            // A drive letter, a colon and a backslash are all required, so "C:dir" and "/tmp/dir"
            // come back unchanged.
            if (path.Length > 2 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\') { return @"\\?\" + path; }
            return path;
        }

        public static string GetFileNameInNewFolder(string path, string source, string destination)
        {
            // Trailing separators are trimmed and then one separator is required after the root,
            // so "/a/bc/f.txt" does not count as inside "/a/b". The comparison is ordinal and
            // therefore case-sensitive.
            string root = source.TrimEnd('\\', '/');
            if (!path.StartsWith(root + "\\", StringComparison.Ordinal) && !path.StartsWith(root + "/", StringComparison.Ordinal)) { throw new ArgumentException($"Файл '{path}' лежит вне каталога '{source}'"); }
            // For example, path "/s/a/f.txt" with source "/s/" and destination "/d" gives root
            // "/s", relative part "a/f.txt" and the result "/d/a/f.txt".
            return Path.Combine(destination, path.Substring(root.Length + 1));
        }

        public static bool CreateDirectory(string path)
        {
            // Returns true when the folder already exists, as well as when it is created.
            try { Directory.CreateDirectory(path); return true; }
            catch (Exception) { return false; }
        }

        public static bool CopyFile(string from, string to)
        {
            // Overwrite is on, so an existing target file is replaced.
            try { File.Copy(from, to, true); return true; }
            catch (Exception) { return false; }
        }
    }
}
