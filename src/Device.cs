using Modbus.Device;
using System;

namespace CommunicationApp
{
    /// <summary>
    /// Holds the one device found by the bus scan: its category, Modbus address, firmware version
    /// and ID. Register addresses are shared with the scan and the bootloader switch in MainForm.
    /// </summary>
    class Device
    {
        internal static ushort RegisterAddressDeviceID { get; } = 20;						// Address for Device ID
        internal static ushort RegisterAddressFirmwareVersion { get; } = 44;				// Address for Firmware Version
        internal static ushort RegisterAddressSystemModePasswordInput { get; } = 211;		// Address for Systemmode Password
        internal static ushort RegisterAddressBootloaderFlag { get; } = 250;				// Address for setting Bootloaderflag when the devivce is in Adminmode 
        internal static ushort RegisterAddressBootloaderChecksumError { get; } = 251;		// Reset Flag for Checksumcheck in Bootloadermode 
        internal static ushort RegisterAddressBootloaderResetCounter { get; } = 252;		// Reset Flag for Resetcounter in Bootloadermode
        /// <summary>
        /// Written to the password register to enter admin mode; only then can the bootloader flag
        /// be set.
        /// </summary>
        internal static ushort SystemModePasswordAdmin { get; } = 31069;					// Adminmode Password 

        private int categoryNumber;
        private byte modbusAddress;
        private float firmwareVersion;
        private int deviceID;


        internal int CategoryNumber
        {
            get
            {
                return categoryNumber;
            }
            set
            {
                categoryNumber = value;
            }
        }
        internal byte ModbusAddress
        {
            get
            {
                return modbusAddress;
            }
            set
            {
                modbusAddress = value;
            }
        }
        internal float FirmwareVersion
        {
            get
            {
                return firmwareVersion;
            }
            set
            {
                firmwareVersion = value;
            }
        }

        internal int DeviceID
        {
            get
            {
                return deviceID;
            }
            set
            {
                deviceID = value;
            }
        }
    }

}
