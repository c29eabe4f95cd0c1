/*
 * Describes one gamepad slot: connection state, link type, controller model and battery level,
 * each stored as a byte, combined with a pad number and MAC address in the DualShockPadMeta value.
 * The Description attributes supply display text for the first three enums.
 */
using System.Net.NetworkInformation;

namespace MotionSource
{
    public enum DsState : byte
    {
        [System.ComponentModel.Description("Disconnected")]
        Disconnected = 0x00,
        [System.ComponentModel.Description("Reserved")]
        Reserved = 0x01,
        [System.ComponentModel.Description("Connected")]
        Connected = 0x02,
    }

    public enum DsConnection : byte
    {
        [System.ComponentModel.Description("None")]
        None = 0x00,
        [System.ComponentModel.Description("Usb")]
        Usb = 0x01,
        [System.ComponentModel.Description("Bluetooth")]
        Bluetooth = 0x02,
    }

    public enum DsModel : byte
    {
        [System.ComponentModel.Description("None")]
        None = 0x00,
        [System.ComponentModel.Description("DualShock 3")]
        DS3 = 0x01,
        [System.ComponentModel.Description("DualShock 4")]
        DS4 = 0x02,
        [System.ComponentModel.Description("Generic Gamepad")]
        Generic = 0x03,
    }

    public enum DsBattery : byte
    {
        /// <summary>
        /// Levels 0x01 to 0x05 form an ordered charge scale, while Charging and Charged sit far
        /// outside that range.
        /// </summary>
        None = 0x00,
        Dying = 0x01,
        Low = 0x02,
        Medium = 0x03,
        High = 0x04,
        Full = 0x05,
        Charging = 0xEE,
        Charged = 0xEF
    }

    public struct DualShockPadMeta
    {
        public byte PadId;
        public DsState PadState;
        public DsConnection ConnectionType;
        public DsModel Model;
        /// <summary>
        /// PhysicalAddress is a class, so a default DualShockPadMeta holds null here until it is
        /// assigned.
        /// </summary>
        public PhysicalAddress PadMacAddress;
        public DsBattery BatteryStatus;
        public bool IsActive;
    }
}
