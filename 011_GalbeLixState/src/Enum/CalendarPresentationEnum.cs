namespace GalbeLix.State.Enum
{
    /// <summary>
    /// What a calendar entry displays.
    /// </summary>
    public enum CalendarPresentationEnum
    {
        Title, TitleAndOrganizer, Organizer, Blank
    }
}
