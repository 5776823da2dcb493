/*
 * Console program that finds a PanaCast camera and prints people counts as they arrive. It tries
 * the classic native library first and the Jabra SDK second. Each pass of Main calls
 * InitializeClassic and calls Initialize50 only when the classic path finds no device. Each
 * initializer keeps its wrapper open until a key is pressed, while the wrapper's events print to
 * the console, and disposes the wrapper on return. A failed pass prints its error and pauses five
 * seconds.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlviTec.V50;
using AlviTec.VClassic;

namespace AlviTec
{
    class Program
    {
        static void Main(string[] args)
        {
            // Up to three passes; the loop breaks once a device has been initialized and the
            // user has pressed a key.
            var attempts = 3;
            do
            {
                try
                {
                    var initialized = InitializeClassic();
                    if (!initialized)
                    {
                        // The key is demanded only after the classic path finds nothing, so a
                        // classic device works with no arguments.
                        if (args.Length < 1) throw new Exception("Missing argument: Jabra developer key");
                        initialized = Initialize50(args[0]);
                    }
                    if (!initialized) throw new Exception("No devices found");
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: {0}", ex.Message);
                    Thread.Sleep(5000);
                }
            } while (--attempts > 0);
        }

        private static bool InitializeClassic()
        {
            using (var mgr = new PanaCastManager())
            {
                if (mgr.GetDevicesCount() > 0)
                {
                    Console.WriteLine("*** PanaCast Classic ***");
                    Console.WriteLine("People count version: {0}", mgr.GetPeopleCountVersion());
                    Console.WriteLine("Available devices: {0}", mgr.GetDevicesCount());
                    Console.WriteLine("Firmware version: {0}", mgr.GetDeviceByIndex(0).FirmwareVersion);

                    mgr.OnError += WrapperClassic_OnError;
                    mgr.OnAvailable += WrapperClassic_OnAvailable;

                    // Monitors device 0 with the face box on and a ten-second callback interval,
                    // and passes -1 through as the maximum distance.
                    mgr.Start(0, true, 10, -1);
                    // Blocks here while native callbacks print counts; leaving the using block
                    // then stops the monitor and frees the handle.
                    Console.ReadKey();
                    return true;
                }
            }
            return false;
        }

        private static void WrapperClassic_OnAvailable(int peopleCount, bool isStreaming)
        {
            Console.WriteLine("People count: {0}, is streaming: {1}", peopleCount, isStreaming);
        }

        private static void WrapperClassic_OnError(string errorMessage)
        {
            Console.WriteLine("Error: {0}", errorMessage);
            // Any native error ends the whole process with code -1, so no further pass runs.
            Environment.Exit(-1);
        }

        private static bool Initialize50(string key)
        {
            using (var wrapper = new JabraWrapper(key))
            {
                var devices = wrapper.GetDevices();
                // GetDevices is lazy, so Count and the foreach below each enumerate the SDK's
                // devices and build new items.
                if (devices.Count() > 0)
                {
                    Console.WriteLine("*** PanaCast 50 ***");
                    foreach (var device in devices)
                        Console.WriteLine(device);
                    // Subscribed only after listing, so log lines raised before this point are not
                    // printed.
                    wrapper.OnMessage += Wrapper50_OnMessage;

                    Console.ReadKey();
                    return true;
                }
            }
            return false;
        }

        private static void Wrapper50_OnMessage(object sender, string message)
        {
            Console.WriteLine(message);
            // The message is lowercased before both the key check and the parse, so people_count
            // matches in any casing, and the count string comes out lowercased too.
            if (message.ToLower().Contains("people_count"))
            {
                string count;
                try
                {
                    JObject json = (JObject)JsonConvert.DeserializeObject(message.ToLower());
                    count = json["people_count"].Value<string>();
                }
                catch (Exception)
                {
                    // Not a JSON object with a readable people_count key; already echoed above.
                    return;
                }
                // The SDK path reports no streaming state, so false is printed to keep the same
                // line format as the classic handler.
                Console.WriteLine("People count: {0}, is streaming: {1}", count, false);
            }
        }
    }
}
