using System;
using System.IO;

namespace PrintServer
{
    /// <summary>
    /// Creates the directory tree before copying, so each File.Copy finds its parent. Existing
    /// target files are overwritten. targetPath itself must already exist for the top-level files.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Copies the files recursively.
        /// </summary>
        public static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*",
                SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(targetPath, Path.GetRelativePath(sourcePath, dirPath)));

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*",
                SearchOption.AllDirectories))
                File.Copy(newPath, Path.Combine(targetPath, Path.GetRelativePath(sourcePath, newPath)), true);
        }
    }
}
