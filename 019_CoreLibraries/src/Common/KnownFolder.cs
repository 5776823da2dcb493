/*
 * Eleven folder names as int values, numbered from zero: Contacts is 0, Videos is 10.
 */
namespace CoreLibraries.Common
{
    public enum KnownFolder : int
    {
        Contacts,
        Desktop,
        Documents,
        Downloads,
        Favorites,
        Links,
        Music,
        Pictures,
        SavedGames,
        SavedSearches,
        Videos,
    }
}
