/*
 * Static state for MainWindow that every instance and worker thread reads alike: a settings-buffer
 * state, register flags, a table pairing event texts with numeric codes, and the last known
 * settings values. Two lock objects and two auto-reset events let threads coordinate use of the
 * interface, while needInterface records the request. RunModbusCommunication only forwards to
 * ModbusCommunication, and the enums give names to grid column indexes and hardware type codes.
 */
using System.Collections.Generic;
using System.Threading;

namespace Battery_Insider
{
    public partial class MainWindow : System.Windows.Window
    {
        // Task for writing/reading settings only
        public static settingsState_e settingsState = settingsState_e.SettingsBufferEmpty;

        /// <summary>
        /// All six flags start false and, being static, are shared by every MainWindow instance and
        /// thread rather than reset per window.
        /// </summary>
        private static bool regLoadSTTBS = false, regChargerSTTBS = false, regSPST = false;
        private static bool regLoad_IO_Used = false, regCharger_IO_Used = false, regSinglePort_IO_Used = false;

        /// <summary>
        /// Keyed by message text, so finding the text for a received code means searching the
        /// values; every code here is unique, e.g. 0x63 matches only "Charging Done", and a code
        /// with no entry, such as 0x01, matches nothing.
        /// </summary>
        private static Dictionary<string, int> eventMessage = new Dictionary<string, int> {
            { "-", 0x00 },
            { "Under-Voltage Cutoff Occurred", 0x02 },
            { "Over-Voltage Cutoff Occurred", 0x03 },
            { "Over-Temperature Cutoff Occurred", 0x04 },
            { "Discharging Over-Current Cutoff Occurred", 0x05 },
            { "Charging Over-Current Cutoff Occurred", 0x06 },
            { "Regeneration Over-Current Cutoff Occurred", 0x07 },
            { "Low Temperature Cutoff Occurred", 0x0A },
            { "Charger Switch Error Detected", 0x0B },
            { "Load Switch Error Detected", 0x0C },
            { "Single Port Switch Error Detected", 0x0D },
            { "External Current Sensor Disconnected (BMS restart required)", 0x0E },
            { "External Current Sensor Connected (BMS restart required)", 0x0F },
            { "Fully Discharged Cutoff Occurred", 0x31 },
            { "Low Temperature Charging Cutoff Occurred", 0x37 },
            { "Charging Done (Charger voltage too high)", 0x38 },
            { "Charging Done (Charger voltage too low)", 0x39 },
            { "System Started", 0x61 },
            { "Charging Started", 0x62 },
            { "Charging Done", 0x63 },
            { "Charger Connected", 0x64 },
            { "Charger Disconnected", 0x65 },
            { "Dual Port Operation Mode Activated", 0x66 },
            { "Single Port Operation Mode Activated", 0x67 },
            { "Recovered From Fault Condition", 0x72 },
            { "Recovered From Over-Temperature Fault Condition", 0x73 },
            { "Recovered From Low Temperature Warning Condition", 0x74 },
            { "Recovered From Low Temperature Fault Condition", 0x75 },
            { "Recovered From Charging Over-Current Fault Condition", 0x76 },
            { "Recovered From Discharging Over-Current Fault Condition", 0x77 },
            { "Recovered From Regeneration Over-Current Fault Condition", 0x78 },
            { "Recovered From Over-Voltage Fault Condition", 0x79 },
            { "Recovered From Fully Discharged Warning Condition", 0x7A },
            { "Recovered From Under-Voltage Fault Condition", 0x7B },
            { "External Current Sensor Connected", 0x7C },
            { "External Current Sensor Disconnected", 0x7D },
            { "Charging", 0x91 },
            { "Fully Charged", 0x92 },
            { "Discharging", 0x93 },
            { "Regeneration", 0x96 },
            { "Idle", 0x97 },
            { "Fault", 0x9B }
        };

        /*
         * Tracks the state of the battery settings viewer / editor
         */
        public static bool isSettingsReadOnly = false;

        private static ushort oldCellCount = 0;

        /// <summary>
        /// Volatile makes each read see the latest write from another thread, but a
        /// read-modify-write on it is still not atomic.
        /// </summary>
        private static volatile uint convertedPulsesPerKilometer = 0; // moved to global scope so that it retains its value after Read BMS settings is pressed.

        // Make locker objects to prevent desynchronization between variables
        private static readonly object _locker = new object();
        /// <summary>
        /// Kept apart from _locker so interface access and the other shared variables can be locked
        /// independently; readonly keeps each lock object's identity fixed.
        /// </summary>
        private static readonly object _interfaceLocker = new object();

        // EventWaitHandle references reset when a signal is received
        private static EventWaitHandle interfaceNotNeeded = new AutoResetEvent(false);
        /// <summary>
        /// An AutoResetEvent releases one waiting thread per Set and then returns to unsignaled; a
        /// Set with no waiter stays pending until the next wait, and starting false makes the first
        /// waiter block.
        /// </summary>
        private static EventWaitHandle interfaceCanBeUsed = new AutoResetEvent(false);

        // Configuration variables
        private static bool needInterface = false;

        /*
         * Built-in function to run the Modbus communication
         */
        private void RunModbusCommunication()
        {
            // Wraps ModbusCommunication without adding any behaviour.
            ModbusCommunication();
        }

        // Declare enum for the grid columns
        private enum eventsColumn
        {
            /// <summary>
            /// Values are grid column indexes, so reordering columns means changing these numbers.
            /// </summary>
            PICTURE = 0,
            TIMESTAMP = 1,
            MESSAGE = 2,
            EVENTCODE = 3
        }

        /// <summary>
        /// Explicit values let a raw number be cast straight to this type; other numbers give an
        /// unnamed value.
        /// </summary>
        private enum hardwareType
        {
            LowPower = 0x01,
            HighPower = 0x02
        }

        private enum recordColumn
        {
            /// <summary>
            /// Numbering starts at 1, so no member names column 0.
            /// </summary>
            VALUE = 1,
            COMMENT = 2
        }
    }
}
