/*
 * Moves and fades a Grid in response to observables on the MainScreenVM in its DataContext.
 * Attaching creates a fresh cancellation token and registers subscriptions once the grid is
 * loaded. Detaching cancels that token, whose callback removes the event handler and disposes the
 * subscriptions. The meeting, mobile-connection and toggle paths all write the shared
 * CanDisplayQrCodeProfile flag, and the flag's own subscription moves the grid.
 */
namespace GalbeLix.Behaviors
{
  using System;
  using System.Reactive.Disposables;
  using System.Reactive.Linq;
  using System.Reactive.Subjects;
  using System.Threading;
  using System.Windows;
  using System.Windows.Controls;

  using Artefact.Animation;
  using CoreLibraries.Common;
  using CoreLibraries.Controls;
  using Microsoft.Xaml.Behaviors;
  using Galvitia.Core;
  using GalbeLix.Controls;
  using GalbeLix.ViewModel;

  /// <summary>
  /// Storyboard behavior.
  /// </summary>
  public class QrAnimationBehavior
    : Behavior<Grid>
  {
    /// <summary>
    /// Controls the lifetime of the current set of subscriptions; null while detached.
    /// </summary>
    private CancellationTokenSource mCancellationTokenSource;

    /// <summary>
    /// Attach.
    /// </summary>
    protected override void OnAttached()
    {
      base.OnAttached();

      // Cancelling an earlier source first tears down the subscriptions from a previous attach
      // before new ones are made.
      mCancellationTokenSource?.Cancel();
      mCancellationTokenSource?.Dispose();
      mCancellationTokenSource = new CancellationTokenSource();

      CancellationToken token = mCancellationTokenSource.Token;

      RegisterEvents(AssociatedObject, token);
    }

    /// <summary>
    /// DeAttach.
    /// </summary>
    protected override void OnDetaching()
    {
      base.OnDetaching();

      mCancellationTokenSource?.Cancel();
      mCancellationTokenSource?.Dispose();
      mCancellationTokenSource = null;
    }

    private void RegisterEvents(FrameworkElement anim, CancellationToken cancellationToken)
    {
      try
      {
        if (anim == null)
          return;

        // Throws once detaching has happened, for example when a deferred Loaded call arrives
        // late; the catch below swallows it.
        cancellationToken.ThrowIfCancellationRequested();

        if (anim.IsLoaded)
        {
          anim.NormalizeTransformGroup();
          // Any DataContext other than a MainScreenVM leaves vm null, so the calls below throw and
          // the error is logged.
          MainScreenVM vm = anim.DataContext as MainScreenVM;
          CoreLibraries.Common.ParamEventHandler<bool> ToggleQrCode = new ParamEventHandler<bool>((sender, ex) =>
          {
            vm.CanDisplayQrCodeProfile.Value = ex.Parameter;
          });

          // The handler is added only when none is present, so repeated registrations do not stack
          // toggle handlers.
          if (vm.RaiseToggleQr == null)
          {
            vm.RaiseToggleQr += ToggleQrCode;
          }

          var eventWhenMeetingChange = vm.RunningMeeting.Subscribe(r =>
          {
            // A null meeting sets the flag to true, which the flag subscription below turns into a
            // slide to offset 0.
            if (r == null)
            {
              anim?.Dispatcher.Invoke(() =>
              {
                vm.CanDisplayQrCodeProfile.Value = true;
              });
            }
          });

          var eventWhenMobileConnected = vm.MobileUserConnected.Subscribe(userConnected =>
          {
            anim?.Dispatcher.Invoke(() =>
            {
              anim?.OffsetTo(-320, 0, 0);

              if (vm != null)
              {
                anim?.AutoAlphaTo(1, 0);
                anim?.OffsetTo(-320, 0, 0);
                if (vm.CanDisplayQrCodeProfile.Value)
                {
                  anim?.OffsetTo(0, 0, 0.8);
                  if (userConnected)
                  {
                    // When AutoAlphaTo(1, 5) completes, the flag is cleared, and the flag
                    // subscription moves the grid back to -320.
                    anim?.AutoAlphaTo(1, 5).OnComplete((x, _) =>
                    {
                      vm.CanDisplayQrCodeProfile.Value = false;
                    });
                  }
                }
                else
                {
                  // Setting the flag to true triggers the flag subscription, which does the
                  // opening.
                  vm.CanDisplayQrCodeProfile.Value = true;
                }
              }
            });
          });

          var eventWhenCanQrcodeDsiplay = vm.CanDisplayQrCodeProfile.Subscribe(open =>
          {
            anim?.Dispatcher.Invoke(() =>
            {
              anim?.AutoAlphaTo(1, 0);
              // Open moves the grid to offset 0 and closed to -320, both with 0.8 as the third
              // argument.
              anim?.OffsetTo(open ? 0 : -320, 0, 0.8);
              // A timed close is scheduled only if a mobile user is connected when the flag opens.
              if (open && vm.MobileUserConnected.Value)
              {
                anim?.AutoAlphaTo(1, 5).OnComplete((x, _) =>
                {
                  vm.CanDisplayQrCodeProfile.Value = false;
                });
              }
            });
          });

          // Runs when OnDetaching cancels the source, undoing everything registered above.
          cancellationToken.Register(() =>
          {
            vm.RaiseToggleQr -= ToggleQrCode;
            eventWhenMobileConnected?.Dispose();
            eventWhenCanQrcodeDsiplay?.Dispose();
            eventWhenMeetingChange?.Dispose();
          });
        }
        else
        {
          // The grid is not loaded yet, so registration is retried with the same token when Loaded
          // fires.
          anim.Loaded += (sx, ex) =>
          {
            RegisterEvents(anim, cancellationToken);
          };
        }
      }
      catch(OperationCanceledException)
      {
      }
      catch (Exception err)
      {
        Logger.Error(err, "RegisterEvents");
      }
    }
  }
}
