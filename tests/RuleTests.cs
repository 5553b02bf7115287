/*
 * Checks the helpers one by one without the form: model detection, driver matching, reading
 * pnputil's device list, ExeConsoleListener's stop on a process that is not running, and reading
 * fiscal sections. The device tests give StandInPc a devices list of one device a line, each an
 * instance ID with an optional service and published INF.
 */
using System.Collections.Generic;
using renranex;
using Xunit;
using static renranex.SetupApiHelper;

namespace tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// A device counts only under the USB enumerator, so the same VID and PID under HID gives
        /// NONE, and another USB device listed first is passed over.
        /// </summary>
        [Theory]
        [InlineData("", Device.NONE)]
        [InlineData(@"USB\VID_046D&PID_C077\5&1A2B", Device.NONE)]
        [InlineData(@"HID\VID_0403&PID_6001\A50285BI", Device.NONE)]
        [InlineData(@"USB\VID_046D&PID_C077\5&1A2B" + "\n" + StandInPc._300TR, Device._300TR)]
        [InlineData(@"USB\VID_18D1&PID_4EE1\0123456789ABCDEF libusbK oem2.inf", Device.X30TR)]
        public void CheckConnectedDeviceTellsTheModel(string devices, Device expected)
        {
            using (new StandInPc(devices))
            {
                Assert.Equal(expected, CheckConnectedDevice());
            }
        }

        [Fact]
        public void CheckDriverInstalledMatchesVidPidAndServiceName()
        {
            using (new StandInPc(@"USB\VID_18D1&PID_2D00\0123 libusbK oem2.inf" + "\n" + StandInPc._300TR + " FTDIBUS oem1.inf\n" + @"USB\VID_18D1&PID_4EE1\0456"))
            {
                Assert.True(CheckDriverInstalled("0403", "6001", "FTDI"));
                Assert.True(CheckDriverInstalled("18D1", "2D00", "libusbK"));
                // The 4EE1 device has no service, so it fails; so do libusbK on the FTDIBUS device
                // and a VID that no device has with PID 6001.
                Assert.False(CheckDriverInstalled("18D1", "4EE1", "libusbK"));
                Assert.False(CheckDriverInstalled("0403", "6001", "libusbK"));
                Assert.False(CheckDriverInstalled("18D1", "6001", "FTDI"));
            }
        }

        [Fact]
        public void FindInfFilesByHardwareIdReadsPnputilsDevicesWithADriver()
        {
            using (new StandInPc(@"USB\VID_18D1&PID_2D00\0123 libusbK oem2.inf" + "\n" + @"USB\VID_18D1&PID_2D00\0456" + "\n" + @"USB\VID_18D1&PID_2D00\0789 libusbK oem5.inf" + "\n" + StandInPc._300TR + " FTDIBUS oem1.inf\n"))
            {
                // The driverless 0456 device adds no entry, and the 300TR device's INF is left out
                // because its instance ID lacks the searched string.
                Assert.Equal(new Dictionary<string, string> { ["oem2.inf"] = @"USB\VID_18D1&PID_2D00\0123", ["oem5.inf"] = @"USB\VID_18D1&PID_2D00\0789" },
                    PnputilHelper.FindInfFilesByHardwareId("VID_18D1&PID_2D00"));
                // No device with that ID gives an empty map rather than null.
                Assert.Empty(PnputilHelper.FindInfFilesByHardwareId("VID_18D1&PID_4EE1"));
            }
        }

        [Fact]
        public void StopProcessOnAProcessThatNeverStartedOrHasEndedDoesNothing()
        {
            // A listener whose process never started returns at once from StopProcess.
            new ExeConsoleListener("no-such-program", null).StopProcess();

            ExeConsoleListener ended = new ExeConsoleListener("cmd.exe", null, "/C pnputil.exe /enum-devices");
            ended.StartProcess();
            ended.WaitTermination();
            // The process has already exited, so the timed wait returns true at once and Kill is
            // never reached.
            ended.StopProcess(100);
        }

        [Fact]
        public void GetFiscalInfoReadsTheSectionsInOrder()
        {
            List<FiscalHelper.Section> sections = FiscalHelper.getFiscalInfo("{\"sections\":[{\"name\":\"TEMEL-GIDA\",\"taxPercent\":10},{\"name\":\"GENEL\",\"taxPercent\":20}]}");
            Assert.Equal(new[] { "TEMEL-GIDA", "GENEL" }, sections.ConvertAll(s => s.name));
            Assert.Equal(new[] { 10, 20 }, sections.ConvertAll(s => s.taxPercent));

            Assert.Empty(FiscalHelper.getFiscalInfo("{\"sections\":[]}"));
            // A missing sections key gives an empty list, like an empty array.
            Assert.Empty(FiscalHelper.getFiscalInfo("{}"));
        }
    }
}
