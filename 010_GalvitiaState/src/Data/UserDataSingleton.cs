/*
 * Keeps one process-wide set of account credentials, plus a service URL, in a public static field.
 */
using System;

namespace Galvitia.State.Data
{
    public class UserDataSingleton
    {
        public static UserDataSingleton UserData;

        /// <summary>
        /// Only the first call, or a call made after UserData is set back to null, creates the
        /// instance; later calls ignore their arguments and return the stored one.
        /// </summary>
        public static UserDataSingleton GetUserData(string userName, string password, string domainName = null)
        {
            if (UserData == null)
            {
                SetUserData(userName, password, domainName);
            }

            return UserData;
        }

        private static void SetUserData(string userName, string password, string domainName)
        {
            UserData = new UserDataSingleton()
            {
                UserName = userName,
                Password = password,
                DomainName = domainName
            };
        }

        public Uri ServiceUrl { get; set; }

        public string UserName { get; private set; }
        public string Password { get; private set; }
        public string DomainName { get; private set; }
    }
}
