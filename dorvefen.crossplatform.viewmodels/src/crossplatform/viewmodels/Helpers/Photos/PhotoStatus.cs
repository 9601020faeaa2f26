/*
 * Four states a photo can be in: none, done, download and error.
 */
namespace dorvefen.crossplatform.viewmodels.Helpers.Photos
{
    public enum PhotoStatus
    {
        None = 0,
        Done = 1,
        Download = 2,
        Error = 3
    }
}
