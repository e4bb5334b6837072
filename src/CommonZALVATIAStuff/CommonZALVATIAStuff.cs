using System;
using System.ComponentModel;

namespace CommonZALVATIAStuff     /* This module contains all the common constants used by various ZALVATIA projects/tools */
{
    /// <summary>
    /// UNKNOWN is 0 and the rest count up from 1 in declaration order. Inserting a member shifts
    /// every later value.
    /// </summary>
    public enum bmsIO
    {
        UNKNOWN = 0,
        AIDO1,
        AIDO2,
        DIDO1,
        DIDO2,
        AIHO1,
        AIHO2,
    }

    public enum cbContolsIo
    {
        NoIoContol = 0,
        Input,
        Output,
    }

    public enum ioDirection
    {
        Input = 0,
        Output,
    }
    public enum bmsPowerType
    {
        Unknown = 0,
        LowPower = 1,
        HighPower = 2,
    }

    public enum currentSensorType
    {
        Unknown = 0,
        InternalShunt,
        InternallHall,
        ExternalHall,
    }

    public static class CommonConstants
    {
        public const byte MODBUS_SLAVE_ADDR = 0x01;       /* defualt modbus address for ZALVATIA*/
        public const UInt16 DEFAULT_START_ADDR = 0x0000;   /* default modbus start address for status request */
        /// <summary>
        /// Modbus function code 4 reads input registers.
        /// </summary>
        public const byte PORT_REQUEST_NUM = 0x04;         /* use num 4 for read */
        public const byte BT_PORT_REQUEST_NUM = 0x0A;     /* number of registers to read for all ZALVATIA devices */
        public const int MAX_FIRMWARE_PACKET = 1024;       /* bytes */
        public const byte ACK_LENGTH = 0x06;
        public const int PC_ADDRESS = 0x00;
        public const byte ACK_LSB_NIBBLE = 0x04;
        public const byte STATUS_LENGTH = 0x16;
        public const byte BOOT_SLAVE_ADDR = 0x01;  /* defualt firmware update address for ZALVATIA*/
        /// <summary>
        /// Must stay above LINK_LOST_SUBSEQUENT_TIMEOUT, so the link is reported lost well before
        /// communication is reset.
        /// </summary>
        public const UInt16 MAX_ALLOWED_SUBSEQUENT_TIMEOUT = 60;    /* max allowed subsequent comTimeOut before communication reset */
        public const UInt16 LINK_LOST_SUBSEQUENT_TIMEOUT = 20;      /* if subsequent comTimeOut reaches this number then link is lost */
    }

    public static class CommonFunctions
    {
        public static void DebugPrint(string text)
        {
            System.Diagnostics.Debug.WriteLine(text);
        }
    }

    /// <summary>
    /// One item of a settings drop-down list: the code the unit stores for it, and whether it may
    /// be chosen now. A change of isEnabled is announced, so the shown item follows it.
    /// </summary>
    public class ZalvatiaComboBoxItem : INotifyPropertyChanged
    {
        public readonly int itemCode;       /* value the unit keeps in the register for this item */
        private bool enabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public ZalvatiaComboBoxItem(int itemCode, bool isEnabled, bmsIO io)
        {
            this.itemCode = itemCode;
            enabled = isEnabled;
        }

        public bool isEnabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(isEnabled)));
            }
        }
    }
}
