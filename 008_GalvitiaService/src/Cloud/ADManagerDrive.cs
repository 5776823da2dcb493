namespace Galvitia.Service.Cloud
{
    public class ADManagerDrive : ADManagerItem
    {
        /// <summary>
        /// The type is fixed per subclass, so callers can tell drives from folders without casting.
        /// </summary>
        public override ADItemType Type => ADItemType.Drive;
    }
}
