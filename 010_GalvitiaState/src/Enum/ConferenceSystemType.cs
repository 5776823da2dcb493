using System.ComponentModel;

namespace Galvitia.State.Enum
{
    /// <summary>
    /// The Description attribute holds the display name. Changing member order changes the numeric
    /// values of later members; Other, the fallback, ends the original list.
    /// </summary>
    public enum ConferenceSystemType
    {
        [Description("Cisco WebEx")]
        CiscoWebEx,
        [Description("Google Meet")]
        GoogleMeet,
        [Description("GoToMeeting")]
        GoToMeeting,
        [Description("ConX Meeting")]
        InFocusConX,
        [Description("Join.Me")]
        JoinMe,
        [Description("Lifesize")]
        Lifesize,
        [Description("Microsoft Teams")]
        Teams,
        [Description("Skype for Business")]
        SkypeForBusiness,
        [Description("Zoom")]
        Zoom,
        [Description("Bluejeans")]
        BlueJeans,
        [Description("COLLABORATE® Space")]
        ClearOneCollabSpace,
        [Description("Cisco Jabber Sber")]
        CiscoJabberSber,
        [Description("Jazz Sber")]
        JazzSber,
        [Description("Ring Central")]
        RingCentral,
        [Description("Amazon Chime")]
        AmazonChime,
        [Description("Dialpad")]
        Dialpad,
        [Description("GoTo")]
        GoTo,
        [Description("Zoho")]
        Zoho,
        [Description("8x8")]
        OttoXOtto,
        [Description("Whereby")]
        Whereby,
        [Description("TrueConf")]
        TrueConf,
        [Description("Velvevo")]
        Velvevo,
        [Description("Other/unknown")]
        Other,
        [Description("Blizz")]
        Blizz,
        [Description("Cisco Jabber Video")]
        JabberVideo,
        [Description("Vidyo")]
        VidyoConferencingIn,
        [Description("Link RT3")]
        LinkRT3,
        SMARTMeetingPro,
        [Description("Microsoft Teams (web)")]
        MicrosoftTeamsWeb,
        // No conference system chosen (the actors' "nothing selected").
        [Description("None")]
        None,
        Undefined = None,
        // Directory searches that stand in for a conference system's own participant search.
        [Description("Pexip Directory")]
        PexipDirectory,
        [Description("Active Directory")]
        ActiveDirectory,
        // Other names used by 008 for the systems above.
        Webex = CiscoWebEx,
        MsTeams = Teams,
        ClearOneCollaborateSpace = ClearOneCollabSpace,
        _8x8 = OttoXOtto,
        MicrosoftTeams = Teams,
        Google = GoogleMeet,
        GOOGLE_MEET = GoogleMeet,
        Chime = AmazonChime,
        Skype = SkypeForBusiness,
        Skype4Business = SkypeForBusiness,
        Default = Other,
        NotSet = Other,
        // Names the room program (GalbeLix) uses for the systems above.
        UNKNOWN = Other,
        Auto = Default,
        NONE = None,
        Uninitialized = None,
        Local = None,
        Unknown = Other,
        // ConferenceSystemHelper's older names; Vidyo3 is the slot whose path is Teams.exe.
        Unkown = Other,
        Cisco = CiscoWebEx,
        GoogleMeetings = GoogleMeet,
        GoToMeetings = GoToMeeting,
        LifeSize = Lifesize,
        Vidyo3 = Teams,
        CollabrateSpace = ClearOneCollabSpace
    }
}
