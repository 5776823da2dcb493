/*
 * Shows a URL in an embedded CefSharp browser control inside a new WinForms window and reports the
 * window's lifecycle through events. The constructor creates the cancellation source and then
 * starts the asynchronous Initialize, which builds the form, waits briefly, shows it and records
 * its handle through SetAppHandle, which raises Started. Form activation and deactivation set
 * isActivated and raise the matching events. Closing the form calls Dispose, which cancels the
 * token and raises Disposed; a callback on that token closes the form when Dispose is called
 * first.
 */
using CefSharp;
using CefSharp.WinForms;
using WhiteboardBase;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarlaNix
{
    public class CefApp : IDisposable
    {
        /// <summary>
        /// Set by the form's activation events and by SetAppHandle's foreground check; SetAppHandle
        /// only raises Activated while this is false.
        /// </summary>
        protected bool isActivated = false;
        /// <summary>
        /// Cancelled by Dispose; its token stops Initialize from showing the form after its delay
        /// and triggers the registered form close.
        /// </summary>
        protected readonly CancellationTokenSource liveCTS;
        protected readonly CancellationToken liveToken;

        public event EventHandler Started;
        public event EventHandler Disposed;
        public event EventHandler Activated;
        public event EventHandler Deactivated;
        public ParamEventHandler<Form> FormInitialized;
        public ParamEventHandler<ChromiumWebBrowser> BrowserInitialized;

        public string Url { get; }
        public IntPtr AppHandle { get; private set; }

        /// <summary>
        /// A static constructor runs once, before the first instance is created, so browser setup
        /// precedes every form.
        /// </summary>
        static CefApp()
        {
            WebBrowserControl.Initialize();
        }

        public CefApp(string url)
        {
            if (string.IsNullOrEmpty(url)) 
            {
                throw new Exception("Url not valid");
            }

            this.liveCTS = new CancellationTokenSource();
            this.liveToken = liveCTS.Token;

            this.Url = url;
            // Initialize is async void, so the constructor returns before the form is shown and
            // AppHandle stays IntPtr.Zero until Started is raised.
            this.Initialize();
        }

        public void Dispose()
        {
            // After the first call the token reports cancellation, so a later call, such as one
            // from FormClosed, raises Disposed no second time.
            if (!liveCTS.IsCancellationRequested)
            {
                liveCTS?.TryCancel();
                liveCTS?.Dispose();

                this.Disposed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns false before the window handle is known; otherwise it restores the window and
        /// brings it to the foreground.
        /// </summary>
        public bool Activate()
        {
            if (AppHandle != IntPtr.Zero) 
            {
                SystemUtils.WINDOWPLACEMENT placement = new SystemUtils.WINDOWPLACEMENT();
                SystemUtils.GetWindowPlacement(this.AppHandle, ref placement);

                // A minimized window that was maximized before is shown maximized again; any other
                // placement is restored to its normal size.
                if (placement.flags == SystemUtils.WPF_RESTORETOMAXIMIZED)
                {
                    SystemUtils.ShowWindow(this.AppHandle, SystemUtils.SW_SHOWMAXIMIZED);
                }
                else
                {
                    SystemUtils.ShowWindow(this.AppHandle, SystemUtils.SW_RESTORE);
                }

                SystemUtils.SetForegroundWindow(this.AppHandle);
                return true;
            }
            return false;
        }

        protected virtual async void Initialize()
        {
            Form form = new Form();
            ChromiumWebBrowser chromeWebBrowser = new ChromiumWebBrowser(this.Url);
            chromeWebBrowser.Dock = DockStyle.Fill;

            // Raised on every change of the control's initialization state, handing subscribers
            // the control itself.
            chromeWebBrowser.IsBrowserInitializedChanged += (sx, ex) =>
            {
                BrowserInitialized?.Invoke(this, new ParamEventArgs<ChromiumWebBrowser>(chromeWebBrowser));
            };

            form.Controls.Add(chromeWebBrowser);
            form.BackColor = Color.White;
            form.Activated += (sx, ex) =>
            {
                this.isActivated = true;
                this.Activated?.Invoke(this, EventArgs.Empty);
            };
            form.Deactivate += (sx, ex) =>
            {
                this.isActivated = false;
                this.Deactivated?.Invoke(this, EventArgs.Empty);
            };
            // Routes a user close through Dispose so the token is cancelled and Disposed is
            // raised.
            form.FormClosed += (sx, ex) =>
            {
                this.Dispose();
            };

            // If Dispose runs during this delay, the form is never shown and FormInitialized is
            // never raised.
            await Task.Delay(100);
            if (!liveToken.IsCancellationRequested)
            {
                FormInitialized?.Invoke(this, new ParamEventArgs<Form>(form));
                form.Show();
                SetAppHandle(form.Handle);
            }

            // A token that is already cancelled runs this callback at once; passing true runs the
            // close on the captured synchronization context.
            liveToken.Register(() =>
            {
                form.Close();
            }, true);
        }

        private void SetAppHandle(IntPtr handle)
        {
            // Only the first handle is kept, so Started is raised at most once.
            if (AppHandle == IntPtr.Zero) 
            {
                AppHandle = handle;
                Started?.Invoke(this, EventArgs.Empty);

                // Covers a window that is already in the foreground before any activation event
                // has set isActivated, so subscribers still see Activated after Started.
                if (!this.isActivated && (this.AppHandle == SystemUtils.GetForegroundWindow())) 
                {
                    this.isActivated = true;
                    this.Activated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
