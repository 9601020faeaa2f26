// Stand-in for MvvmCross's File plugin implementation: a file store over one folder on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MvvmCross.Plugin.File
{
    /// <summary>
    /// Relative paths are taken under the root folder; absolute paths (results of NativePath) are used as they are.
    /// </summary>
    public class MvxFileStore : IMvxFileStore
    {
        private readonly string root;

        /// <summary>
        /// The given folder takes the place of the platform's app storage folder, which MvvmCross
        /// stores use as their base, and it is created at once.
        /// </summary>
        public MvxFileStore(string rootFolder)
        {
            root = Path.GetFullPath(rootFolder).TrimEnd(Path.DirectorySeparatorChar);
            Directory.CreateDirectory(root);
        }

        public string NativePath(string path)
        {
            return string.IsNullOrEmpty(path) ? root : Path.Combine(root, path);
        }

        public string PathCombine(string items0, string items1)
        {
            return Path.Combine(items0, items1);
        }

        public bool Exists(string path)
        {
            return System.IO.File.Exists(NativePath(path));
        }

        public bool FolderExists(string folderPath)
        {
            return Directory.Exists(NativePath(folderPath));
        }

        public void EnsureFolderExists(string folderPath)
        {
            Directory.CreateDirectory(NativePath(folderPath));
        }

        public void DeleteFile(string path)
        {
            var fullPath = NativePath(path);
            if (System.IO.File.Exists(fullPath))
            {
                System.IO.File.Delete(fullPath);
            }
        }

        public void DeleteFolder(string folderPath, bool recursive)
        {
            var fullPath = NativePath(folderPath);
            if (Directory.Exists(fullPath))
            {
                Directory.Delete(fullPath, recursive);
            }
        }

        public bool TryReadBinaryFile(string path, out byte[] contents)
        {
            contents = null;
            var fullPath = NativePath(path);
            if (!System.IO.File.Exists(fullPath))
            {
                return false;
            }

            contents = System.IO.File.ReadAllBytes(fullPath);
            return true;
        }

        public bool TryReadTextFile(string path, out string contents)
        {
            contents = null;
            var fullPath = NativePath(path);
            if (!System.IO.File.Exists(fullPath))
            {
                return false;
            }

            contents = System.IO.File.ReadAllText(fullPath);
            return true;
        }

        public void WriteFile(string path, IEnumerable<byte> contents)
        {
            var fullPath = EnsureParent(path);
            System.IO.File.WriteAllBytes(fullPath, contents as byte[] ?? contents.ToArray());
        }

        public bool TryCopy(string from, string to, bool overwrite)
        {
            try
            {
                System.IO.File.Copy(NativePath(from), EnsureParent(to), overwrite);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TryMove(string from, string to, bool overwrite)
        {
            try
            {
                System.IO.File.Move(NativePath(from), EnsureParent(to), overwrite);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public IEnumerable<string> GetFilesIn(string folderPath)
        {
            return Directory.GetFiles(NativePath(folderPath));
        }

        public IEnumerable<string> GetFoldersIn(string folderPath)
        {
            return Directory.GetDirectories(NativePath(folderPath));
        }

        public Stream OpenRead(string path)
        {
            return System.IO.File.OpenRead(NativePath(path));
        }

        public Stream OpenWrite(string path)
        {
            return new FileStream(EnsureParent(path), FileMode.Create, FileAccess.Write);
        }

        private string EnsureParent(string path)
        {
            var fullPath = NativePath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            return fullPath;
        }
    }
}
