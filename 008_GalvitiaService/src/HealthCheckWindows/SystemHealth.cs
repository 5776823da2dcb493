/*
 * Reads drive free space, total CPU load and free memory from the local machine through DriveInfo
 * and Windows performance counters, creating a fresh reader on each property read.
 */
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace HealthCheckWindows
{
    public static class SystemHealth
    {
        public static HealthItemDictionary DrivesFreeSpaceGb
        {
            get
            {
                var allDrives = DriveInfo.GetDrives();

                // Only ready drives are listed, keyed by root name. Bytes are divided by 2^30, so
                // 53687091200 free bytes give 50.0.
                return new HealthItemDictionary
                {
                    Items = allDrives
                        .Where(d => d.IsReady)
                        .ToDictionary(d => d.Name, d => d.TotalFreeSpace / 1073741824.0),
                };
            }
        }

        public static float CpuUsagePercent
        {
            get
            {
                using (var cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    // The first sample of this rate counter has no earlier one to compare with, so
                    // it is read and dropped. The 1-second sleep makes the second sample the
                    // average over that second, and blocks the caller for that long.
                    cpuCounter.NextValue();
                    Thread.Sleep(1000);
                    return cpuCounter.NextValue();
                }
            }
        }

        public static float AvailableRamMb
        {
            get
            {
                using (var ramCounter = new PerformanceCounter("Memory", "Available MBytes"))
                {
                    return ramCounter.NextValue();
                }
            }
        }

    }
}
