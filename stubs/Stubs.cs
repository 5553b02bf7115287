// Stand-in for what the tool runs and this machine lacks: Windows' cmd.exe, pnputil.exe and
// shutdown, the vendor's driver and runtime installers, dllwrapper.exe with IntegrationHub.dll,
// and the POS device behind them. One program, copied under each of those names by stubs/build,
// that picks its part by the name it runs under. The PC it works on is its working folder:
// "devices" (the USB devices plugged in, one a line: instance ID, then the bound service and
// published INF), the driver store folder, "terminal" (the POS terminal's fiscal ID and sections),
// and the files it records: "vcredist" (runtimes installed) and "restart" (a restart request).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

static class Stubs
{
    const string driverStore = @"C:\Windows\System32\DriverStore\FileRepository";

    static int Main(string[] args)
    {
        string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        switch (name)
        {
            case "cmd.exe": return Cmd(args);
            case "pnputil.exe": return Pnputil(args);
            case "shutdown.exe":
                File.WriteAllText("restart", string.Join(" ", args));
                return 0;
            case "Installers.ftdi_usb_installer.exe":
                Bind("VID_0403&PID_6001", "FTDIBUS");
                return 1; // the count of driver packages installed
            case "Installers.ftdi_usb_uninstaller.exe":
                WriteDevices(ReadDevices().Where(d => !HardwareId(d[0]).EndsWith($"VID_{args[0]}&PID_{args[1]}", StringComparison.OrdinalIgnoreCase)));
                return 0;
            case "Installers.wdi-simple.x64.exe":
            case "Installers.wdi-simple.x86.exe":
                WriteLibusbKPackage("2D00", name.Contains("x64") ? "amd64" : "x86");
                WriteLibusbKPackage("4EE1", name.Contains("x64") ? "amd64" : "x86");
                return 0;
            case "Installers.VC_redist.x64.exe":
            case "Installers.VC_redist.x86.exe":
                // A runtime already installed would exit 1638, but a Linux exit code keeps only its
                // low 8 bits: so every install here succeeds as a new one.
                File.AppendAllText("vcredist", name.Split('.')[2] + Environment.NewLine);
                return 0;
            case "dllwrapper.exe":
                Wrapper();
                return 0;
        }
        Console.Error.WriteLine("no stand-in is named " + name);
        return 1;
    }

    // cmd.exe /C <program> <args…>
    static int Cmd(string[] args)
    {
        Process process = Process.Start(new ProcessStartInfo(args[1], string.Join(" ", args.Skip(2).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false
        });
        process.WaitForExit();
        return process.ExitCode;
    }

    static int Pnputil(string[] args)
    {
        List<string[]> devices = ReadDevices();
        switch (args[0])
        {
            case "/enum-devices":
                Console.WriteLine("Microsoft PnP Utility");
                Console.WriteLine();
                foreach (string[] device in devices)
                {
                    Console.WriteLine("Instance ID:                " + device[0]);
                    if (device.Length > 2)
                    {
                        Console.WriteLine("Driver Name:                " + device[2]);
                    }
                    Console.WriteLine();
                }
                return 0;
            case "/add-driver":
                if (!File.Exists(args[1]))
                {
                    return 2; // ERROR_FILE_NOT_FOUND
                }
                string inf = File.ReadAllText(args[1]);
                string hardwareId = Regex.Match(inf, @"USB\\VID_\w{4}&PID_\w{4}").Value;
                string service = Regex.Match(inf, @"AddService\s*=\s*(\w+)").Groups[1].Value;
                Bind(hardwareId, service);
                return 0;
            case "/delete-driver":
                return Rewrite(devices, d => d.Length > 2 && d[2].Equals(args[1], StringComparison.OrdinalIgnoreCase), d => new[] { d[0] });
            case "/remove-device":
                return Rewrite(devices, d => d[0].Equals(args[1], StringComparison.OrdinalIgnoreCase), d => null);
        }
        return 87; // ERROR_INVALID_PARAMETER
    }

    // Applies change to the matching devices (null removes one); 2 when none matches.
    static int Rewrite(List<string[]> devices, Func<string[], bool> match, Func<string[], string[]> change)
    {
        if (!devices.Any(match))
        {
            return 2;
        }
        WriteDevices(devices.Select(d => match(d) ? change(d) : d).Where(d => d != null));
        return 0;
    }

    // Publishes a driver package as the next free oemN.inf and binds it to the devices whose
    // hardware ID ends with id.
    static void Bind(string id, string service)
    {
        List<string[]> devices = ReadDevices();
        int number = 1;
        while (devices.Any(d => d.Length > 2 && d[2] == $"oem{number}.inf"))
        {
            number++;
        }
        WriteDevices(devices.Select(d => HardwareId(d[0]).EndsWith(id, StringComparison.OrdinalIgnoreCase) ? new[] { d[0], service, $"oem{number}.inf" } : d));
    }

    static void WriteLibusbKPackage(string pid, string architecture)
    {
        string inf = "[Version]\r\nSignature = \"$Windows NT$\"\r\nProvider = \"libusbK\"\r\n\r\n"
            + $"[Devices.NT{architecture}]\r\n\"X30TR\" = LUsbK_Device, USB\\VID_18D1&PID_{pid}\r\n\r\n"
            + $"[LUsbK_Device.NT{architecture}.Services]\r\nAddService = libusbK, 0x00000002, LUsbK_AddService\r\n";
        string folder = Path.Combine(driverStore, $"token_x30tr_libusbk_vid_18d1_pid_{pid.ToLower()}.inf_{architecture}_{(uint)inf.GetHashCode():x8}");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, $"Token_X30TR_libusbK_VID_18D1_PID_{pid}.inf"), inf);
    }

    static void Wrapper()
    {
        string dll = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "IntegrationHub.dll");
        Console.WriteLine("ConnectionWrapper: DLL Version: " + FileVersionInfo.GetVersionInfo(dll).FileVersion);
        Console.WriteLine("ConnectionWrapper: Connection Linux Object Created");

        string[] device = ReadDevices().FirstOrDefault(d => d.Length > 2);
        if (device != null && device[1] == "FTDIBUS")
        {
            Console.WriteLine("ConnectionLinux: Changed to: COM3");
            Console.WriteLine("ConnectionLinux: Device Opened");
        }
        else if (device != null && device[1] == "libusbK")
        {
            Console.WriteLine("ConnectionAndroid: Device Added With VID: 6353 PID: 11520");
            Console.WriteLine("ConnectionAndroid: Device Initialized");
        }

        if (device != null && File.Exists("terminal"))
        {
            string[] terminal = File.ReadAllLines("terminal");
            Console.WriteLine("Connection: Received Data Type: 5");
            Console.WriteLine("HelperFunctions: Certificate verification successful");
            Console.WriteLine($"TLVProtocol: Type of chunk: 0 - Length of chunk: {terminal[0].Length} - Value of chunk: {terminal[0]} - End of chunk");
            Console.WriteLine($"TLVProtocol: Type of chunk: 2 - Length of chunk: {terminal[1].Length} - Value of chunk: {terminal[1]} - End of chunk");
        }

        // The vendor's wrapper keeps running until it is stopped.
        Thread.Sleep(Timeout.Infinite);
    }

    // The instance ID less its last part.
    static string HardwareId(string instanceId)
    {
        return instanceId.Substring(0, Math.Max(instanceId.LastIndexOf('\\'), 0));
    }

    static List<string[]> ReadDevices()
    {
        return File.Exists("devices")
            ? File.ReadAllLines("devices").Where(l => l.Trim() != "").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToList()
            : new List<string[]>();
    }

    static void WriteDevices(IEnumerable<string[]> devices)
    {
        File.WriteAllLines("devices", devices.Select(d => string.Join(" ", d)));
    }
}
