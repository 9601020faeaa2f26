/*
 * Builds a six-file folder tree in which each file's content is its relative name, zips it with
 * ZipService and compares the archive's entry names. It then unzips into a folder that already
 * holds one of the files.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using dorvefen.crossplatform.services.Zip;
using Xunit;

namespace dorvefen.Tests.Services
{
    public class ZipServiceTests : System.IDisposable
    {
        private readonly TempStore temp = new TempStore();
        private readonly string source;

        public ZipServiceTests()
        {
            source = temp.Store.NativePath("site");
            // The mixed-case image extensions check that images are recognised whatever their
            // case; the __override__ file is never archived.
            foreach (var name in new[] { "a.txt", "b.jpg", "c.PNG", "d.__override__", "sub/e.txt", "sub/f.JPG" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, name)));
                File.WriteAllText(Path.Combine(source, name), name);
            }
        }

        public void Dispose()
        {
            temp.Dispose();
        }

        private static string[] Entries(string zip)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Separators are normalised and names sorted, so the comparison holds whatever
                // entry order or slash style the archive uses.
                return archive.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n).ToArray();
            }
        }

        [Fact]
        public void OverridesAreAlwaysLeftOutAndALightZipLeavesOutImages()
        {
            var zip = temp.Store.NativePath("out.zip");
            // false keeps the images and true leaves them out; the second call writes over the
            // same out.zip.
            new ZipService().Zip(source, zip, false);
            Assert.Equal(new[] { "a.txt", "b.jpg", "c.PNG", "sub/e.txt", "sub/f.JPG" }, Entries(zip));

            new ZipService().Zip(source, zip, true);
            Assert.Equal(new[] { "a.txt", "sub/e.txt" }, Entries(zip));
        }

        [Fact]
        public void AnArchiveInsideTheSourceLeavesItselfOutAndUnzipsBack()
        {
            var zip = Path.Combine(source, "self.zip");
            new ZipService().Zip(source, zip, true);
            // self.zip lies inside the source folder, yet it is not an entry.
            Assert.Equal(new[] { "a.txt", "sub/e.txt" }, Entries(zip));

            var target = temp.Store.NativePath("back");
            Directory.CreateDirectory(Path.Combine(target, "sub"));
            File.WriteAllText(Path.Combine(target, "sub", "e.txt"), "old");
            new ZipService().UnZip(zip, target, true);
            // true overwrites the existing file, so it now holds its name instead of old; with
            // false, the existing files make UnZip throw IOException.
            Assert.Equal("sub/e.txt", File.ReadAllText(Path.Combine(target, "sub", "e.txt")));
            Assert.Throws<IOException>(() => new ZipService().UnZip(zip, target, false));
        }
    }
}
