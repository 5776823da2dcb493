namespace GalbeLix.State.Data
{
    /// <summary>
    /// One e-mail recipient of an application entry.
    /// </summary>
    public class EmailUserState
    {
        public string Id { get; set; }

        public string EmailAddress { get; set; }
    }
}
