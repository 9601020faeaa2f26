/*
 * Value that pairs a Success flag with a Path string; the default is false and null.
 */
namespace dorvefen.crossplatform.core.Image
{
    public struct ImageResult
    {
        public bool Success { get; set; }
        public string Path { get; set; }
    }
}
