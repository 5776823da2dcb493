using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using WhiteboardBase;

namespace PluginHost
{
    /// <summary>
    /// The host's part for plug-ins: a WPF application whose startup finds the IPlugin types in the plug-in
    /// assemblies and initializes them in Order, hands the room program's pipe commands and requests to the
    /// plug-ins' IPipeCommand and IPipeClientRequestManager classes, forwards "AppPipeEvents" to the pipe,
    /// raises "AppApplicationServicesInitialized", sends "AppStarted" to each client of the
    /// "WhiteboardPipeServer" pipe as it connects, and opens the plug-ins' always-active windows.
    /// </summary>
    public static class Host
    {
        public static readonly string[] PluginAssemblies = { "Pod.dll", "TeamWorksCustomization.dll" };

        /// <summary>
        /// Instances of the given contract found in the plug-in assemblies beside the host.
        /// </summary>
        public static List<T> Find<T>(string folder)
        {
            return PluginAssemblies
                .Select(name => Path.Combine(folder, name))
                .Where(File.Exists)
                .SelectMany(path => LoadableTypes(Assembly.LoadFrom(path)))
                .Where(type => Implements<T>(type))
                .Select(type => (T)Activator.CreateInstance(type))
                .ToList();
        }

        /// <summary>
        /// The types that load; where WPF is missing (Mono) the window classes do not.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private static bool Implements<T>(Type type)
        {
            try
            {
                return typeof(T).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        public static List<IPlugin> FindPlugins(string folder) => Find<IPlugin>(folder).OrderBy(p => p.Order).ToList();

        /// <summary>
        /// Registers the plug-ins' pipe handlers on the pipe server and forwards "AppPipeEvents" to it.
        /// </summary>
        public static void JoinPipe(PipeServer pipe, string folder)
        {
            pipe.Commands.AddRange(Find<IPipeCommand>(folder));
            pipe.RequestManagers.AddRange(Find<IPipeClientRequestManager>(folder));
            Messenger.Default.RegisterAction(pipe, "AppPipeEvents", (string message) => pipe.SendMessage(message));
        }

        [STAThread]
        public static void Main()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var app = new Application();
            app.Startup += (sender, e) =>
            {
                foreach (var plugin in FindPlugins(folder))
                {
                    plugin.Initialize();
                }

                JoinPipe(PipeServer.Default, folder);
                PipeServer.Default.ClientConnected += connection => connection.PushMessage("AppStarted");
                // Not waited on: its handlers continue on this thread's dispatcher once Run pumps it.
                _ = Messenger.Default.NotifyAsync("AppApplicationServicesInitialized");
                PipeServer.Default.Start();

                foreach (var window in Find<IAlwaysActiveWindow>(folder).OfType<Window>())
                {
                    window.Show();
                    Messenger.Default.Notify("AppWindowOpened", window);
                }
            };
            app.Run();
            PipeServer.Default.Stop();
        }
    }
}
