/*
 * Describes a top-level window: its handle, title, order, show state and owning process.
 */
using Galvitia.State.Enum;
using System.Diagnostics;

namespace Galvitia.State.Data
{
    public class WindowData
    {
        /// <summary>
        /// Can only be written from outside the class; ProcessName is the only member that reads
        /// it.
        /// </summary>
        public Process Process { private get; set; }

        public int ProcessId { get; set; }

        private string _processName;
        /// <summary>
        /// Caches the name on the first successful read. A null Process, or any failure, caches an
        /// empty string. An exited process leaves the value null, so the next read tries again.
        /// </summary>
        public string ProcessName
        {
            get
            {
                try
                {

                    if (_processName == null && !Process.HasExited)
                    {
                        _processName = this.Process.ProcessName;
                    }
                }
                catch
                {
                    _processName = string.Empty;
                }

                return _processName;
            }
        }

        public nint Handle { get; set; }

        public string Title { get; set; }

        public int Order { get; set; }

        public ShowWindowCommands State { get; set; }

        public string ExecutablePath { get; set; }

        public override string ToString()
        {
            return $"[{ProcessId}] {Title} ({Handle})";
        }
    }
}
