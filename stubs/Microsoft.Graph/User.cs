// Stands in for Microsoft.Graph.User (Graph v4 model).
namespace Microsoft.Graph
{
    public class User
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
    }
}
