/*
 * Zips every file under a folder tree into a new archive, first asking a caller-supplied predicate
 * whether to keep each file. Only files are enumerated, so empty subfolders get no entries.
 * ZipArchiveMode.Create makes ZipFile.Open throw if the destination already exists.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace AutoUpdater
{
    public static class ZipHelper
    {
        // ZipFile.CreateFromDirectory, with only the files whose path (in Windows form) the filter passes.
        public static void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, CompressionLevel compressionLevel, bool includeBaseDirectory, Encoding entryNameEncoding, Func<string, bool> filter)
        {
            DirectoryInfo source = new DirectoryInfo(sourceDirectoryName);
            // With the base directory included, entry names start with the source folder's own
            // name: for source /a/b, the file /a/b/c/d.txt becomes b/c/d.txt, and otherwise
            // c/d.txt.
            string basePath = includeBaseDirectory ? source.Parent.FullName : source.FullName;
            using (ZipArchive archive = ZipFile.Open(destinationArchiveFileName, ZipArchiveMode.Create, entryNameEncoding))
            {
                foreach (FileInfo file in source.GetFiles("*", SearchOption.AllDirectories))
                {
                    // Backslashes let one filter match Windows-style paths on any OS.
                    if (!filter(file.FullName.Replace(Path.DirectorySeparatorChar, '\\'))) continue;
                    string entryName = file.FullName.Substring(basePath.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    archive.CreateEntryFromFile(file.FullName, entryName, compressionLevel);
                }
            }
        }
    }
}
