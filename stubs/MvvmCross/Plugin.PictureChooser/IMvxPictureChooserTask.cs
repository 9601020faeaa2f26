// Stand-in for MvvmCross's PictureChooser plugin interface and its extensions class (imported with `using static`).
using System.IO;
using System.Threading.Tasks;

namespace MvvmCross.Plugin.PictureChooser
{
    public interface IMvxPictureChooserTask
    {
        Task<Stream> TakePictureAsync(int maxPixelDimension, int percentQuality);

        Task<Stream> ChoosePictureFromLibraryAsync(int maxPixelDimension, int percentQuality);
    }

    public static class MvxPictureChooserExtensions
    {
    }
}
