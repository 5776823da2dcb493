// Stands in for Microsoft.Exchange.WebServices.Data.ServiceResponseException of the EWS Managed API (not served): an error the EWS server answered with.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ServiceResponseException : Exception
    {
        internal ServiceResponseException(string errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        internal string ErrorCode { get; }
    }
}
