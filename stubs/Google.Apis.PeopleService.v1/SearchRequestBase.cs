// Part of the Google.Apis.PeopleService.v1 stand-in: the query and read mask both contact searches send.
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.PeopleService.v1
{
    /// <summary>
    /// Unlike the library's requests, no pageSize parameter exists here.
    /// </summary>
    public abstract class SearchRequestBase : ClientServiceRequest<Data.SearchResponse>
    {
        protected SearchRequestBase(IClientService service) : base(service)
        {
            InitParameters();
        }

        [RequestParameter("query", RequestParameterType.Query)]
        public virtual string Query { get; set; }

        [RequestParameter("readMask", RequestParameterType.Query)]
        public virtual string ReadMask { get; set; }

        public override string HttpMethod => "GET";

        protected override void InitParameters()
        {
            base.InitParameters();
            RequestParameters.Add("query", new Parameter { Name = "query", ParameterType = "query" });
            RequestParameters.Add("readMask", new Parameter { Name = "readMask", ParameterType = "query" });
        }
    }
}
