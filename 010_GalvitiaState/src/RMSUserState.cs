/*
 * Mutable bag of user identity strings with public setters and no validation; all start null.
 */
namespace Galvitia.State
{
    public class RMSUserState
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string NickName { get; set; }
        public string Email { get; set; }
    }
}
