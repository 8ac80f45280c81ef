// Stand-ins for Plugin.Permissions and LeoJHarris.FilePicker, which no registry serves here, on a phone
// that is not here: the permission answer and the picked file are what the host sets.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Location
    }

    public enum PermissionStatus
    {
        Denied,
        Granted,
        Unknown
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static Permissions Current { get; } = new Permissions();
    }

    public class Permissions
    {
        private bool _asked;

        // What the user answers when asked.
        public PermissionStatus Answer { get; set; } = PermissionStatus.Granted;

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(_asked ? Answer : PermissionStatus.Unknown);
        }

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            _asked = true;
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions)
            {
                results[permission] = Answer;
            }
            return Task.FromResult(results);
        }
    }
}

namespace LeoJHarris.FilePicker
{
    public static class CrossFilePicker
    {
        public static FilePicker Current { get; } = new FilePicker();
    }

    public class FilePicker
    {
        // The file the user picks, or null when the user picks none.
        public string FilePath { get; set; }

        public Task<FileData> PickFileAsync()
        {
            return Task.FromResult(FilePath == null ? null : new FileData { FilePath = FilePath });
        }
    }

    public class FileData
    {
        public string FilePath { get; set; }
    }
}
