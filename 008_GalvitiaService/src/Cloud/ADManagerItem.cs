using System.Windows.Media;

namespace Galvitia.Service.Cloud
{
    /// <summary>
    /// An entry of a cloud storage tree (drive, folder, file or team), read from the provider's JSON.
    /// </summary>
    public abstract class ADManagerItem
    {
        public string Id { get; set; }

        public virtual string Name { get; set; }

        public string FullName { get; set; }

        /// <summary>
        /// The item it was listed under; null for a root, which ends the way back.
        /// </summary>
        public ADManagerItem Parent { get; set; }

        public abstract ADItemType Type { get; }

        public ImageSource Icon { get; set; }
    }
}
