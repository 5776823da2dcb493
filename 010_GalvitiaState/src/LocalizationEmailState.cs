namespace Galvitia.State
{
    /// <summary>
    /// One e-mail recipient of an interface language.
    /// </summary>
    public class LocalizationEmailState
    {
        public string Id { get; set; }

        public string EmailAddress { get; set; }
    }
}
