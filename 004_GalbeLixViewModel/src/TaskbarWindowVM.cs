/*
 * Drives the taskbar controls. Every three seconds it reads speaker mute, microphone mute and
 * speaker level from the device, mirrors them into bindable properties and reports each change to
 * the whiteboard service. User commands change the level or the mute, and level changes are
 * written back to the device on the thread pool. The _isVolumeUpdating flag is shared by the poll
 * and the level handler so that polled readings are not echoed back, and _lastVolume links the
 * level handler to the unmute path. It also toggles the QR profile card, the panel trackpad and
 * the task switcher.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using HealthCheckWindows;
using Galvitia.Core;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State.Enum;
using Reactive.Bindings;
using GalbeLix.Actor.Interface;

namespace GalbeLix.ViewModel
{
  public class TaskbarWindowVM
  {
    private readonly IWhiteboardInteractionService _whiteboardService;
    private readonly ISystemResourceCommandHandler _systemResource;
    /// <summary>
    /// True while a poll is mirroring device values or a level write is in flight.
    /// VolumeLevelChanged skips the device write while it is set.
    /// </summary>
    private bool _isVolumeUpdating;
    /// <summary>
    /// The last non-zero level after clamping. It starts at 0 and is restored on unmute when the
    /// level has dropped to 0.
    /// </summary>
    private float _lastVolume;

    public TaskbarWindowVM(MainScreenVM content, IWhiteboardInteractionService whiteboardService, ISystemResourceCommandHandler systemResource, Action<string> taskSwitcher)
    {
      MainScreenContent = content;
      _whiteboardService = whiteboardService;
      _systemResource = systemResource;
      // Values last reported to the whiteboard service, kept apart from the bindable properties so
      // that a message goes out only when the device value differs from what was sent. With these
      // starting values, the first poll reports only a mute that is on or a level other than 100.
      bool sentSpeakerMuted = false,
           sentMicrophoneMute = false;
      float sentSpeakerLevel = 100;

      // Observable.Interval ticks on a background scheduler, so the device reads do not run on the
      // UI thread.
      Observable.Interval(TimeSpan.FromSeconds(3))
                .Subscribe(_ =>
                            {
                              // Set before the properties are written, so a level change caused by
                              // a polled value is not sent back to the device.
                              _isVolumeUpdating = true;
                              try
                              {
                                bool currentSpeakerMute = AudioVideoHealth.Default.GetSpeakerMute();
                                if (IsSpeakerMuted.Value != currentSpeakerMute)
                                {
                                  IsSpeakerMuted.Value = currentSpeakerMute;
                                }
                                if (sentSpeakerMuted != currentSpeakerMute)
                                {
                                  sentSpeakerMuted = currentSpeakerMute;
                                  whiteboardService.GettedVolumeStatusMessage(currentSpeakerMute);
                                }
                                bool currentMicrophoneMute = AudioVideoHealth.Default.GetMicrophoneMute();
                                if (MainScreenContent.IsMicrophoneMuted.Value != currentMicrophoneMute)
                                {
                                  MainScreenContent.IsMicrophoneMuted.Value = currentMicrophoneMute;
                                }
                                if (sentMicrophoneMute != currentMicrophoneMute)
                                {
                                  sentMicrophoneMute = currentMicrophoneMute;
                                  whiteboardService.GettedMicrophoneStatusMessage(currentMicrophoneMute);
                                }
                                float currentSpeakerLevel = AudioVideoHealth.Default.GetSpeakerLevel();
                                if (VolumeLevel.Value != currentSpeakerLevel)
                                {
                                  VolumeLevel.Value = currentSpeakerLevel;
                                }
                                if (sentSpeakerLevel != currentSpeakerLevel)
                                {
                                  sentSpeakerLevel = currentSpeakerLevel;
                                  whiteboardService.GettedVolumeMessage(currentSpeakerLevel);
                                }
                              }
                              catch (Exception e)
                              {
                                // A failing read is logged and retried on the next tick; the flag
                                // is still cleared below.
                                Logger.Error(e, "Taskbar.Observable.Volume");
                              }
                              _isVolumeUpdating = false;
                            });
      VolumeUp.Subscribe(
        () => {
                // Steps by 5 with no bound here, so 98 becomes 103. The handler clamps the value
                // it sends to the device to 100.
                VolumeLevel.Value += 5;
              });

      VolumeDown.Subscribe(
        () => {
                VolumeLevel.Value -= 5;
              });

      ToggleSpeakerMute.Subscribe(
        () => {
                if (IsSpeakerMuted.Value)
                {
                  // Unmuting restores _lastVolume if the level is 0. Example: a level set from 30
                  // straight to 0 comes back to 30 on unmute.
                  AudioVideoHealth.Default.SetSpeakerMute(false);
                  IsSpeakerMuted.Value = false;
                  if (VolumeLevel.Value == 0)
                  {
                    VolumeLevel.Value = _lastVolume;
                  }
                }
                else
                {
                  AudioVideoHealth.Default.SetSpeakerMute(true);
                  IsSpeakerMuted.Value = true;
                }
              });

      // DistinctUntilChanged skips repeated values, so setting the same level twice sends one
      // device update.
      VolumeLevel
        .DistinctUntilChanged()
          .Subscribe(VolumeLevelChanged);

      ToggleQrCodeProfile
        .Subscribe(ToggleQrCodeProfileAction);

      ToggleTrackpad.Subscribe(ToggleTrackpadAction);
      OpenTaskSwitcher.Subscribe(taskSwitcher);

    }

    /// <summary>
    /// Clamps to 0..100 for the device call and for _lastVolume; the property keeps its own value.
    /// Example: 103 is sent as 100, and 0 leaves _lastVolume unchanged.
    /// </summary>
    private void VolumeLevelChanged(float value)
    {
      if (value < 0)
      {
        value = 0;
      }
      if (value > 100)
      {
        value = 100;
      }
      if (value != 0)
      {
        _lastVolume = value;
      }
      // A change that arrives while the flag is set, during a poll or while a previous write is
      // running, is not sent. The next poll then writes the device level into the property.
      if (!_isVolumeUpdating)
      {
        _isVolumeUpdating = true;
        Task.Run(() =>
                 {
                   try
                   {
                     AudioVideoHealth.Default.SetSpeakerLevel(value);
                   }
                   finally
                   {
                     // The finally block clears the flag even when the device call throws.
                     _isVolumeUpdating = false;
                   }
                 });
      }
    }

    public ReactiveProperty<bool> IsSpeakerMuted { get; } = new ReactiveProperty<bool>();
    public ReactiveCommand VolumeUp { get; } = new ReactiveCommand();
    public ReactiveCommand VolumeDown { get; } = new ReactiveCommand();
    public ReactiveCommand ToggleSpeakerMute { get; } = new ReactiveCommand();
    public ReactiveProperty<float> VolumeLevel { get; } = new ReactiveProperty<float>();
    public ReactiveCommand ToggleTrackpad { get; } = new ReactiveCommand();

    public ReactiveCommand ToggleQrCodeProfile { get; } = new ReactiveCommand();
    public MainScreenVM MainScreenContent { get; }

    public ReactiveCommand<string> OpenTaskSwitcher { get; } = new ReactiveCommand<string>();

    public ReactiveCommand ThridPartyCrestronToggle { get; set; } = new ReactiveCommand();
    public ReactiveProperty<bool> ShowThirdPartyCrestron { get; } = new ReactiveProperty<bool>();

    /// <summary>
    /// Flips the flag first, then sends the new value. AttendResponse is false, and each request
    /// gets a fresh RequestId.
    /// </summary>
    void ToggleQrCodeProfileAction()
    {
      MainScreenContent.CanDisplayQrCodeProfile.Value = !MainScreenContent.CanDisplayQrCodeProfile.Value;

      _whiteboardService.SendRequest(new PipeClientRequest()
                                     {
                                       RequestKey   = "SetUserCardVisible",
                                       RequestData  = MainScreenContent.CanDisplayQrCodeProfile.Value,
                                       AttendResponse = false,
                                       RequestId    = Guid.NewGuid()
                                     });
    }

    /// <summary>
    /// Uses the first screen of type Panel; if there is none, nothing happens.
    /// </summary>
    void ToggleTrackpadAction()
    {
      ScreenDefinition panelScreen = ScreenHelper.EnumScreenDefinitions()
                                                .FirstOrDefault(m => m.ScreenType == ScreenDefinitionType.Panel);
      if (panelScreen != null)
      {
        // Centres the touchpad on the panel. Example: Left 1920 and Width 1920 give x = 2880.
        _systemResource.ToggleVirtualTouchpad(panelScreen.Left + panelScreen.Width / 2, panelScreen.Top + panelScreen.Height / 2, true);
        // The keyboard rectangle is the panel's bounds divided by MainRatio and truncated to int.
        // Example: Left 1920 with ratio X 1.5 gives 1280.
        _systemResource.OpenVelvevoKeyboard((int)(panelScreen.Left / panelScreen.MainRatio.X),
                                            (int)(panelScreen.Top / panelScreen.MainRatio.Y),
                                            (int)(panelScreen.Width / panelScreen.MainRatio.X),
                                            (int)(panelScreen.Height / panelScreen.MainRatio.Y));
        _systemResource.SetCursorOnPrimaryScreen();
        _whiteboardService.SetAppPropertiesDrawingMode(0);
      }
    }
  }
}
