namespace GalbeLix.State.Enum
{
    /// <summary>
    /// What a calendar entry displays.
    /// </summary>
    public enum CalendarPresentationEnum
    {
        Title, TitleAndOrganizer, Organizer, Blank,
        // Names the meeting cards sent to the mobile apps use for the settings above.
        Everything = Title, Teamers = TitleAndOrganizer, Title_Training = Organizer, Hide_Time_and_Organizer_Information = Blank,
        // Names the meeting card view model uses for the same settings.
        OrganizerAndSubject = TitleAndOrganizer,
        Full = Title,
        OrganizerOnly = Organizer
    }
}
