// Stand-in for Xamarin.Essentials.Permissions: every permission is granted, except those named in the
// setting DORVEFEN_PERMISSIONS_DENIED (comma-separated, e.g. "Camera,StorageWrite"), which are denied.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Status is read afresh each call, matching the permission class's name case-insensitively
    /// against the trimmed denied entries; the generic helpers just instantiate that class.
    /// </summary>
    public enum PermissionStatus
    {
        Denied,
        Granted
    }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            public Task<PermissionStatus> CheckStatusAsync()
            {
                var denied = (Environment.GetEnvironmentVariable("DORVEFEN_PERMISSIONS_DENIED") ?? string.Empty).Split(',').Select(p => p.Trim());
                return Task.FromResult(denied.Contains(GetType().Name, StringComparer.OrdinalIgnoreCase) ? PermissionStatus.Denied : PermissionStatus.Granted);
            }

            /// <summary>No one to ask here: the answer is the setting's.</summary>
            public Task<PermissionStatus> RequestAsync()
            {
                return CheckStatusAsync();
            }
        }

        public class Camera : BasePermission { }

        public class StorageWrite : BasePermission { }

        public class Photos : BasePermission { }

        public class LocationWhenInUse : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return new TPermission().CheckStatusAsync();
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return new TPermission().RequestAsync();
        }
    }
}
