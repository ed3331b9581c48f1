// Stand-in for hid-script.exe, the outside helper that runs mfr_cfg.lua through the USB adapter
// against the MFR device. It plays the device itself: the device's memory is the folder "device"
// beside this program. The real helper, with mfr_cfg.lua, takes its place.
using System;
using System.IO;

namespace HidScript
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string device = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device");
            string settings = Path.Combine(device, "settings.mfr");
            string firmware = Path.Combine(device, "firmware.bin");
            Directory.CreateDirectory(device);

            foreach (string arg in args)
            {
                if (arg.StartsWith("-s"))
                {
                    Console.WriteLine("[stub] script " + arg.Substring(2));
                    continue;
                }
                string[] action = arg.StartsWith("-a") ? arg.Substring(2).Split(new char[] { '=' }, 2) : new string[] { arg };
                string path = action.Length > 1 ? action[1] : "";
                try
                {
                    switch (action[0])
                    {
                        case "RD_INFO":
                            byte[] info = new byte[80];
                            new byte[] { 1, 0, 0 }.CopyTo(info, 67);
                            new byte[] { 1, 1, 0 }.CopyTo(info, 75);
                            File.WriteAllBytes(path, info);
                            break;
                        case "RD_EXPORT":
                            if (!File.Exists(settings))
                            {
                                Console.WriteLine("[stub] RD_EXPORT failed: the device holds no settings");
                                return 202;
                            }
                            File.Copy(settings, path, true);
                            break;
                        case "WR_EXPORT":
                            File.Copy(path, settings, true);
                            break;
                        case "WR_FLASH":
                            File.Copy(path, firmware, true);
                            break;
                        default:
                            Console.WriteLine("[stub] unknown action " + arg);
                            return 500;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("[stub] " + action[0] + " failed: " + e.Message);
                    return action[0].StartsWith("RD_") ? 201 : 301;
                }
                Console.WriteLine("[stub] " + action[0] + " done: " + path);
            }
            return 0;
        }
    }
}
