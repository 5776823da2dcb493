using NamedPipeWrapper;
using Newtonsoft.Json;
using Galvitia.Automation;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZoomAutomationService.Services;
using ZoomAutomationService.Utils;

namespace ZoomAutomationService
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public class App : Application
    {
        private ZoomService automationService;
        private static Mutex mutex;
        private bool _contentLoaded;

        protected override async void OnStartup( StartupEventArgs e )
        {
            base.OnStartup( e );

            Process current = Process.GetCurrentProcess();
            Assembly assembly = Assembly.GetExecutingAssembly();
            string mutexName = string.Format( System.Globalization.CultureInfo.InvariantCulture, @"Local\{{{0}}}{{{1}}}", assembly.GetType().GUID, current.ProcessName );

            mutex = new Mutex( true, mutexName, out bool createdNew );

            if ( !createdNew )
            {
                // Already running. If there are args, pass them over the pipe.
                if ( e.Args.Length > 0 )
                {
                    PipeRequest request = new PipeRequest
                    {
                        RequestKey = "OpenUrl",
                        AttendResponse = true,
                        RequestData = e.Args[0]
                    };

                    await TrySendPipeCommandAsync( request, TimeSpan.FromSeconds( 4 ) );
                }

                Current.Shutdown();
                return;
            }

            if ( e.Args.Length > 0 )
            {
                MessageUtils.ShowMessageBox( "Zoom service not initialized" );
                Current.Shutdown();
                return;
            }

            // Only run the service if it's the only instance running.
            automationService = new ZoomService();
            automationService.Disposed += AutomationService_Disposed;
        }

        protected override void OnExit( ExitEventArgs e )
        {
            if ( automationService != null )
            {
                automationService.Disposed -= AutomationService_Disposed;
                automationService.Dispose();
            }

            base.OnExit( e );
        }

        private void AutomationService_Disposed( object sender, EventArgs e )
        {
            Current.Shutdown();
        }

        private static async Task<bool> TrySendPipeCommandAsync( PipeRequest request, TimeSpan timeout )
        {
            NamedPipeClient<string> client = null;
            try
            {
                var tcs = new TaskCompletionSource<bool>( TaskCreationOptions.RunContinuationsAsynchronously );
                using ( var cts = new CancellationTokenSource() )
                {
                    cts.CancelAfter( timeout );
                    cts.Token.Register( () => tcs.TrySetResult( false ) );

                    client = new NamedPipeClient<string>( Models.ConstantData.PipeName );
                    client.AutoReconnect = true;
                    client.Start();

                    await Task.Run( () => client.WaitForConnection( timeout ) );
                    if ( request.RequestId == Guid.Empty )
                    {
                        request.RequestId = System.Guid.NewGuid();
                    }

                    client.ServerMessage += ( sx, response ) =>
                    {
                        if ( response?.Contains( $"\"{request.RequestId}\"" ) == true )
                        {
                            tcs.TrySetResult( true );
                        }
                    };

                    client.PushMessage( JsonConvert.SerializeObject( request ) );

                    if ( !request.AttendResponse )
                    {
                        await Task.Delay( 1000 );
                        tcs.TrySetResult( true );
                    }

                    return await tcs.Task;
                }
            }
            catch (Exception exc)
            {
                Logger.Default.Error( exc );
            }
            finally
            {
                client?.Stop();
                client = null;
            }
            return false;
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if ( _contentLoaded )
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri( "/ZoomAutomationService;component/app.xaml", System.UriKind.Relative );
            System.Windows.Application.LoadComponent( this, resourceLocater );
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            ZoomAutomationService.App app = new ZoomAutomationService.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
