/*
 * Drives the license screen state: the constructor starts a task that reads the stored license, or
 * falls back to a key from DataProvider, and validates it either offline or through the license
 * service's online check. Each result is published as a new LicenseScreenState on a behavior
 * subject that callers observe through LicenseStatusStream. Every completed check ends by invoking
 * exactly one of the two optional callbacks: the after-check action when the license is accepted,
 * the finish action otherwise.
 */
using Newtonsoft.Json;
using Galvitia.Core;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Enum;
using System;
using System.Net;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;

namespace GalbeLix.Actor
{
    public class LicenseActor : ILicenseCommandHandler
    {
        public static LicenseScreenState DefaultLicenseStatusValue = new LicenseScreenState(null, "", true, true, true);
        public IBehavior<LicenseScreenState> LicenseStatusStream => Behavior.ToBehavior(_licenseStatusStream, DefaultLicenseStatusValue);

        /// <summary>
        /// Seeded with the default state, so subscribers see it until the background check
        /// publishes its first update.
        /// </summary>
        private readonly BehaviorSubject<LicenseScreenState> _licenseStatusStream = new BehaviorSubject<LicenseScreenState>(DefaultLicenseStatusValue);


        private ILicenseService _licenseService;
        private Action<LicenseTermsState> _toDoAfterLicenceCheck;
        private Action _onFinishAction;

        public LicenseActor(ILicenseService licenseService, LicenseCheckSourceEnum source, Action<LicenseTermsState> toDoAfterLicenceCheck = null, Action onFinishAction = null)
        {
            _licenseService = licenseService;
            _toDoAfterLicenceCheck = toDoAfterLicenceCheck;
            _onFinishAction = onFinishAction;
            // The check runs on a task started here, so the constructor returns at once and all
            // later stream updates and callbacks come from that work, not from the caller.
            Task.Factory.StartNew(() =>
            {
                var licenseData = licenseService.ReadLicenseFile();
                if (licenseData == null)
                {
                    // The fallback passes Configuration, not ConfigurationFile, so a key found
                    // only in the configuration always takes the online path whatever source the
                    // caller gave.
                    if (!string.IsNullOrWhiteSpace(DataProvider.LicenseKey))//Check if an old license exists
                    {
                        CheckLicenseFile(DataProvider.LicenseKey, LicenseCheckSourceEnum.Configuration);
                        return;
                    }
                    _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(null, null, false, null, false));
                    _onFinishAction?.Invoke();
                    return;
                }
                // Publishes the stored terms first, setting the last flag only when the stored
                // status is Premium, then validates the stored serial with the caller's source.
                _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(licenseData, null, null, null, licenseData.Status == LicenseStatus.Premium));
                CheckLicenseFile(licenseData.Serial, source);
            });
        }

        public void AddLicenseNumber(string licenseNumber)
        {
            _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(null, licenseNumber));
        }

        public void SaveToConfigurationFile(string license, string productVersion, string productVendor)
        {
            var galbeLixResourceService = new GalbeLixResourceService();
            var staticConfig = galbeLixResourceService.LoadConfigurationFromFile();
            staticConfig = staticConfig.With(configurationValues: staticConfig.ConfigurationValues.Set("LicenseKey", new CryptographicService().Encrypt(license))
                .Set("ProductVersion", productVersion).Set("ProductVendor", productVendor));
            galbeLixResourceService.SaveConfigurationToFile(staticConfig);
        }

        private void CheckLicenseFile(string license, LicenseCheckSourceEnum source)
        {
            // The serial is stored as LicenseNumber before branching because the online check
            // reads it back from the state.
            _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(null, null, true));
            AddLicenseNumber(license);

            //Check for license integrity way offline
            if (source == LicenseCheckSourceEnum.ConfigurationFile)
            {
                // No network call here: the after-check action gets whatever LicenseData the state
                // holds, which the constructor set from the stored file.
                _toDoAfterLicenceCheck?.Invoke(_licenseStatusStream.Value.LicenseData);
                return;
            }
            //Check for license integrity way online
            _licenseService.OnlineCheckLicenseIntegrity(_licenseStatusStream.Value.LicenseNumber, "", (LicenseTermsState licenseFound) =>
            {
                // The returned terms are written to the license file and the configuration before
                // the status is inspected, so warning and expired results are persisted too.
                _licenseService.WriteLicenseFile(licenseFound);
                SaveToConfigurationFile(license, licenseFound.InstalledProduct, licenseFound.Vendor);

                var callDoAction = false;
                if (licenseFound.Status == LicenseStatus.Premium)
                {
                    if (_licenseService.IsAllowedVersion(licenseFound.AllowedVersion))
                    {
                        _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(licenseFound));
                        callDoAction = true;
                        _toDoAfterLicenceCheck?.Invoke(licenseFound);
                    }
                    else
                    {
                        _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(null, null, false, true, false));
                    }
                }
                else if (licenseFound.Status == LicenseStatus.Warning)
                {
                    _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(null, null, false, true, false));
                }
                else if (licenseFound.Status == LicenseStatus.Expired)
                {
                    _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(null, null, false, true, false));
                }
                // Runs for every result after the status branches, so a Premium answer whose
                // InstalledProduct differs from the running version still publishes the failure
                // flags after the after-check action has run.
                if (!VersionPropertiesDefinition.Instance.Version.ToString().Equals(licenseFound.InstalledProduct, StringComparison.OrdinalIgnoreCase))
                {
                    _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(null, null, false, true, false));
                }

                if (!callDoAction)
                {
                    _onFinishAction?.Invoke();
                }
            }, (Exception error) =>
            {
                // A WebException two levels down is handled as an unreachable server: the cached
                // LicenseData's AllowedVersion decides whether to continue offline.
                if (error.InnerException?.InnerException != null && error.InnerException.InnerException is WebException)
                {
                    if (_licenseService.IsAllowedVersion(_licenseStatusStream.Value.LicenseData?.AllowedVersion))
                    {
                        Logger.Warn("CheckLicenseFile: " + (error.InnerException != null ? error.InnerException.Message : error.Message));
                        _toDoAfterLicenceCheck?.Invoke(_licenseStatusStream.Value.LicenseData);
                    }
                    else
                    {
                        _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(null, null, false, true, false));
                        _onFinishAction?.Invoke();
                    }
                    return;
                }
                // The finish action runs before the license file is deleted and the failure flags
                // are published, so at that moment the state still holds the earlier values.
                _onFinishAction?.Invoke();
                _licenseService.DeleteLicenseFile();
                _licenseStatusStream.OnNext(_licenseStatusStream.Value.With(null, null, false, true, false));
            });
        }
    }
}
