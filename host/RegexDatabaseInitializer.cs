using System;
using System.IO;
using dorvefen.crossplatform.core.Interfaces.AssetInformationReader;
using dorvefen.crossplatform.core.extensions.Tracking;
using MvvmCross.Plugin.File;

namespace dorvefen.host
{
    /// <summary>
    /// The host's side of the Android client's RegexDatabaseInitializer: the bundled asset comes from
    /// the client's assets folder, copied next to the program (or the folder named by
    /// DORVEFEN_ASSETS_DIR).
    /// </summary>
    public class RegexDatabaseInitializer : IRegexDatabaseInitializer
    {
        private readonly IMvxFileStore mvxFileStore;

        public RegexDatabaseInitializer(IMvxFileStore mvxFileStore)
        {
            this.mvxFileStore = mvxFileStore;
        }

        public void InitializeDatabase(string databaseFolder, string databaseFileName)
        {
            var nativePath = mvxFileStore.NativePath(databaseFolder);
            var filePath = Path.Combine(nativePath, databaseFileName);
            mvxFileStore.EnsureFolderExists(nativePath);

            try
            {
                if (!mvxFileStore.Exists(filePath))
                {
                    var assets = Environment.GetEnvironmentVariable("DORVEFEN_ASSETS_DIR") ?? Path.Combine(AppContext.BaseDirectory, "Assets");
                    // Copied beside the destination and moved into place once complete, so a copy
                    // that fails partway leaves no file for the existence check to keep.
                    File.Copy(Path.Combine(assets, databaseFileName), filePath + ".tmp", true);
                    File.Move(filePath + ".tmp", filePath);
                }
            }
            catch (Exception e)
            {
                Error.Track(Error.Create(e));
            }
        }
    }
}
