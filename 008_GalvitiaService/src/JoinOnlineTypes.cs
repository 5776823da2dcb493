/*
 * Holds a fixed catalogue of online conference systems, pairing each ConferenceSystemType value
 * with a display name and a host fragment that identifies meeting links for that system. The data
 * lives in one static list that is built once when the class is first used and shared by every
 * caller, and nothing in the class reads or changes it.
 */
using Galvitia.State.Enum;
using System.Collections.Generic;


namespace Galvitia.Service
{
  /// <summary>
  /// Static, so the catalogue exists without an instance; its sole member is the list below.
  /// </summary>
  public static class JoinOnlineTypes
  {
    #region public properties ============================================

    /// <summary>
    /// HostUrl holds a fragment rather than a full host name: some entries leave off the domain
    /// suffix (webex, meet.zoho.), and one carries a path (collaboratespace.net/join). Two entries
    /// also set HostUrlRegex. The Zoom pattern needs zoom.us followed by a one-letter path segment
    /// between slashes, so zoom.us/j/123 matches with j in the third group and 123 in the fourth.
    /// The Chime pattern needs any single character, then chime.aws, a slash and a digit, so
    /// app.chime.aws/42 matches.
    /// </summary>
    public static List<ConferenceSystem> ConferenceSystems = new List<ConferenceSystem>()
    {
      new ConferenceSystem() { Type = ConferenceSystemType.Webex, Description = "Cisco WebEx", HostUrl = "webex" },
      new ConferenceSystem() { Type = ConferenceSystemType.GoogleMeet, Description = "Google Meet", HostUrl = "meet.google.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.GoToMeeting, Description = "GoToMeeting", HostUrl = "gotomeeting.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.InFocusConX, Description = "InFocus ConX", HostUrl = "conx.infocus.net" },
      new ConferenceSystem() { Type = ConferenceSystemType.JoinMe, Description = "Join Me", HostUrl = "join.me" },
      new ConferenceSystem() { Type = ConferenceSystemType.Lifesize, Description = "Lifesize", HostUrl = "call.lifesizecloud.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.MsTeams, Description = "Microsoft Teams", HostUrl = "teams.microsoft.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.Zoom, Description = "Zoom", HostUrl = "zoom.us", HostUrlRegex = "([.*]?zoom\\.us)(\\/([a-z]{1})\\/)(.*)" },
      new ConferenceSystem() { Type = ConferenceSystemType.Velvevo, Description = "Velvevo", HostUrl = "velvevo.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.BlueJeans, Description = "BlueJeans", HostUrl = "bluejeans.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.ClearOneCollaborateSpace, Description = "ClearOne Collaborate Space", HostUrl = "collaboratespace.net/join" },
      new ConferenceSystem() { Type = ConferenceSystemType.CiscoJabberSber, Description = "Cisco Jabber Sber", HostUrl = "join.sber.ru" },
      new ConferenceSystem() { Type = ConferenceSystemType.JazzSber, Description = "Jazz Sber", HostUrl = "jazz.sber.ru" },
      new ConferenceSystem() { Type = ConferenceSystemType.AmazonChime, Description = "Amazon Chime", HostUrl = "app.chime.aws", HostUrlRegex = ".chime.aws\\/[0-9]" },
      new ConferenceSystem() { Type = ConferenceSystemType.GoTo, Description = "GoTo", HostUrl = "meet.goto.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.SkypeForBusiness, Description = "Skype for Business", HostUrl = "join.skype.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.Zoho, Description = "Zoho", HostUrl = "meet.zoho." },
      new ConferenceSystem() { Type = ConferenceSystemType.Dialpad, Description = "Dialpad", HostUrl = "meetings.dialpad.com" },
      new ConferenceSystem() { Type = ConferenceSystemType._8x8, Description = "8x8", HostUrl = "TODO" },
      new ConferenceSystem() { Type = ConferenceSystemType.Whereby, Description = "Whereby", HostUrl = "whereby.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.TrueConf, Description = "TrueConf", HostUrl = "trueconf.com" },
      new ConferenceSystem() { Type = ConferenceSystemType.RingCentral, Description = "Ring Central", HostUrl = "TODO" },
      new ConferenceSystem() { Type = ConferenceSystemType.Other, Description = "Other", HostUrl = string.Empty }
    };
    #endregion public properties =========================================
  }    
}
