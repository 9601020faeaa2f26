using System;
using System.IO;
using Android.App;
using dorvefen.crossplatform.core.Interfaces.AssetInformationReader;
using dorvefen.crossplatform.core.extensions.Tracking;
using MvvmCross.Plugin.File;

namespace dorvefen.android.client.Services.AssetInformationReader
{
    public class RegexDatabaseInitializer : IRegexDatabaseInitializer
    {
        private readonly IMvxFileStore mvxFileStore;

        public RegexDatabaseInitializer(IMvxFileStore mvxFileStore)
        {
            this.mvxFileStore = mvxFileStore;
        }

        /// <summary>
        /// The bundled asset is copied to the app's file store only when no copy exists yet, so an
        /// existing database is never overwritten.
        /// </summary>
        public void InitializeDatabase(string databaseFolder, string databaseFileName)
        {
            var nativePath = mvxFileStore.NativePath(databaseFolder);
            var filePath = Path.Combine(nativePath, databaseFileName);

            // The folder must exist before the FileStream can create the file inside it.
            mvxFileStore.EnsureFolderExists(nativePath);

            try
            {
                if (!mvxFileStore.Exists(filePath))
                {
                    // The asset is looked up under the same file name used for the destination. It
                    // is copied beside it and moved into place once complete, so a copy that fails
                    // partway leaves no file for the existence check to keep.
                    using (var inputStream = Application.Context.Assets.Open(databaseFileName))
                    {
                        using (var outputStream = new FileStream(filePath + ".tmp", FileMode.Create))
                        {
                            inputStream.CopyTo(outputStream);
                        }
                    }
                    File.Move(filePath + ".tmp", filePath);
                }
            }
            catch (Exception e)
            {
                // Copy failures are only tracked; the caller is not told that the database may be
                // missing.
                Error.Track(Error.Create(e));
            }
        }
    }
}
