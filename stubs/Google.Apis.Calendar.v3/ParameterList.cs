// Part of the Google.Apis.Calendar.v3 stand-in: registers the parameters a request sends, as the served base requires.
using System.Collections.Generic;
using Google.Apis.Discovery;

namespace Google.Apis.Calendar.v3
{
    internal static class ParameterList
    {
        public static void AddPath(IDictionary<string, IParameter> parameters, params string[] names)
        {
            foreach (var name in names)
            {
                parameters.Add(name, new Parameter { Name = name, IsRequired = true, ParameterType = "path" });
            }
        }

        public static void AddQuery(IDictionary<string, IParameter> parameters, params string[] names)
        {
            foreach (var name in names)
            {
                parameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
            }
        }
    }
}
