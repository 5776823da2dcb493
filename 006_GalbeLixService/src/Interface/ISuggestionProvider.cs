/*
 * Declares a lookup that returns matching users for a filter text.
 */
using Galvitia.Service.Data;
using System.Collections.Generic;

namespace GalbeLix.Service.Interface
{
    public interface ISuggestionProvider
    {
        IEnumerable<SearchUserData> GetSuggestions(string filter);
    }
}
