// Stand-in for MvvmCross's File plugin interface (MvvmCross.Plugin.File.IMvxFileStore): the members the project calls.
using System.Collections.Generic;
using System.IO;

namespace MvvmCross.Plugin.File
{
    public interface IMvxFileStore
    {
        string NativePath(string path);

        string PathCombine(string items0, string items1);

        bool Exists(string path);

        bool FolderExists(string folderPath);

        void EnsureFolderExists(string folderPath);

        void DeleteFile(string path);

        void DeleteFolder(string folderPath, bool recursive);

        bool TryReadBinaryFile(string path, out byte[] contents);

        bool TryReadTextFile(string path, out string contents);

        void WriteFile(string path, IEnumerable<byte> contents);

        bool TryCopy(string from, string to, bool overwrite);

        bool TryMove(string from, string to, bool overwrite);

        IEnumerable<string> GetFilesIn(string folderPath);

        IEnumerable<string> GetFoldersIn(string folderPath);

        Stream OpenRead(string path);

        Stream OpenWrite(string path);
    }
}
