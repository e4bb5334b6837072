/*
 * Shared definitions for the Battery_Insider program. Enums give fixed numbers to the connection
 * kind, distance units, unit status codes, drop-down value state and main tab order, and to the
 * register, event, settings, reset, version, command and firmware-update codes. Two small structs
 * are also defined here. Most members carry explicit numbers, which a cast to the underlying type
 * yields unchanged.
 */
using System;

namespace Battery_Insider
{
    /// <summary>
    /// Signature for callbacks that take no arguments and return nothing.
    /// </summary>
    public delegate void SettingsCheckerDelegate();

    enum connectionType : byte
    {
        ComPort,
        Bluetooth,
    };

    internal enum distanceUnit
    {
        NONE = 0,
        METERS = 1,
        KILOMETERS = 2,
        FEET = 3,
        MILES = 4,
        YARDS = 5,
    }

    /// <summary>
    /// Twelve consecutive codes, from 0x90 to 0x9B.
    /// </summary>
    enum bmsOnline
    {
        Permanent_Fault = 0x90, //dec 144 
        Charging = 0x91,
        Fully_Charged = 0x92,
        Discharging = 0x93,
        Fully_DIscharged = 0x94,
        Sleep = 0x95,
        Regeneration = 0x96,
        Idle = 0x97,
        Overvoltage = 0x98,
        Over_Temperature = 0x99,
        Over_Current = 0x9A,
        Fault = 0x9B,
    };

    public enum comboBoxState_e
    {
        ValueNotSet = 0,
        ValueSetByBMS = 1,
        ValueIsBeingEdited = 2,
        ValueSetByUser = 3,
        ValueSetByFileLoad = 4,
    }

    /// <summary>
    /// Numbered 0 to 4 in the listed order.
    /// </summary>
    internal enum tabMainTabName
    {
        LIVEDATA = 0,
        EVENTS = 1,
        RECORDS = 2,
        SETTINGS = 3,
        HELP = 4,
    }

    /// <summary>
    /// Seven consecutive codes, from 20 to 26.
    /// </summary>
    public enum packetParams : byte /* will be same as register address */
    {
        PACKET_VOLTAGE = 20,
        PACKET_CURRENT = 21,
        MAX_CELL_VOLT = 22,
        MIN_CELL_VOLT = 23,
        ONLINE_STATUS = 24,
        BMS_UPTIME = 25,
        SOC = 26,
    };

    public enum eventsType : byte
    {
        NEW_EVENTS = 17,
        ALL_EVENTS = 18,
    }

    public enum settingsType : ushort
    {
        MIN_VALUES = 0x01,
        MAX_VALUES = 0x02,
        DEFAULT_VALUES = 0x03,
        CURRENT_VALUES = 0x04,
    }

    public enum resetType : byte // must match with firmware
    {
        RESET_EVENTS = 0x01,
        RESET_RECORDS = 0x02,
        RESET_SETTINGS = 0x03,
        RESERVED = 0x04,
        RESTART_BMS = 0x05,
    }

    public enum versions : byte
    {
        SHORT_VERSION = 0x1E,
        FULL_VERSION = 0x1F,
    }

    /// <summary>
    /// The codes are not in numeric order, and 0x04, 0x06 and 0x07 are not among them.
    /// </summary>
    public enum commandID : byte
    {
        ModbusCom = 0x00,
        VirtualAddrCom = 0x01,
        ExceptionPacket = 0x02,
        FirmwareUpdate = 0x05,
        BACNetCom = 0x03,
        SystemStarted = 0x08,
    }

    public enum payloadFirmType : byte
    {
        FirmUpdateReq = 0x00,
        FirmBMSReady = 0x01,
        FirmDone = 0x02,
        FirmCPUStatus = 0x05,
        FirmCPUReset = 0x06,
        FirmData = 0x07,
    }

    enum chargerTypes
    {
        Variable = 0,
        Generic_CC_CV = 1,
    }
    /// <summary>
    /// A register span: the start register, the first bit within it, and the bit count.
    /// </summary>
    public struct registerTriple1
    {
        public Int32 startRegister;         /* start address */
        public Int32 bitStartPosition;      /* bit position in start address */
        public Int32 numberOfBits;          /* number of bits */
    }
     public struct eventsRangesStruct
     {
        public EventRangeMinMax fault;
        public EventRangeMinMax warning;
        public EventRangeMinMax information;
        public EventRangeMinMax onlineStatus;
    }
}
