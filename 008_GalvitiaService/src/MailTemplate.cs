/*
 * Holds the subject and body of a rendered mail, read from the portal's render reply by
 * RMSService.GetMailTemplateAsync.
 */
using CoreLibraries.MVVM;
using Newtonsoft.Json;
using Galvitia.Core;
using Galvitia.Service.Interface;
using Galvitia.State;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Galvitia.Service
{
    public class MailTemplate
    {
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
