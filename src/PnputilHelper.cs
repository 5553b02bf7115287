using System;
using System.Collections.Generic;
using System.IO;

namespace renranex
{
    public static class PnputilHelper
    {
        public static readonly string pnputilPath = Path.Combine(Environment.SystemDirectory, "pnputil.exe");

        /// <summary>
        /// Maps the published INF (oemN.inf) of each device whose instance ID holds
        /// <paramref name="hardwareId"/> and that has a driver, to that instance ID.
        /// </summary>
        public static Dictionary<string, string> FindInfFilesByHardwareId(string hardwareId)
        {
            Dictionary<string, string> infFiles = new Dictionary<string, string>();
            string instanceId = null;

            // pnputil prints a block for each device, blocks parted by a blank line.
            ExeConsoleListener listener = new ExeConsoleListener("cmd.exe", delegate (string output)
            {
                string[] pair = output.Split(new char[] { ':' }, 2);
                string key = pair[0].Trim();
                string value = pair.Length > 1 ? pair[1].Trim() : "";

                if (key == "Instance ID")
                {
                    instanceId = value;
                }
                else if (key == "Driver Name" && instanceId != null && instanceId.IndexOf(hardwareId, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    infFiles[value] = instanceId;
                }
                else if (key == "")
                {
                    instanceId = null;
                }
            }, $"/C {pnputilPath} /enum-devices");
            listener.StartProcess();
            listener.WaitTermination();

            return infFiles;
        }
    }
}
