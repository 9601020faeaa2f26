/*
 * Value returned by the photo manager: whether the photo changed or was removed, and its path.
 * Only code in this assembly can set the two flags.
 */
using dorvefen.crossplatform.core.Synchronization.Photo;

namespace dorvefen.crossplatform.viewmodels.Photo.Parameters
{
    public struct PhotoManagerResult
    {
        public bool PhotoHasChanged { get; internal set; }

        public bool PhotoRemoved { get; internal set; }

        public string Path { get; set; }

        public PhotoManagerResult(bool photoHasChanged, bool photoRemoved, string path)
        {
            PhotoHasChanged = photoHasChanged;
            PhotoRemoved = photoRemoved;
            Path = path;
        }
    }
}
