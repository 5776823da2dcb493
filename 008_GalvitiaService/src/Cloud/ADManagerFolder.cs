namespace Galvitia.Service.Cloud
{
    public class ADManagerFolder : ADManagerItem
    {
        public override ADItemType Type => ADItemType.Folder;

        /// <summary>
        /// Not filled in by this class; whoever builds the folder must set it.
        /// </summary>
        public string DriveId { get; set; }
    }
}
