using System;
using System.IO;
using System.Reflection;

namespace Galvitia.Service
{
    // The part of SystemResourceService that LocalizationHelper and DataProvider read, built before the rest of the class.
    public partial class SystemResourceService
    {
        public static string GetAssemblyDirectory()
        {
            UriBuilder uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
        }
    }
}
