/*
 * Names five photo kinds, numbered implicitly from Device 0 to Site 4.
 */
namespace dorvefen.crossplatform.core.Synchronization.Photo
{
    public enum SyncPhotoType
    {
        Device,
        Technical,
        Danger,
        Finding,
        Site
    }
}
