/*
 * A snapshot of account tokens, UI flags, server and calendar identifiers, and optional Exchange
 * settings. Every member except ExchangeData is get-only. Changes go through With, which builds a
 * new instance. CleanExchangeData is the exception: it alters the current instance in place.
 */
namespace Galvitia.State
{
    public class WhiteboardPipeState
    {
        public string VelvevoUserName { get; }

        public string O365Token { get; }

        public string GoogleDriveToken { get; }

        public string DropboxToken { get; }

        public string RmsToken { get; }

        public bool AppStarted { get; }

        public string Language { get; }

        public bool HideSettingsButton { get; }

        public bool ShowRotateScreen { get; }

        public string GoogleCalendarId { get; }

        public string ConnectionUrl { get; }

        public string UniquePassCode { get; }

        public bool JitsiIsOpen { get; }

        public Data.MobileExchangeData ExchangeData { get; private set; }

        public WhiteboardPipeState(string velvevoUserName, string o365Token, string googleDriveToken, string dropboxToken, string rmsToken, bool appStarted,
            string language, bool hideSettingsButton, bool showRotateScreen, string googleCalendarId, string connectionUrl, string uniquePassCode, bool jitsiIsOpen, Data.MobileExchangeData exchangeData)
        {
            this.O365Token = o365Token;
            this.GoogleDriveToken = googleDriveToken;
            this.DropboxToken = dropboxToken;
            this.RmsToken = rmsToken;
            this.VelvevoUserName = velvevoUserName;
            this.AppStarted = appStarted;
            this.Language = language;
            this.HideSettingsButton = hideSettingsButton;
            this.ShowRotateScreen = showRotateScreen;
            this.GoogleCalendarId = googleCalendarId;
            this.ConnectionUrl = connectionUrl;
            this.JitsiIsOpen = jitsiIsOpen;
            this.ExchangeData = exchangeData;
            this.UniquePassCode = uniquePassCode;
        }

        /// <summary>
        /// Each null argument keeps the current value, so With can change a string but never clear
        /// it, while passing false for a bool? does set false. The arguments go to the constructor
        /// by position in its parameter order, which puts uniquePassCode before jitsiIsOpen;
        /// swapping two string arguments here would still compile. Example: With(language: "de")
        /// copies everything and changes only Language.
        /// </summary>
        public WhiteboardPipeState With(string userName = null, string o365Token = null, string googleDriveToken = null, string dropboxToken = null, string rmsToken = null, bool? appStarted = null,
            string language = null, bool? hideSettingsButton = null, bool? showRotateScreen = null, string googleCalendatId = null, string serverUrl = null, string hubUniquePassCode = null, bool? jitsiState = null, Data.MobileExchangeData exchangeData = null)
        => new WhiteboardPipeState(
            userName ?? this.VelvevoUserName,
            o365Token ?? this.O365Token, 
            googleDriveToken ?? this.GoogleDriveToken,
            dropboxToken ?? this.DropboxToken, 
            rmsToken ?? this.RmsToken,
            appStarted ?? this.AppStarted, 
            language ?? this.Language,
            hideSettingsButton ?? this.HideSettingsButton,
            showRotateScreen ?? this.ShowRotateScreen,
            googleCalendatId ?? this.GoogleCalendarId,
            serverUrl ?? this.ConnectionUrl,
            hubUniquePassCode ?? this.UniquePassCode,
            jitsiState ?? this.JitsiIsOpen,
            exchangeData ?? this.ExchangeData
            );

        /// <summary>
        /// Sets ExchangeData to null on this very instance and returns it, so every holder of the
        /// reference sees the change. Because With treats null as keep, this method is the only
        /// shown way to drop the settings.
        /// </summary>
        public WhiteboardPipeState CleanExchangeData()
        {
            ExchangeData = null;
            return this;
        }
    }
}
