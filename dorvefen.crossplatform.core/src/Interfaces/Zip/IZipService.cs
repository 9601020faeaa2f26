/*
 * Declares zipping a directory into an archive with a lightZip flag, and unzipping with an
 * overwrite choice.
 */
namespace dorvefen.crossplatform.core.Interfaces.Zip
{
    public interface IZipService : IService
    {
        void Zip(string sourceDirectoryName, string destinationArchiveFileName, bool lightZip);
        void UnZip(string zipPath, string destinationPath, bool overwriteFiles);
    }
}
