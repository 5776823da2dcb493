/*
 * Sends a named email template, filled from an argument map, from one sender to many addresses. It
 * completes asynchronously with a success flag.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galvitia.Service.Interface
{
    public interface IMailService
    {
        Task<bool> TrySendEmailTemplateAsync(string templateName, Dictionary<string, string> arguments, string sender, IEnumerable<string> emails, CancellationToken cancel = default(CancellationToken));
    }
}
