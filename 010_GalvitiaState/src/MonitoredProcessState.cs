/*
 * Groups the processes and main window handles found for one path and process name; AllExited
 * reports whether every listed process has ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Galvitia.State
{
    public class MonitoredProcessState
    {
        public List<Process> Processes { get; set; }
        public List<IntPtr> MainWindowHandle { get; set; }
        public string Path { get; set; }
        public string ProcessName { get; set; }

        public override string ToString()
        {
            // Throws if either list is null.
            return $"Name: {ProcessName} \n" +
                $"Path: {Path} \n" +
                $"MainWindowHandle: {MainWindowHandle.Count} \n" +
                $"Processes: {Processes.Count}";
        }

        /// <summary>
        /// True for an empty list; a process whose HasExited throws counts as exited.
        /// </summary>
        public bool AllExited => Processes.All(p => 
        { 
            try 
            { 
                return p.HasExited; 
            } 
            catch 
            { 
                return true; 
            } 
        });
    }
}
