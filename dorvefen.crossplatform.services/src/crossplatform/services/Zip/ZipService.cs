/*
 * Creates and extracts zip archives with System.IO.Compression. Zip deletes any existing archive
 * and walks every file under the source directory, including subfolders. It skips override files
 * and, in light mode, images, and names each entry by its path relative to the source. UnZip
 * extracts an archive into a directory, with or without overwriting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using dorvefen.crossplatform.core.Interfaces.Zip;

namespace dorvefen.crossplatform.services.Zip
{
    public class ZipService : IZipService
    {
        /// <summary>
        /// Any path containing this text, in the file name or in a folder name, is skipped in both
        /// modes.
        /// </summary>
        private const string patternAlwaysExcluded = ".__override__";
        /// <summary>
        /// Matching uses case-sensitive Contains, so a name such as ".Jpg" is kept, while ".png"
        /// anywhere in a path, including in a folder name, excludes the file.
        /// </summary>
        private static readonly List<string> patternsLightExcluded = new List<string> {".jpg", ".JPG", ".png", ".PNG"};

        public void Zip(string sourceDirectoryName, string destinationArchiveFileName, bool lightZip)
        {
            //clean existing zip
            File.Delete(destinationArchiveFileName);

            var allfiles = Directory.EnumerateFiles(sourceDirectoryName, "*.*", SearchOption.AllDirectories);
            using (var archive = ZipFile.Open(destinationArchiveFileName, ZipArchiveMode.Create))
            {
                // Skipping the destination path keeps the archive from adding itself when it lies
                // inside the source directory.
                foreach (var file in allfiles.Where(file => !IsFileToExclude(file, lightZip) && file != destinationArchiveFileName))
                {
                    var entryName = Path.GetFullPath(file);
                    if (entryName == destinationArchiveFileName) continue;
                    // Example: for source "/data/app", the file "/data/app/img/a.png" becomes the
                    // entry "img/a.png"; the +1 drops the separator, so the source must be a full
                    // path with no trailing separator.
                    entryName = entryName.Substring(sourceDirectoryName.Length + 1);
                    archive.CreateEntryFromFile(file, entryName);
                }
            }
        }

        public void UnZip(string zipPath, string destinationPath, bool overwriteFiles)
        {
            // The separator is added only when the path does not already end with one.
            if (!destinationPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                destinationPath += Path.DirectorySeparatorChar;

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                archive.ExtractToDirectory(destinationPath, overwriteFiles);
            }
        }

        private static bool IsFileToExclude(string file, bool lightZip)
        {
            return file.Contains(patternAlwaysExcluded) ||
                   (lightZip && patternsLightExcluded.Any(e => file.Contains(e)));
        }
    }
}
