/*
 * Builds the data behind one task switcher entry: the target window, its icon and commands, and a
 * live DWM thumbnail of that window drawn inside an owner WPF window. The constructor registers
 * the thumbnail when it is given both an owner window and a handle. UpdateThumbnail must then be
 * called with the element the preview should fill whenever layout changes. It scales and centres
 * the preview in that element and clips it to a parent panel. Dispose hides and unregisters the
 * thumbnail, and DelegateCommand wraps plain actions as WPF commands that can always execute.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CoreLibraries.Common;
using CoreLibraries.Extensions;
using Galvitia.Service.Helper;
using Galvitia.State.Data;

namespace Galvitia.Service.Data
{
    using Interop = Galvitia.Service.Helper.Interop;

    public class TaskSwitcherItemData : IDisposable
    {
        public WindowData Window { get; }
        public ImageSource Icon { get; }
        public string ExecutablePath { get; }
        public ICommand WindowSelectCommand { get; }
        public ICommand WindowCloseCommand { get; }
        public bool IsFocused { get; set; }
        public Visibility DisplayHomeButton { get; }
        public Visibility DisplayCloseButton { get; } = Visibility.Collapsed;

        private Window _ownerWindow;
        /// <summary>
        /// Zero means no thumbnail is registered; Dispose and both update helpers check it before
        /// calling DWM.
        /// </summary>
        private IntPtr _thumbHandle = IntPtr.Zero;

        public TaskSwitcherItemData(Window ownerWindow, IntPtr ownerWindowHandle, WindowData window, ImageSource icon, string executablePath, Action selectedCommand, Action closeCommand)
        {
            Window = window;

            // Without an icon, DisplayHomeButton keeps the enum default, Visible; with an icon it
            // is collapsed.
            if (icon != null)
            {
                Icon = icon;
                DisplayHomeButton = Visibility.Collapsed;
            }

            ExecutablePath = executablePath;
            WindowSelectCommand = new DelegateCommand(selectedCommand);

            // The close button appears only when a close action is given and the window's own
            // ExecutablePath does not end in whiteboard.exe, ignoring case. Otherwise
            // WindowCloseCommand stays null and the button stays collapsed.
            if (closeCommand != null && !window.ExecutablePath.EndsWith("whiteboard.exe", StringComparison.OrdinalIgnoreCase))
            {
                WindowCloseCommand = new DelegateCommand(closeCommand);
                DisplayCloseButton = Visibility.Visible;
            }

            _ownerWindow = ownerWindow;

            if (_ownerWindow != null && ownerWindowHandle != IntPtr.Zero)
            {
                // Registers the target window's thumbnail with the owner as its destination; the
                // handle kept here drives every later update.
                Interop.DwmRegisterThumbnail(ownerWindowHandle, window.Handle, out _thumbHandle);
            }
        }
        public override string ToString()
        {
            return $"[{Window.ProcessId}] {Window.Handle} - {Window.Title}";
        }
        public void Dispose()
        {
            // The thumbnail is hidden before it is unregistered, and the handle is reset so a
            // second Dispose does nothing.
            if (_thumbHandle != IntPtr.Zero)
            {
                var properties = new Interop.DwmThumbnailProperties()
                {
                    dwFlags = Interop.VisibilityFlags,
                    fVisible = false
                };

                Interop.DwmUpdateThumbnailProperties(_thumbHandle, ref properties);
                Interop.DwmUnregisterThumbnail(_thumbHandle);
                _thumbHandle = IntPtr.Zero;
            }
        }
        public void UpdateThumbnail(FrameworkElement containerElement)
        {
            try
            {
                // If the owner, the container or the thumbnail is missing, the else branch hides
                // the preview instead of placing it.
                if (_ownerWindow != null && containerElement != null && _thumbHandle != IntPtr.Zero)
                {
                    // Bounds are taken relative to the owner window and later divided by dpiFactor
                    // to get the destination rectangle.
                    var containerRect = containerElement.GetBounds(_ownerWindow);
                    var dpiFactor = _ownerWindow.GetDpiFactor();

                    // A container with zero size leaves the thumbnail exactly as it was.
                    if (containerRect.Width > 0 && containerRect.Height > 0)
                    {
                        // clip parent

                        var clipParentElement = containerElement.GetClipParent<Panel>();
                        // Bounds of the nearest Panel clip parent, the area in which the preview
                        // may show.
                        var clipParentRect = clipParentElement.GetBounds(_ownerWindow);

                        // natural window size

                        Interop.SizeL sourceSize;

                        // The window's natural size, which both fixes the scaled size and sets the
                        // scale used for cropping below.
                        Interop.DwmQueryThumbnailSourceSize(_thumbHandle, out sourceSize);

                        // scaled window size

                        var scaledWindowSize = CoreLibraries.Common.ImageUtils.TransformSize(new Size(sourceSize.X, sourceSize.Y), new Size(containerRect.Width, containerRect.Height), true);

                        // window rectangle

                        var windowRect = new Rect(containerRect.Left + (containerRect.Width - scaledWindowSize.Width) / 2, containerRect.Top + (containerRect.Height - scaledWindowSize.Height) / 2, scaledWindowSize.Width, scaledWindowSize.Height);

                        // The scaled window is centred in the container: a scaled 320x180 in a
                        // 320x240 container sits (240 - 180) / 2 = 30 units down. If that area
                        // lies wholly outside the clip parent, an empty destination is sent, which
                        // hides the thumbnail.
                        if (!clipParentRect.IntersectsWith(windowRect))
                        {
                            UpdateThumbnailInternal(new Interop.RECT());
                        }
                        else
                        {
                            Interop.RECT destinationRect;
                            Interop.RECT sourceRect;

                            // fully contained in window's bounds

                            if (clipParentRect.Contains(windowRect))
                            {
                                // When fully inside the clip parent, the whole source window is
                                // drawn into the scaled rectangle.
                                destinationRect = new Interop.RECT()
                                {
                                    Left = (int)(windowRect.Left / dpiFactor),
                                    Top = (int)(windowRect.Top / dpiFactor),
                                    Right = (int)(windowRect.Right / dpiFactor),
                                    Bottom = (int)(windowRect.Bottom / dpiFactor)
                                };

                                sourceRect = new Interop.RECT()
                                {
                                    Left = 0,
                                    Top = 0,
                                    Right = sourceSize.X,
                                    Bottom = sourceSize.Y
                                };
                            }
                            // partially contained

                            else
                            {
                                // When only partly inside, just the overlap is drawn, and the
                                // source is cropped by the same fractions.
                                var displayRect = Rect.Intersect(windowRect, clipParentRect);

                                destinationRect = new Interop.RECT()
                                {
                                    Left = (int)(displayRect.Left / dpiFactor),
                                    Top = (int)(displayRect.Top / dpiFactor),
                                    Right = (int)(displayRect.Right / dpiFactor),
                                    Bottom = (int)(displayRect.Bottom / dpiFactor)
                                };

                                // Example: with a window rect at Left 100 and Width 400, a clip
                                // starting at 200 and a source width of 1600, sourceLeft is (200 -
                                // 100) * 1600 / 400 = 400. A display width of 300 gives
                                // sourceWidth 300 / 400 * 1600 = 1200, so source columns 400 to
                                // 1600 are shown.
                                var sourceLeft = (displayRect.Left - windowRect.Left) * sourceSize.X / windowRect.Width;
                                var sourceTop = (displayRect.Top - windowRect.Top) * sourceSize.Y / windowRect.Height;
                                var sourceWidth = (displayRect.Width / windowRect.Width * sourceSize.X);
                                var sourceHeight = (displayRect.Height / windowRect.Height * sourceSize.Y);

                                sourceRect = new Interop.RECT()
                                {
                                    Left = (int)sourceLeft,
                                    Top = (int)sourceTop,
                                    Right = (int)(sourceLeft + sourceWidth),
                                    Bottom = (int)(sourceTop + sourceHeight)
                                };
                            }

                            UpdateThumbnailInternal(sourceRect, destinationRect);
                        }
                    }
                }
                else
                {
                    var properties = new Interop.DwmThumbnailProperties()
                    {
                        dwFlags = Interop.VisibilityFlags,
                        fVisible = false
                    };

                    Interop.DwmUpdateThumbnailProperties(_thumbHandle, ref properties);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Sets only the destination, without the source flag, so the whole source is used. The
        /// thumbnail is visible only when the destination has positive width and height, so an
        /// empty RECT hides it; only the client area is drawn, at full opacity.
        /// </summary>
        private void UpdateThumbnailInternal(Interop.RECT destinationRect)
        {
            if (_thumbHandle != IntPtr.Zero)
            {
                var properties = new Interop.DwmThumbnailProperties()
                {
                    dwFlags = Interop.RectangleTargetFlags | Interop.OpacityFlags | Interop.VisibilityFlags | Interop.ClientAreaFlags,
                    fSourceClientAreaOnly = true,
                    fVisible = destinationRect.Width > 0 && destinationRect.Height > 0,
                    opacity = 255,
                    rcDestination = destinationRect
                };

                Interop.DwmUpdateThumbnailProperties(_thumbHandle, ref properties);
            }
        }
        /// <summary>
        /// Same as the single-rectangle form, but also sets rcSource so DWM draws only the cropped
        /// part of the window.
        /// </summary>
        private void UpdateThumbnailInternal(Interop.RECT sourceRect, Interop.RECT destinationRect)
        {
            if (_thumbHandle != IntPtr.Zero)
            {
                var properties = new Interop.DwmThumbnailProperties()
                {
                    dwFlags = Interop.RectangleSourceFlags | Interop.RectangleTargetFlags | Interop.OpacityFlags | Interop.VisibilityFlags | Interop.ClientAreaFlags,
                    fSourceClientAreaOnly = true,
                    fVisible = destinationRect.Width > 0 && destinationRect.Height > 0,
                    opacity = 255,
                    rcSource = sourceRect,
                    rcDestination = destinationRect
                };

                Interop.DwmUpdateThumbnailProperties(_thumbHandle, ref properties);
            }
        }
    }

    /// <summary>
    /// CanExecute always returns true and CanExecuteChanged is never raised. Execute ignores its
    /// parameter and runs the stored action.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }
        public bool CanExecute(object parameter)
        {
            return true;
        }
        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
