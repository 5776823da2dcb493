// Stand-in for WinRT Windows.ApplicationModel and Windows.Management.Deployment: installed Store packages.
// A plain stand-in for the OS package store: it lists no packages.
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public PackageId Id { get; internal set; }

        public Windows.Storage.StorageFolder InstalledLocation { get; internal set; }
    }

    public sealed class PackageId
    {
        public string Name { get; internal set; }

        public string FullName { get; internal set; }
    }
}

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId) => Enumerable.Empty<Package>();
    }
}
