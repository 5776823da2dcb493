/*
 * Exposes system resources to the app: two behavior streams, one for the loaded configuration and
 * one for the state of window and task clean-up, plus commands forwarded to the system resource
 * service. The configuration stream changes only when LoadConfigurationFromFile runs; saving
 * writes through the GalbeLix resource service without publishing to it. The clean-up stream is
 * fed by two callbacks registered in the constructor, each updating its own flag together with the
 * timeout.
 */
using System.Reactive.Subjects;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.Service.Data;
using Newtonsoft.Json;
using Galvitia.Service;
using GalbeLix.Service;
using GalbeLix.Service.Interface;
using GalbeLix.State.Enum;
using GalbeLix.State;
using GalbeLix.State.SubState;
using GalbeLix.Actor.Interface;

namespace GalbeLix.Actor
{
    public class SystemResourceActor : ISystemResourceCommandHandler
    {

        /// <summary>
        /// Null until LoadConfigurationFromFile publishes, so subscribers to
        /// InitialConfigurationStream must handle a null MainState.
        /// </summary>
        public static MainState DefaultInitialConfigurationValue = null;
        public static WindowsManagementState DefaultWindowsManagementValue = new WindowsManagementState(false, false, 0, false);


        public IBehavior<MainState> InitialConfigurationStream => Behavior.ToBehavior(_initialConfigurationStream, DefaultInitialConfigurationValue);
        public IBehavior<WindowsManagementState> WindowsManagementStream => Behavior.ToBehavior(_windowsManagementStream, DefaultWindowsManagementValue);

        private readonly BehaviorSubject<MainState> _initialConfigurationStream = new BehaviorSubject<MainState>(DefaultInitialConfigurationValue);
        private readonly BehaviorSubject<WindowsManagementState> _windowsManagementStream = new BehaviorSubject<WindowsManagementState>(DefaultWindowsManagementValue);

        private readonly IGalbeLixResourceService _GalbeLixResourceService;
        private readonly ISystemResourceService _resourceService;

        public SystemResourceActor(ISystemResourceService resourceService, IGalbeLixResourceService GalbeLixResourceService)
        {
            _resourceService = resourceService;
            _GalbeLixResourceService = GalbeLixResourceService;

            //Register action on closing windows/tasks while app is running
            _resourceService.SetCallbackCleanUp((running, timeout) =>
            {
                _windowsManagementStream.OnNext(_windowsManagementStream.Value.With(running, null, timeout));
            },
            (running, timeout) =>
            {
                _windowsManagementStream.OnNext(_windowsManagementStream.Value.With(null, running, timeout));
            });
        }

        /// <summary>
        /// Metodo che legge la configurazione dal file di configurazione
        /// </summary>
        public void LoadConfigurationFromFile()
        {
            var configuration = _GalbeLixResourceService.LoadConfigurationFromFile();
            _initialConfigurationStream.OnNext(configuration);
        }

        /// <summary>
        /// Metodo per il salvataggio della configurazione nel file di configurazione
        /// </summary>
        public void SaveConfigurationToFile(MainState state)
        {
            _GalbeLixResourceService.SaveConfigurationToFile(state);
            // The DataProvider reload follows the write; SaveAppsToConfigurationFile makes no
            // reload call, and neither method publishes to InitialConfigurationStream.
            DataProvider.ReloadConfiguration();
        }

        public void SaveAppsToConfigurationFile(ApplicationManagerState state)
        {
            _GalbeLixResourceService.SaveAppsToConfigurationFile(state);
        }

        /// <summary>
        /// Metodo che si occupalo l'apertura o la chiusura della tastiera virtuale di windows.
        /// </summary>
        public void ToggleVirtualKeyboard(double x, double y)
        {
            // Coordinates are forwarded unchanged; the service decides whether the keyboard opens
            // or closes.
            _resourceService.ToggleVirtualKeyboard(x, y);
        }

        public void InvokeWindowsTaskSwitcher() {
            _resourceService.InvokeWindowsTaskSwitcher();
        }

        public void ToggleVirtualTouchpad(double x, double y, bool moveCenter = false)
        {
            // moveCenter defaults to false and is forwarded with the coordinates as given.
            _resourceService.ToggleVirtualTouchpad(x, y, moveCenter);
        }

        public void OpenVelvevoTouchpad(double left, double top, double right, double bottom)
        {
            // The rectangle goes through as four edges in the order left, top, right, bottom;
            // OpenVelvevoKeyboard uses the same layout.
            _resourceService.OpenVelvevoTouchpad(left, top, right, bottom);
        }

        public void OpenVelvevoKeyboard(double left, double top, double right, double bottom)
        {
            _resourceService.OpenVelvevoKeyboard(left, top, right, bottom);
        }

        public void SetCursorOnPrimaryScreen()
        {
            _resourceService.SetCursorOnPrimaryScreen();
        }
    }
}
