/*
 * Declares the resource service contract: loading and saving the JSON configuration, setting kiosk
 * registry policy for a user SID, running the elevated helper, syncing image and script folders,
 * and registering a callback for application list changes. In the implementation, a blank path
 * argument falls back to the config folder or file.
 */
using Microsoft.Exchange.WebServices.Data;
using Galvitia.State;
using Galvitia.State.Data;
using System;
using System.Collections.Generic;
using GalbeLix.State;
using GalbeLix.State.SubState;
using GalbeLix.State.Wizard;

namespace GalbeLix.Service.Interface
{
    public interface IGalbeLixResourceService
    {
        MainState LoadConfigurationFromFile(string filePath = null);
        void ExecuteElevated(string command);
        void SaveConfigurationToFile(MainState state, string filePath = "");
        void SetKioskMode(string userSid, bool enabled);
        void CopyImagesTo(List<WizardImageState> images, string path = "");
        void CopyScriptsTo(List<string> scripts, string path = "");
        List<WizardImageState> LoadImagesFrom(string path = "");

        void ChangeRoomCalendarUsername(string key, string username);
        void SetupRefreshApps(Action<IEnumerable<ApplicationState>> appRefreshCommand);
        void SaveAppsToConfigurationFile(ApplicationManagerState appsState);
    }
}
