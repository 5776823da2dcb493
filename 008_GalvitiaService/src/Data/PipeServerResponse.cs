/*
 * Carries a pipe response: RequestId, a dynamic payload and a Success flag.
 */
using System;

namespace Galvitia.Service.Data
{
    public class PipeServerResponse
    {
        public Guid RequestId { get; set; }
        public dynamic ResponseData { get; set; }
        public bool Success { get; set; }
    }
}
