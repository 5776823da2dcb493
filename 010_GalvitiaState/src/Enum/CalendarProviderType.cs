/*
 * Calendar sources; aliases share values, so Google follows Microsoft and is 2.
 */
namespace Galvitia.State.Enum
{
    public enum CalendarProviderType
    {
        Undefined,
        Office365,
        Microsoft = Office365,
        Google,
        Exchange,
        ActiveDirectory,
        EWS = Exchange,
        GOOGLE = Google,
        MicrosoftOffice = Office365
    }
}
