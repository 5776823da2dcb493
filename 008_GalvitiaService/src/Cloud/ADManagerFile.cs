using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Galvitia.Service.Cloud
{
    public class ADManagerFile : ADManagerItem
    {
        public override ADItemType Type => ADItemType.File;

        public string DriveId { get; set; }

        /// <summary>
        /// Downloads the file: the content, or null and the error text.
        /// </summary>
        [JsonIgnore]
        public Func<CancellationToken, Task<Tuple<byte[], string>>> DownloadAsync { get; set; }
    }
}
