/*
 * Holds mail settings for two routes, SMTP fields and Exchange Web Services fields, plus the
 * UseSmtpToSendMail flag.
 */
using Microsoft.Exchange.WebServices.Data;

namespace Galvitia.Service.Data
{
    public class MailData
    {
        public bool UseSmtpToSendMail { get; set; } = false;

        public string SupportSmtpServer { get; set; }
        public string SupportSmtpUsername { get; set; }
        public string SupportSmtpPassword { get; set; }
        public string SupportSmtpServerPort { get; set; }
        public bool SupportSmtpEnableSsl { get; set; } = false;

        public ExchangeVersion ExchangeVersion { get; set; }
        public string ExchangeAccountName { get; set; }
        public string ExchangeAccountPassword { get; set; }
        public string ExchangeUrl { get; set; }
        public string ExchangeAccountRoomName { get; set; }
        public string ExchangeAccountDomainName { get; set; }

        /// <summary>
        /// SMTP counts as complete only when server, username, password and port are all non-empty;
        /// SupportSmtpEnableSsl is not checked.
        /// </summary>
        public bool IsSmtpCompleted => !string.IsNullOrEmpty(SupportSmtpServer) && !string.IsNullOrEmpty(SupportSmtpUsername) && !string.IsNullOrEmpty(SupportSmtpPassword) && !string.IsNullOrEmpty(SupportSmtpServerPort);
        /// <summary>
        /// Exchange needs the URL, account name and password; the room name, domain name and
        /// version are not required.
        /// </summary>
        public bool IsExchangeCompleted => !string.IsNullOrEmpty(ExchangeUrl) && !string.IsNullOrEmpty(ExchangeAccountName) && !string.IsNullOrEmpty(ExchangeAccountPassword);
    }
}
