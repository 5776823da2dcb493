using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WhiteboardBase;

namespace PluginHost
{
    /// <summary>
    /// The host's part for plug-ins: finds the IPlugin types in the plug-in assemblies and initializes
    /// them in Order, hands the room program's pipe commands and requests to the plug-ins' IPipeCommand
    /// and IPipeClientRequestManager classes, forwards "AppPipeEvents" to the pipe, raises the App*
    /// events and sends "AppStarted" on the "WhiteboardPipeServer" pipe.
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

        public static void Main()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var plugin in FindPlugins(folder))
            {
                try
                {
                    plugin.Initialize();
                }
                catch (Exception ex)
                {
                    // Without a WPF application (as under Mono) a plug-in's theme merge throws.
                    Console.WriteLine($"{plugin.GetType().FullName}.Initialize: {ex.Message}");
                }
            }

            JoinPipe(PipeServer.Default, folder);
            PipeServer.Default.Start();

            Messenger.Default.Notify("AppApplicationServicesInitialized");
            PipeServer.Default.SendMessage("AppStarted");

            Console.WriteLine("Plug-ins loaded; press Enter to stop.");
            Console.ReadLine();
            PipeServer.Default.Stop();
        }
    }
}
