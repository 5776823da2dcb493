// Stands in for Microsoft.Graph.ServiceException (Graph v4): a failed Graph call with its status and error.
using System;
using System.Net;

namespace Microsoft.Graph
{
    public class ServiceException : Exception
    {
        public ServiceException(Error error, HttpStatusCode statusCode) : base(error?.Message)
        {
            Error = error;
            StatusCode = statusCode;
        }

        public Error Error { get; }

        public HttpStatusCode StatusCode { get; }
    }
}
