namespace Galvitia.Google.Data
{
    /// <summary>
    /// The signed-in Google account; empty when no account is signed in.
    /// </summary>
    public class UserInfo
    {
        public string Email { get; set; }

        public string AccessToken { get; set; }
    }
}
