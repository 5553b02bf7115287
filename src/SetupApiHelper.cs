/*
 * Finds present USB devices through the Windows SetupAPI and tests their hardware IDs and driver
 * service names. Both public checks hand a predicate to findPresentUsbDevice, which opens a device
 * information set of present devices under the USB enumerator, walks it by index, reads each
 * device's hardware IDs and service with getProperty, and stops at the first match. The set is
 * destroyed by a finally block once it has been opened. CheckConnectedDevice records the model in
 * a captured local, while CheckDriverInstalled needs only the yes or no.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace renranex
{
    public static class SetupApiHelper
    {
        /// <summary>
        /// NONE is what CheckConnectedDevice returns when no pattern matches; the leading
        /// underscore lets a model name that starts with a digit be an identifier.
        /// </summary>
        public enum Device { NONE, X30TR, _300TR }

        private const int DIGCF_PRESENT = 0x2;
        private const int DIGCF_ALLCLASSES = 0x4;
        private const int SPDRP_HARDWAREID = 0x1;
        private const int SPDRP_SERVICE = 0x4;
        /// <summary>
        /// SetupDiGetClassDevs signals failure with this all-ones handle rather than with zero.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// Must hold the struct's marshalled size before the first enumeration call, or
            /// SetupAPI rejects the struct.
            /// </summary>
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, int property, out int propertyRegDataType, byte[] propertyBuffer, int propertyBufferSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// The model of the first present USB device that is a POS device, else NONE.
        /// </summary>
        public static Device CheckConnectedDevice()
        {
            Device device = Device.NONE;
            findPresentUsbDevice(delegate (string hardwareId, string service)
            {
                // Contains is case-sensitive here, unlike the match in CheckDriverInstalled; it
                // searches every hardware ID of the device at once, since they arrive as one
                // string.
                if (hardwareId.Contains("VID_18D1&PID_2D00") || hardwareId.Contains("VID_18D1&PID_4EE1"))
                {
                    device = Device.X30TR;
                }
                else if (hardwareId.Contains("VID_0403&PID_6001"))
                {
                    device = Device._300TR;
                }
                // Returning true ends the walk, so with several matching devices plugged in only
                // the first one enumerated decides the model.
                return device != Device.NONE;
            });
            return device;
        }

        /// <summary>
        /// True when a present device of this VID and PID has a driver service whose name holds
        /// <paramref name="name"/>.
        /// </summary>
        public static bool CheckDriverInstalled(string vid, string pid, string name)
        {
            // For example vid 0403 and pid 6001 give VID_0403&PID_6001, which is then sought
            // anywhere in the hardware IDs, ignoring case.
            string id = $"VID_{vid}&PID_{pid}";
            return findPresentUsbDevice(delegate (string hardwareId, string service)
            {
                // A device without a driver service gets null here and never matches, so a
                // plugged-in device with no driver gives false.
                return hardwareId.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0
                    && service != null && service.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
            });
        }

        /// <summary>
        /// Calls match with the hardware IDs and the driver service (null without one) of each
        /// present USB device, until it returns true; returns whether it did.
        /// </summary>
        private static bool findPresentUsbDevice(Func<string, string, bool> match)
        {
            // A null class GUID with DIGCF_ALLCLASSES takes devices of every setup class, and
            // DIGCF_PRESENT leaves out those not connected now.
            IntPtr deviceInfoSet = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (deviceInfoSet == INVALID_HANDLE_VALUE)
            {
                return false;
            }

            try
            {
                SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                // The loop ends when SetupDiEnumDeviceInfo returns false past the last index; the
                // one struct is refilled for each device.
                for (int index = 0; SetupDiEnumDeviceInfo(deviceInfoSet, index, ref deviceInfoData); index++)
                {
                    string hardwareId = getProperty(deviceInfoSet, ref deviceInfoData, SPDRP_HARDWAREID);
                    // The service is read only for devices with a readable hardware ID; a device
                    // without one is skipped.
                    if (hardwareId != null && match(hardwareId, getProperty(deviceInfoSet, ref deviceInfoData, SPDRP_SERVICE)))
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }

        private static string getProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, int property)
        {
            // A property longer than 1024 bytes makes the call fail, and it then comes back as
            // null, the same as a missing property.
            byte[] buffer = new byte[1024];
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, property, out _, buffer, buffer.Length, out int size))
            {
                return null;
            }
            // A multi-string property comes as its strings, each ending in a null character.
            return Encoding.Default.GetString(buffer, 0, size).TrimEnd('\0');
        }
    }
}
