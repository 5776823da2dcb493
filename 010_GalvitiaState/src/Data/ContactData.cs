namespace Galvitia.State.Data
{
    /// <summary>
    /// A contact can have several e-mail addresses and one display name.
    /// </summary>
    public class ContactData
    {
        public string[] Emails { get; set; }

        public string DisplayName { get; set; }
    }
}
