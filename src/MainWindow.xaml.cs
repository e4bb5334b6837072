/*
 * Main window of a battery management tool, which sets up the settings register map, the
 * communication drivers, the data tabs and the timers, and then starts a background task running
 * ModbusCommunication. The Modbus, ZalvatiaProtocol and EnerBus drivers are all built on the one
 * static CommunicationInterface. A firmware image is cut into fixed-size chunks by
 * GetFileInChunks. BootloaderCom then sends those chunks through a string-keyed state machine
 * while holding _interfaceLocker, and reports progress through SetInformation and SetFirmwareMode,
 * which it posts to the UI dispatcher. The click handlers at the end switch tabs, open Device
 * Manager, or raise needCleanRecords and needCleanEvents rather than talking to the unit directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using System.IO.Ports;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Diagnostics;
using Battery_Insider;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Media.Animation;
using CellViewComponent;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Application = System.Windows.Application;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Battery_Insider
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Interface and Driver variables

        /// <summary>
        /// Static, so the interface built by the last MainWindow constructor replaces any earlier
        /// one. All three drivers below get it by ref, so they share one port.
        /// </summary>
        public static CommunicationInterface bmsInterface = null;
        private Modbus modbusDriver;
        private ZalvatiaProtocol zalvatiaDriver;
        private EnerBus ener;
        private static Window mainWindowRef;
        #endregion

        #region Flags

        private bool portModeWarned = false;
        private bool singlePortSwitchTypeWarned = false;
        private bool loadSwitchTypeWarned = false;
        private bool loadWakeupWarned = false;
        private bool loadPrechargeWarned = false;
        private bool loadPrechargeDurationWarned = false;
        private bool chargerTypesWarned = false;
        private bool chargerSwitchTypeWarned = false;
        private bool chargerDetectPinWarned = false;
        private bool displayDistanceUnitWarned = false;
        private bool displaySpeedSensorInputWarned = false;
        private bool displayBroadcastWarned = false;
        private bool displayProtocolWarned = false;
        private bool temperatureSensorTypeWarned = false;
        private bool extCurrentSensorTypeWarned = false;

        /*************************************************************************************************/
        /* variable that chcecks if seetings was checked                                                 */
        /*************************************************************************************************/
        private bool currentSettingsChecked = false;

        /// <summary>
        /// Set to true when SetUpdateMode enters update mode.
        /// </summary>
        public bool updateInProgress = false;
        /// <summary>
        /// With MAX_CHUNK_COUNT this gives 128 * 1024 = 131072 bytes, the largest file
        /// GetFileInChunks accepts when these are its limits.
        /// </summary>
        private const int MAX_CHUNK_SIZE = 128;
        private const int MAX_CHUNK_COUNT = 1024;
        /// <summary>
        /// BootloaderCom stops asking the unit to restart once this many restart requests in a row
        /// have failed.
        /// </summary>
        private const int MAX_BOOTLOADER_REQUESTS = 5;
        /// <summary>
        /// BootloaderCom aborts once the failures on one packet exceed this, which is the 11th
        /// failure. The count goes back to 0 after each acknowledged packet that is not the last.
        /// </summary>
        private const int MAX_DATA_LOST_PACKETS = 10;
        private const int BMS_RESTART_TIMEOUT = 32000; // 32 seconds
        private const int BMS_DONE_TIMEOUT = 32000; // 32 seconds
        private const int BMS_DATA_TIMEOUT = 32000; // 32 seconds
        /// <summary>
        /// Loop condition of BootloaderCom, which sets it only in the BOOTLOADER_FINISHED state.
        /// </summary>
        private bool bootloaderFinished = false;
        /// <summary>
        /// Filled by ref each time BootloaderCom sends a status request to the boot address.
        /// </summary>
        private string statusString;
        /*************************************************************************************************/
        /* restartInProgress signals that the BMS is being restarted            */
        /*************************************************************************************************/
        public bool restartInProgress = false;
        /*************************************************************************************************/
        /* flag used to zero settings texbox values when the device restart            */
        /*************************************************************************************************/
        public bool restartStopSettings = false;

        #endregion

        #region Private attributes

        // Used for changing settings
        private tabData mainTabInfo;

        private bool settingsChanged = false;
        private double activeTextBoxValue;
        private int activeComboBoxValue;
        private double activeLogTextBoxOldValue;
        private double activeLogTextBoxNewValue;
        private bool settingsLogChanged = false;
        string oldPeripheralsComboBoxValue;
        private static CommonZALVATIAStuff.bmsIO regLoad_IO;
        private static CommonZALVATIAStuff.bmsIO regCharger_IO;

        public bool settingsBroadcastSelected = false;

        private string writeStatus;

        // Used for firmware update
        private bool ask;
        /// <summary>
        /// Created once in the constructor and kept for reuse.
        /// </summary>
        private OpenFileDialog openFirmwareDialog;

        // Used for settings management
        public bool configLoadFromFile = false;
        public bool configTxBoxLoadFromFile = false;
        /// <summary>
        /// Maps each settings control name to its register entry. It is filled in the constructor,
        /// and its combo-box entries seed SettingsComboboxes.
        /// </summary>
        QuattroDictionary settingsFields;
        /// <summary>
        /// Created empty in the constructor.
        /// </summary>
        TripleDictionary1 zeroSettingsFields;

        #endregion

        #region New Events screen in Data tab specific constants

        private byte evCnt = 0;
        /// <summary>
        /// Sizes the oldTimes array in the constructor.
        /// </summary>
        private const int MAX_EVENTS_NUM = 49;
        private const int MAX_EVENTS_WINDOW = 17;

        #endregion

        #region Voltage Tab variables
        private const ushort MAX_CELL_NUM = 16;
        private const ushort MIN_CELL_NUM = 4;
        #endregion

        List<SettingsCheckerDelegate> settingsDelegatesList;
        List<String> comboboxesToCheck;

        /// <summary>
        /// Its four event-code ranges are assigned in the constructor and together cover 0x01 to
        /// 0x9B without a gap.
        /// </summary>
        private readonly eventsRangesStruct eventsRanges = new eventsRangesStruct();

        private bool settingsFetchFromBmsStoped = false;


        private float[] cellBuffer;
        private ushort firstCellOffset;
        public byte lastEventLabelContent;
        public string labelFirmwareVersion;
        public string labelHardwareVersion;
        public string labelHardwareSerial;

        /*************************************************************************************************/
        /* These variables are needed to compare firmware version in readModbus() function and if        */
        /* on that point is given number it means that the connected BMS has OLD firmware version        */
        /* and that these new features are not compatible                                                */
        /*************************************************************************************************/
        public ushort numberFirmwareVersion = 0;
        public bool oldFirmwareFlag = false;
        public bool hideSafetyOptionsFlag = false;
        public bool hideExtCurrentSensorFlag = false;

        public double chartMinRange;
        public double chartMaxRange;

        // Used for data live reading      
        private string[] liveDataControls;
        private DateTime oldTimeRecord;
        private DateTime[] oldTimes;

        // Used for text box event trigger
        List<TextBox> textBoxList;

        // Used for setting the CultureInfo parameter for tool tip controls
        private CultureInfo toolTipCulture = new CultureInfo("en-US");

        #region BMS Stuff
        /*************************************************************************************************/
        /* REGS_TO_READ constant defines that whole reading will have 100 registers                      */
        /*************************************************************************************************/
        private const int REGS_TO_READ = 100;
        /*************************************************************************************************/
        /* TAB_REG_LENGTH constant defines how many registers is in one tab                              */
        /*************************************************************************************************/
        private const int TAB_REG_LENGTH = 100;

        /*************************************************************************************************/
        /* REGS_TO_READ constant defines how many registers to read from live registers and settings.    */
        /* Coefficient which multiplies constant bellow will define the whole number of registers to be */
        /* to read in TAB1_LIVE, TAB0_LIVE and TAB2_LIVE.                                                */
        /*************************************************************************************************/
        private const byte LiveRegistersCnt = 60;
        /// <summary>
        /// Sizes minSettingsValues and maxSettingsValues. The highest settings offset mapped in the
        /// constructor is 43, which is below this count.
        /// </summary>
        private const byte SettRegistersCnt = 50;
        private const byte RecRegistersCnt = 20;

        /*************************************************************************************************/
        /* EventRegistersCnt constant defines how many registers to read from event registers            */
        /*************************************************************************************************/
        private const byte EventRegistersCnt = 100;
        public bool wrongSettingsBroadcast = false;
        private bool hwTypeUnknownWarned = false;
        private short[] minSettingsValues;
        private short[] maxSettingsValues;
        public bool wrongSettingsTxBoxSelected = false;
        private string lastSelected_SPST_Item;
        private string lastSelected_LST_Item;
        private string lastSelected_LI_Item;
        private string lastSelected_LPC_Item;
        private string lastSelected_CD_Item;
        private string lastSelected_CST_Item;
        private string lastSelected_DSI_Item;
        /// <summary>
        /// Holds the task started at the end of the constructor.
        /// </summary>
        private Task modbusTask;
        private Task bootloaderTask;

        // Tabs displayed on main form
        private LiveDataTab liveDataWindow;
        private RecordsTab recordsWindow;
        private EventsTab eventsWindow;
        private SettingsTab settingsWindow;

        /*************************************************************************************************/
        /* three variable below for period checkings when tabs are changed                               */
        /*************************************************************************************************/
        private LiveDataTab liveDataWindow_Buf;
        private IDTab idTab;
        private bool needRestartBMS = false;
        /// <summary>
        /// Set by BtnRemoveRecords_Events_Click for the events button, only while the interface is
        /// open and settings have been read once.
        /// </summary>
        private bool needCleanEvents = false;
        /// <summary>
        /// Set by BtnRemoveRecords_Events_Click for the records button, after the records tab has
        /// been cleared locally.
        /// </summary>
        private bool needCleanRecords = false;
        private bool blockRecordsLCV = false;
        /// <summary>
        /// Volatile, so a write from one thread is not hidden by a cached value on another. The
        /// constructor sets it before starting modbusTask, and BootloaderCom sets it again both
        /// when it finishes and when no done signal arrives.
        /// </summary>
        private volatile bool isTaskRunning;
        private bool needUpdateFirmwareLabel = false;  //it will handle if the hardware lable or firmware version does not exist
        /// <summary>
        /// All four register buffers are sized REGS_TO_READ (100) in the constructor.
        /// </summary>
        private ushort[] rxBuffer;
        private ushort[] rxBuffer_local;
        private ushort[] logRxBuffer;
        private ushort[] txBuffer;
        private uint lastKnownFwVer = 0;
        private ushort lastKnownHwVer = 0;
        private ushort lastKnownHwType = 0;
        private ushort lastKnownCurrentSensor = 0;
        private byte bmsTypeCnt = 0;

        private List<string> activeSettingsFields;
        private int tickToRefreshInactiveTabs;
        private int tabToRead;
        private DateTime startTime;
        private ushort tabStartAddr;
        private ushort tabRegs;
        private byte[] events;
        /// <summary>
        /// BtnRemoveRecords_Events_Click requires this to be true as well as an open interface
        /// before it clears anything.
        /// </summary>
        private bool firstSettingsRead;
        private string dataStringToFile;
        private bool isNewStringNeeded;
        /*************************************************************************************************/
        /* BMS ID - serial number reserved here we will compare last 6 numbers because they are critical */
        /*************************************************************************************************/
        private string bmsID_last6;
        /// <summary>
        /// Holds the code of the "System Started" entry of eventMessage, cast to a byte in the
        /// constructor.
        /// </summary>
        private byte bmsStartedEvent = 0;
        /// <summary>
        /// One list per I/O line, each starting empty.
        /// </summary>
        private List<KeyValuePair<string, RegisterQuattro>> aido1YellowList = new List<KeyValuePair<string, RegisterQuattro>>();
        private List<KeyValuePair<string, RegisterQuattro>> aido2YellowList = new List<KeyValuePair<string, RegisterQuattro>>();
        private List<KeyValuePair<string, RegisterQuattro>> dido1YellowList = new List<KeyValuePair<string, RegisterQuattro>>();
        private List<KeyValuePair<string, RegisterQuattro>> dido2YellowList = new List<KeyValuePair<string, RegisterQuattro>>();
        private List<KeyValuePair<string, RegisterQuattro>> aiho1YellowList = new List<KeyValuePair<string, RegisterQuattro>>();
        private List<KeyValuePair<string, RegisterQuattro>> aiho2YellowList = new List<KeyValuePair<string, RegisterQuattro>>();
        /// <summary>
        /// Six slots, the same count as the ioInputs names used in the constructor.
        /// </summary>
        private string[] ioUsingState = new string[6];

        #endregion
        #region Data Log variables

        /*************************************************************************************************/
        /* dTimerDateTime is timer for Date and time GUI updating                        */
        /*************************************************************************************************/
        private System.Windows.Threading.DispatcherTimer dTimerDateTime;

        /*************************************************************************************************/
        /* blinkTimer is WindowsPresentaion timer which goal is to blink controls occasionaly            */
        /*************************************************************************************************/
        private System.Windows.Threading.DispatcherTimer blinkTimer;

        /*************************************************************************************************/
        /* dGUITimer is GUI timer from Windows.Forms library which has specificaly purporse to set       */
        /* change backColour on logging labels if some checking occures. Because of GUI-freezing's       */
        /* reason it was neccessary to use Windows.Forms library timer in WindowsPresentaion solution    */
        /*************************************************************************************************/
        private System.Windows.Forms.Timer dGUITimer;

        /*************************************************************************************************/
        /* blinkDelay is variable which holds number of blinking for blinking controls as ControlArr     */
        /*************************************************************************************************/
        private int blinkDelay;

        /*************************************************************************************************/
        /* blinkTextBox is for special purpose where a textBox need to be blinked when writing to BMS    */
        /*************************************************************************************************/
        private TextBox blinkTextBox;

        /*************************************************************************************************/
        /* oldBoxValue is for special defferances compare when wiring to BMS                             */
        /*************************************************************************************************/
        private double oldBoxValue = 0;
        /*************************************************************************************************/
        /* cultInfo used for current culture applied to log file and GUI                                 */
        /*************************************************************************************************/
        private CultureInfo cultInfo;
        

        /*************************************************************************************************/
        /* deviceManagerAdded is flag which is set when device is added to the device manager            */
        /*************************************************************************************************/
        private bool deviceManagerAdded = false;

        /*************************************************************************************************/
        /* picture is a varible for column used in DataViewGrid for displaying pictures in the grid      */
        /*************************************************************************************************/
        private DataGridViewImageColumn picture;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private DataGridViewTextBoxColumn eventCode;
        private DataGridViewTextBoxColumn description;
        private DataGridViewTextBoxColumn value;

        #endregion

        #region Data to log

        /// <summary>
        /// Created in the constructor.
        /// </summary>
        private Logger dataLog;

        #endregion

        #region Cell View variables

        bool[] exceptionCaught = new bool[] { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false };

        #endregion

        /// <summary>
        /// Nine brushes.
        /// </summary>
        private List<SolidColorBrush> seriesColors = new List<SolidColorBrush>()
        {
            Brushes.Blue, Brushes.GreenYellow, Brushes.Red, Brushes.Gold, Brushes.Magenta, Brushes.Brown, Brushes.Chocolate, Brushes.Coral, Brushes.DimGray
        };

        /// <summary>
        /// Builds all UI-side state before the background task starts, so the task never sees
        /// missing buffers, tabs or drivers.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because the controls passed to CommunicationInterface and touched by
            // the Prepare methods are created here.
            InitializeComponent();

            // Eight I/O choices, where each AIHO line has an active-low and an active-high entry.
            // After "Discharge FET" (code 0) in cbLoadSwitchType they get codes 1 to 8: AIDO1 is 1
            // and "AIHO2 Active High" is 8.
            string[] ioItems = { "AIDO1", "AIDO2", "DIDO1", "DIDO2", "AIHO1 Active Low", "AIHO1 Active High", "AIHO2 Active Low", "AIHO2 Active High" };
            // Six input names without a level choice, used where only an input line is picked
            // (wake-up and charger detection).
            string[] ioInputs = { "AIDO1", "AIDO2", "DIDO1", "DIDO2", "AIHO1", "AIHO2" };

            // Settings register map: offset from register 300, register count, display factor,
            // header in a saved settings file, decimals shown and, for combo boxes, their items.
            settingsFields = new QuattroDictionary();
            // Offset 0 means register 300 itself, with one register, factor 1000 and two decimals.
            // Offsets are not contiguous: 5, 9 to 11 and 21 to 26 get no entry.
            settingsFields.Add("txtFullCharVolt", 0, 1, 1000, "Fully Charged Cell Voltage (V)", 2);
            settingsFields.Add("txtFullDischVolt", 1, 1, 1000, "Fully Discharged Cell Voltage (V)", 2);
            settingsFields.Add("txtFastChargingCur", 2, 1, 1, "Fast Charging Current (A)", 0);
            settingsFields.Add("txtEarlyBalanThresh", 3, 1, 1000, "Early Balancing Threshold (V)", 2);
            settingsFields.Add("txtChargeFinCur", 4, 1, 1000, "Charge Finished Current (A)", 2);
            settingsFields.Add("txtBattCapacity", 6, 1, 100, "Battery Capacity (Ah)", 1);
            settingsFields.Add("txtNumSeriesCells", 7, 1, 1, "Number of Cells in Series", 0);
            settingsFields.Add("txtAllowDisbalace", 8, 1, 1, "Allowed Disbalance (mV)", 0);
            // Codes start at the value of distanceUnit.METERS, and each following unit gets the
            // next code.
            settingsFields.Add("cbDisplayDistanceUnit", 14, 1, 1, "Distance Unit", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(new ObservableDisableableDictionary(), (int)distanceUnit.METERS, "Meters", "Kilometers", "Feet", "Miles", "Yards"));
            // The only two-register field, so it spans offsets 12 and 13. That is why offset 13
            // has no entry of its own.
            settingsFields.Add("txtDisplayPulsesPerUnit", 12, 2, 1, "Pulses per Distance Unit", 0);
            settingsFields.Add("txtOverVoltCutOff", 15, 1, 1000, "Over-Voltage Cutoff (V)", 2);
            settingsFields.Add("txtUnderVoltCutOff", 16, 1, 1000, "Under-Voltage Cutoff (V)", 2);
            settingsFields.Add("txtDischOverCurCutOff", 17, 1, 1, "Discharging Over-Current Cutoff (A)", 0);
            settingsFields.Add("txtCharOverCurCutOff", 18, 1, 1, "Charging Over-Current Cutoff (A)", 0);
            settingsFields.Add("txtOverHeatCutOff", 19, 1, 1, "Over-Heat Cutoff (C)", 0);
            settingsFields.Add("txtLowTempCutOff", 20, 1, 1, "Low Temperature Cutoff (C)", 0);
            // Seven sensor types with codes 0 to 6.
            settingsFields.Add("cbExtCurrentSensorType", 27, 1, 1, "External Current Sensor Type", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(new ObservableDisableableDictionary(), 0, "DHAB S/133 (75A/750A)", "ECS-50 (125A)", "ECS-100 (250A)", "ECS-150 (375A)", "ECS-200 (500A)", "ECS-240 (600A)", "ECS-250 (625A)"));
            // The header is empty.
            settingsFields.Add("txtNewSOC", 28, 1, 1, "", 0);
            // A check box, which gets no combo items and so stays out of SettingsComboboxes.
            settingsFields.Add("chBoxSafetyOptions", 29, 1, 1, "Safety Options", 0);
            settingsFields.Add("cbChargerTypes", 30, 1, 1, "Charger Type", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(new ObservableDisableableDictionary(), 0, "Variable", "Generic CC/CV", "CAN"));
            // The nested calls add "Discharge FET" as code 0 and then the eight ioItems as codes 1
            // to 8, all in one dictionary.
            settingsFields.Add("cbLoadSwitchType", 31, 1, 1, "Load Switch Type", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(AddComboItems(new ObservableDisableableDictionary(), 0, "Discharge FET"), 1, ioItems));
            settingsFields.Add("txtAutoRecovery", 32, 1, 1, "Automatic Recovery", 0);
            // "Charge FET" is code 1 and the ioItems follow as 2 to 9, so code 0 has no item in
            // this box.
            settingsFields.Add("cbChargerSwitchType", 33, 1, 1, "Charger Switch Type", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(AddComboItems(new ObservableDisableableDictionary(), 1, "Charge FET"), 2, ioItems));
            // "Disabled" is code 0 and the six inputs take codes 1 to 6.
            settingsFields.Add("cbLoadWakeup", 34, 1, 1, "Load Wake-up Input", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(AddComboItems(new ObservableDisableableDictionary(), 0, "Disabled"), 1, ioInputs));
            // "Internal" is code 1 and the inputs take codes 2 to 7, so code 0 has no item here.
            settingsFields.Add("cbChargerDetection", 35, 1, 1, "Charger Detection Input", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(AddComboItems(new ObservableDisableableDictionary(), 1, "Internal"), 2, ioInputs));
            settingsFields.Add("cbDisplaySpeedSensorInput", 36, 1, 1, "Speed Sensor Input", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(new ObservableDisableableDictionary(), 0, "Disabled", "DIDO1", "DIDO2"));
            // Three nested calls: "Disabled" is 0, "Discharge FET" is 2 and the ioItems are 3 to
            // 10. Code 1 has no item.
            settingsFields.Add("cbLoadPrecharge", 37, 1, 1, "Load Pre-charge", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(AddComboItems(AddComboItems(new ObservableDisableableDictionary(), 0, "Disabled"), 2, "Discharge FET"), 3, ioItems));
            // Eight durations with codes 0 to 7 in list order, so "1.0 s" is code 3.
            settingsFields.Add("cbLoadPrechargeDuration", 38, 1, 1, "Load Pre-charge Duration", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(new ObservableDisableableDictionary(), 0, "0.1 s", "0.2 s", "0.5 s", "1.0 s", "2.0 s", "3.0 s", "4.0 s", "5.0 s"));
            settingsFields.Add("cbTemperatureSensorType", 39, 1, 1, "Temperature Sensor Type", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(new ObservableDisableableDictionary(), 0, "Dual 10K NTC Sensor", "Multipoint Active Sensor"));
            // "Dual Port" is code 0 and "Single Port" is code 1.
            settingsFields.Add("cbMode", 40, 1, 1, "Operation Mode", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(new ObservableDisableableDictionary(), 0, "Dual Port", "Single Port"));
            // "Internal FET" is 0 and the ioItems are 1 to 8, the same numbering as
            // cbLoadSwitchType.
            settingsFields.Add("cbSinglePortST", 41, 1, 1, "Single Port Switch Type", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(AddComboItems(new ObservableDisableableDictionary(), 0, "Internal FET"), 1, ioItems));
            // "Disabled" is code 0 and the periods follow as codes 1 to 7.
            settingsFields.Add("cbDisplayBroadcast", 42, 1, 1, "Display Broadcast Period", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(new ObservableDisableableDictionary(), 0, "Disabled", "0.1 s", "0.2 s", "0.5 s", "1.0 s", "2.0 s", "5.0 s", "10.0 s"));
            settingsFields.Add("cbDisplayProtocol", 43, 1, 1, "Display Protocol", 0, comboBoxState_e.ValueNotSet,
                AddComboItems(new ObservableDisableableDictionary(), 0, "CA V3", "ASCII", "SOC BAR"));

            zeroSettingsFields = new TripleDictionary1();
            // Maps each combo box's control name to the startRegister of its settings entry.
            SettingsComboboxes = new Dictionary<string, int>();
            foreach (KeyValuePair<string, RegisterQuattro> field in settingsFields)
            {
                // Only entries built with combo items pass this check, so the text boxes and the
                // check box are left out.
                if (field.Value.comboBoxItems != null)
                {
                    SettingsComboboxes.Add(field.Key, field.Value.startRegister);
                }
            }
            // The combo boxes bind their items to the *Property getters of this window.
            DataContext = this;

            // The Tx and Rx text boxes and the two status labels are handed over so the interface
            // can show traffic and connection state.
            bmsInterface = new CommunicationInterface(tBoxTx, tBoxRx, ref lblComStatus, ref lblOnlineStatus);
            // Each driver receives the same interface by ref.
            modbusDriver = new Modbus(ref bmsInterface);
            zalvatiaDriver = new ZalvatiaProtocol(ref bmsInterface);
            ener = new EnerBus(ref bmsInterface);

            liveDataWindow = new LiveDataTab();
            liveDataWindow_Buf = liveDataWindow;
            recordsWindow = new RecordsTab();
            eventsWindow = new EventsTab();
            settingsWindow = new SettingsTab();
            idTab = new IDTab();

            // Sized REGS_TO_READ, which is 100 registers.
            rxBuffer = new ushort[REGS_TO_READ];
            rxBuffer_local = new ushort[REGS_TO_READ];
            logRxBuffer = new ushort[REGS_TO_READ];
            txBuffer = new ushort[REGS_TO_READ];
            minSettingsValues = new short[SettRegistersCnt];
            maxSettingsValues = new short[SettRegistersCnt];
            // Starts with a single byte.
            events = new byte[1];
            oldTimes = new DateTime[MAX_EVENTS_NUM];
            activeSettingsFields = new List<string>();
            comboboxesToCheck = new List<string>();
            textBoxList = new List<TextBox>();

            // Each range is inclusive. For example, code 0x45 lies between 0x31 and 0x60, so it
            // falls in the warning range.
            eventsRanges.fault = new EventRangeMinMax(0x01, 0x30);
            eventsRanges.warning = new EventRangeMinMax(0x31, 0x60);
            eventsRanges.information = new EventRangeMinMax(0x61, 0x8F);
            eventsRanges.onlineStatus = new EventRangeMinMax(0x90, 0x9B);

            dataLog = new Logger();
            // Captured once here, so a later change to the thread culture does not reach cultInfo.
            cultInfo = CultureInfo.CurrentCulture;
            openFirmwareDialog = new OpenFileDialog();
            // Starts true.
            ask = true;
            // After the unit restarts, this event makes the events be read in full again.
            bmsStartedEvent = (byte)eventMessage["System Started"];

            // The record and event grids and tables are prepared before the timers start.
            PrepareDgvRecords();
            PrepareTableRecords();
            PrepareDgvEvents();
            PrepareTableEvents();
            EnableEventsTxtCb();

            // Each timer is created and then handed to its Init method.
            dTimerDateTime = new DispatcherTimer();
            InitClockTimer(dTimerDateTime);
            blinkTimer = new DispatcherTimer();
            InitBlinkTimer(blinkTimer);
            dGUITimer = new System.Windows.Forms.Timer();
            InitGUITimer(dGUITimer);

            // Set before the task starts, so the task sees true from its first check.
            isTaskRunning = true;
            // Task.Factory.StartNew queues ModbusCommunication on the thread pool, and the
            // constructor returns without waiting for it.
            modbusTask = Task.Factory.StartNew(() => { ModbusCommunication(); });
        }

        /// <summary>
        /// Adds the items of a settings combo box in the order given. Their codes, the values the unit
        /// keeps in the register, count up from firstCode.
        /// </summary>
        private static ObservableDisableableDictionary AddComboItems(ObservableDisableableDictionary items, int firstCode, params string[] keys)
        {
            // firstCode++ is a post-increment, so the first key gets firstCode itself. Every item
            // is created enabled and tied to bmsIO.UNKNOWN.
            foreach (string key in keys)
            {
                items.Add(key, new CommonZALVATIAStuff.ZalvatiaComboBoxItem(firstCode++, true, CommonZALVATIAStuff.bmsIO.UNKNOWN));
            }
            // Returns the same dictionary it was given, which is what lets the constructor nest
            // calls to number a leading item apart from the rest.
            return items;
        }

        #region Functions

        #region Functions for serial firmware uploading
        /// <summary>
        /// Returns all maxChunkCount buffers, each maxChunkSize long, whatever the file size.
        /// realCount gives the number of chunks used and lastChunkSize the byte count of the final
        /// one. For a 300-byte file with 128-byte chunks, chunks 0 and 1 fill, chunk 2 ends after
        /// 44 bytes, and the method sets realCount 3 and lastChunkSize 44.
        /// </summary>
        private byte[][] GetFileInChunks(string fileName, int maxChunkSize, int maxChunkCount, ref int realCount, ref int lastChunkSize)
        {
            int chunkCount = 0, dataLength = 0;
            byte[][] data = new byte[maxChunkCount][];

            // Every buffer is allocated before reading starts, which is 131072 bytes with 128 *
            // 1024 limits.
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = new byte[maxChunkSize];
            }

            try
            {
                // File.OpenRead throws if the file is missing; the catch below shows the message
                // and the chunk array is still returned, with realCount and lastChunkSize left as
                // the caller passed them. The file is opened for reading only, so a read-only
                // file or one another program is reading can be used.
                using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
                {
                    // Reading starts from the first byte of the file.
                    reader.BaseStream.Position = 0;
                    // The outer while runs only once in the usual case, because the inner loops
                    // break out as soon as the stream is fully read. A file larger than
                    // maxChunkCount * maxChunkSize comes back here with every chunk filled and is
                    // refused, rather than read again from chunk 0 over the data already read.
                    while (reader.BaseStream.Position != reader.BaseStream.Length)
                    {
                        if (chunkCount == maxChunkCount)
                        {
                            throw new IOException("The firmware file is larger than " + (maxChunkCount * maxChunkSize) + " bytes.");
                        }
                        // Restarts at chunk 0 on each pass of the outer loop.
                        for (chunkCount = 0; chunkCount < maxChunkCount; chunkCount++)
                        {
                            for (dataLength = 0; dataLength < maxChunkSize; dataLength++)
                            {
                                data[chunkCount][dataLength] = reader.ReadByte();
                                // Checked after each byte, so dataLength + 1 is the number of
                                // bytes in this chunk. A file of exactly 256 bytes ends at
                                // dataLength 127 of chunk 1, which gives lastChunkSize 128 and
                                // realCount 2.
                                if (reader.BaseStream.Position == reader.BaseStream.Length)
                                {
                                    lastChunkSize = dataLength + 1;
                                    break;
                                }
                            }
                            // Repeats the end test to leave the chunk loop as well, assigning the
                            // same lastChunkSize again.
                            if (reader.BaseStream.Position == reader.BaseStream.Length)
                            {
                                lastChunkSize = dataLength + 1;
                                break;
                            }
                        }
                    }

                    // chunkCount is the index of the last chunk read, so one is added. An empty
                    // file skips the loop, which sets realCount to 1 and leaves lastChunkSize as
                    // the caller passed it.
                    realCount = chunkCount + 1;
                }
            }
            catch (Exception ex)
            {
                // The oversize IOException lands here too, before realCount is set.
                MessageBox.Show(ex.Message, "Warning...");
            }

            return data;
        }

        /// <summary>
        /// Runs the update as a chain of states: UPDATE_REQ, WAIT_FOR_RESTART, SEND_DATA,
        /// WAIT_FOR_DONE and BOOTLOADER_FINISHED. Every element of dataToSend is sent as one
        /// packet, so its Length must equal the number of packets, and the last element is cut to
        /// lastPackLength. The states touch controls only through the dispatcher, and each pass of
        /// the while loop runs one state.
        /// </summary>
        private void BootloaderCom(byte[][] dataToSend, int lastPackLength)
        {
            bool errorHandler = false;
            int requestCounter = 0;
            string errorState = "UPDATE_REQ";
            int packetCounter = 0;
            int errorPackets = 0;
            bool answer = false;

            // BeginInvoke returns at once. The 10 ms sleep gives the UI thread a short lead, but
            // it does not wait for SetFirmwareMode to finish.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SetFirmwareMode(this, (byte)updateMode.ON);
            }));
            Thread.Sleep(10);
            // True from before the lock is requested until just before Monitor.Pulse, so it covers
            // both the wait for the interface and the whole update.
            needInterface = true;
            lock (_interfaceLocker)
            {
                // The loop runs until the finished state is reached or any state raises
                // errorHandler. An exception ends it too: the catch waits, leaves update mode and
                // raises errorHandler, so a link that keeps failing does not hold the lock.
                while ((bootloaderFinished == false) && (errorHandler == false))
                {
                    try
                    {
                        switch (errorState)
                        {
                            case "UPDATE_REQ":
                                // A 2000 ms read timeout for the restart request. The break here
                                // leaves only the switch, and the loop then stops on errorHandler.
                                if (bmsInterface.SetReadTimeout(2000) == CommunicationInterface.e_operationStatus.IOException)
                                {
                                    errorHandler = true;
                                    break;
                                }
                                // A failed restart request stays in UPDATE_REQ and counts toward
                                // MAX_BOOTLOADER_REQUESTS, while a success resets the count.
                                if (modbusDriver.SendFcRestart(CommonZALVATIAStuff.CommonConstants.MODBUS_SLAVE_ADDR, 1, 5) == false)
                                {
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        SetInformation("Requesting For Update", 0, dataToSend.Length);
                                    }));
                                    errorState = "UPDATE_REQ";
                                    requestCounter++;
                                }
                                else
                                {
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        SetInformation("Requesting For Update", 0, dataToSend.Length);
                                    }));
                                    errorState = "WAIT_FOR_RESTART";
                                    requestCounter = 0;
                                }
                                // With five failed requests in a row, the fifth pass ends here. A
                                // status request then goes to the boot address, and errorHandler
                                // stays true whatever it returns.
                                if (requestCounter >= MAX_BOOTLOADER_REQUESTS)
                                {
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        SetInformation("No Answer To Request", 0, dataToSend.Length);
                                    }));
                                    errorHandler = true;
                                    requestCounter = 0;
                                    if (zalvatiaDriver.SendStatusReq(CommonZALVATIAStuff.CommonConstants.BOOT_SLAVE_ADDR, ref statusString) == false)
                                        errorHandler = true;
                                }
                                break;
                            case "WAIT_FOR_RESTART":
                                // The && short-circuits, so the ready response (2000 ms) is
                                // awaited only after a firmware-started response arrives within
                                // 4000 ms.
                                if ((zalvatiaDriver.GetFWStartedResponse(4000) == true) && (zalvatiaDriver.GetReadyResponse(2000) == true))
                                {
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        SetInformation("Waiting For BMS Restart", 0, dataToSend.Length);
                                    }));
                                    errorState = "SEND_DATA";
                                    // Data packets are then read with a shorter 1000 ms timeout.
                                    if (bmsInterface.SetReadTimeout(1000) == CommunicationInterface.e_operationStatus.IOException)
                                    {
                                        errorHandler = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        SetInformation("No BMS Ready Signal", 0, dataToSend.Length);
                                    }));
                                    errorHandler = true;
                                    zalvatiaDriver.SendStatusReq(CommonZALVATIAStuff.CommonConstants.BOOT_SLAVE_ADDR, ref statusString);
                                }
                                break;
                            case "SEND_DATA":
                                // Only the last index, Length - 1, is resized. Array.Resize puts a
                                // new array of lastPackLength bytes into that slot, so 44 real
                                // bytes are sent instead of a 128-byte buffer.
                                if (packetCounter >= (dataToSend.Length - 1))
                                {
                                    Array.Resize(ref dataToSend[packetCounter], lastPackLength);
                                }
                                // Flashes the Tx box for about 20 ms. Send is the highest
                                // dispatcher priority, so these colour changes run ahead of other
                                // queued UI work.
                                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                                {
                                    tBoxTx.Background = Brushes.LimeGreen;
                                }));
                                Thread.Sleep(20);
                                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                                {
                                    tBoxTx.Background = Brushes.DarkGreen;
                                }));
                                // The packet number sent is 1-based (packetCounter + 1), together
                                // with the total packet count.
                                answer = zalvatiaDriver.SendFirmData(CommonZALVATIAStuff.CommonConstants.BOOT_SLAVE_ADDR, dataToSend[packetCounter], dataToSend.Length, packetCounter + 1, tBoxTx, tBoxRx);
                                // A success on any packet but the last moves to the next one and
                                // clears errorPackets.
                                if ((answer == true) && (packetCounter < (dataToSend.Length - 1)))
                                {
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        SetInformation("Sending Data", packetCounter, dataToSend.Length);
                                    }));
                                    packetCounter++;
                                    errorState = "SEND_DATA";
                                    errorPackets = 0;
                                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                                    {
                                        tBoxRx.Background = Brushes.LimeGreen;
                                    }));
                                    Thread.Sleep(20);
                                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                                    {
                                        tBoxRx.Background = Brushes.DarkGreen;
                                    }));
                                }
                                else if (answer == false)
                                {
                                    errorPackets++;
                                    if (errorPackets > MAX_DATA_LOST_PACKETS)
                                    {
                                        Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            // A total of 0 makes SetInformation reset the progress
                                            // bar to its minimum.
                                            SetInformation("No Answer To Data Packet", packetCounter, 0);
                                        }));
                                        errorHandler = true;
                                        zalvatiaDriver.SendStatusReq(CommonZALVATIAStuff.CommonConstants.BOOT_SLAVE_ADDR, ref statusString);
                                    }
                                }
                                else if (packetCounter >= (dataToSend.Length - 1))
                                {
                                    errorState = "WAIT_FOR_DONE";
                                }
                                break;
                            case "WAIT_FOR_DONE":
                                // The unit has 1000 ms to report that it is done. On failure no
                                // status text is posted, but isTaskRunning is still set back to
                                // true.
                                if (zalvatiaDriver.GetDoneResponse(1000) == true)
                                {
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        SetInformation("Waiting For Done Signal From BMS", dataToSend.Length, dataToSend.Length);
                                    }));
                                    errorState = "BOOTLOADER_FINISHED";
                                }
                                else
                                {
                                    errorHandler = true;
                                    isTaskRunning = true;
                                    zalvatiaDriver.SendStatusReq(CommonZALVATIAStuff.CommonConstants.BOOT_SLAVE_ADDR, ref statusString);
                                }
                                break;
                            case "BOOTLOADER_FINISHED":
                                // Setting this ends the loop after the current pass.
                                bootloaderFinished = true;
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    SetInformation("Firmware update succesfully finished!", dataToSend.Length, dataToSend.Length);
                                }));
                                isTaskRunning = true;
                                // The one-second pause, taken while still holding the lock, keeps
                                // the success text on screen before "Idle" replaces it.
                                Thread.Sleep(1000);
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    SetInformation("Idle", 0, dataToSend.Length);
                                }));
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    SetFirmwareMode(this, (byte)updateMode.OFF);
                                }));
                                break;
                        }
                        // Any failing state leaves update mode through the dispatcher. The loop
                        // condition then ends the loop.
                        if (errorHandler == true)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                SetFirmwareMode(this, (byte)updateMode.OFF);
                            }));
                        }
                    }
                    catch
                    {
                        Thread.Sleep(100);
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SetFirmwareMode(this, (byte)updateMode.OFF);
                        }));
                        errorHandler = true;
                    }
                }
                // Restores the 1000 ms read timeout whatever the outcome, since UPDATE_REQ had set
                // 2000 ms. The result is ignored.
                bmsInterface.SetReadTimeout(1000);
                needInterface = false;
                // Called inside the lock, as Monitor.Pulse requires. It wakes one thread waiting
                // on _interfaceLocker, if there is one.
                Monitor.Pulse(_interfaceLocker);
            }
        }

        /// <summary>
        /// Safe to call from BootloaderCom's thread, because every control change is posted through
        /// the control's dispatcher. Progress is curPack / totPacks * 100, clamped to 0 to 100 and
        /// truncated: 37 of 120 gives 30.83, which shows as 30.
        /// </summary>
        private void SetInformation(string infoString, int curPack, int totPacks)
        {
            lblBootloaderStatus.Dispatcher.BeginInvoke(new Action(() =>
            {
                lblBootloaderStatus.Content = "Status: " + infoString;
            }));
            // A totPacks of 0 skips the division and puts the bar back to its minimum.
            if (totPacks != 0)
            {
                float barValue = (float)curPack / (float)totPacks * 100.0f;
                if (barValue > 100.0f)
                {
                    barValue = 100.0f;
                }
                else if (barValue < 0.0f)
                {
                    barValue = 0.0f;
                }
                pBarBootloaderStatus.Dispatcher.BeginInvoke(new Action(() =>
                {
                    pBarBootloaderStatus.Value = (int)barValue;
                }));
            }
            else
            {
                pBarBootloaderStatus.Dispatcher.BeginInvoke(new Action(() =>
                {
                    pBarBootloaderStatus.Value = pBarBootloaderStatus.Minimum;
                }));
            }
        }

        /// <summary>
        /// Touches controls directly, so it must run on the UI thread, which is why BootloaderCom
        /// reaches it through Dispatcher.BeginInvoke. Both branches switch the same eleven buttons,
        /// and the off branch also re-enables the two logging controls.
        /// </summary>
        private void SetUpdateMode(bool isEabledUpdate)
        {
            if (isEabledUpdate)
            {
                updateInProgress = true;
                btnUpdateFirmware.IsEnabled = false;
                btnResetBMS.IsEnabled = false;
                btnLoadSett0.IsEnabled = false;
                btnSaveSett0.IsEnabled = false;
                btnUploadSett3.IsEnabled = false;
                btnStartLog.IsEnabled = false;
                btnUploadSett2.IsEnabled = false;
                btnUploadSett1.IsEnabled = false;
                btnUploadSett0.IsEnabled = false;
                btnRemoveRecords.IsEnabled = false;
                btnRemoveEvents.IsEnabled = false;
                // The status and firmware texts set here are not restored by the off branch.
                lblOnlineStatus.Content= " In Bootloader";
                lblFirmwareVersion.Text = "-- --";

                grpBoxFwVersionNote.Visibility = System.Windows.Visibility.Hidden;   
                lblLogging.IsEnabled = false;
                txtLogStatus.IsEnabled = false;

                // Called last in both branches, after the controls are switched.
                InitAfterBmsConnected();
            }
            else
            {          
                btnUpdateFirmware.IsEnabled = true;
                btnResetBMS.IsEnabled = true;
                btnLoadSett0.IsEnabled = true;
                btnSaveSett0.IsEnabled = true;
                btnUploadSett3.IsEnabled = true;
                btnStartLog.IsEnabled = true;
                btnUploadSett2.IsEnabled = true;
                btnUploadSett1.IsEnabled = true;
                btnUploadSett0.IsEnabled = true;
                btnRemoveRecords.IsEnabled = true;
                btnRemoveEvents.IsEnabled = true;
                lblLogging.IsEnabled = true;
                txtLogStatus.IsEnabled = true;

                InitAfterBmsConnected();
            }
        }
        /// <summary>
        /// Maps updateMode.ON and updateMode.OFF to SetUpdateMode. Any other byte does nothing.
        /// </summary>
        private void SetFirmwareMode(Window mainForm, byte mode)
        {
            switch (mode)
            {
                case (byte)updateMode.OFF:
                    SetUpdateMode(false);
                    break;
                case (byte)updateMode.ON:
                    SetUpdateMode(true);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Starts the Windows Device Manager console through Process.Start and returns without
        /// waiting for it.
        /// </summary>
        void LblComStatus_Click(object sender, EventArgs e)
        {
            // Display the Device Driver Info window 
            System.Diagnostics.Process.Start("devmgmt.msc");
        }
        /// <summary>
        /// Selects tab index 1. Handled stops the mouse event from routing further, so no parent
        /// element also reacts to the click.
        /// </summary>
        void LastEventClick(object sender, MouseButtonEventArgs e)
        {
            tConMainNew.SelectedIndex = 1;
            e.Handled = true;
        }

        /// <summary>
        /// Selects tab index 7.
        /// </summary>
        void LblScadaName_Click(object sender, MouseButtonEventArgs e)
        {
            tConMainNew.SelectedIndex = 7;
        }

        /// <summary>
        /// Selects tab index 6.
        /// </summary>
        void LblLogging_Click(object sender, EventArgs e)
        {
            tConMainNew.SelectedIndex = 6;
        }
        /// <summary>
        /// One handler for both clear buttons, told apart by the button's Name. Nothing is cleared
        /// unless the interface is open and settings have been read once.
        /// </summary>
        private void BtnRemoveRecords_Events_Click(object sender, RoutedEventArgs e)
        {
            Button senderBtn = (Button)sender;

            if (bmsInterface.isOpen && firstSettingsRead)
            {
                try
                {
                    switch (senderBtn.Name)
                    {
                        case "btnRemoveRecords":
                            {
                                // The records tab is cleared and redrawn locally before the flag
                                // is raised. If either call throws, the catch below leaves
                                // needCleanRecords unset.
                                recordsWindow.FillClearData();
                                FillRecordsWindow(recordsWindow);
                                needCleanRecords = true;
                            }
                            break;
                        case "btnRemoveEvents":
                            {
                                needCleanEvents = true;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    string exMessage = ex.Message;
                }
            }
            else
            {
                // With no valid link, the warning names the kind of data the button would have
                // cleared.
                if (senderBtn.Name == "btnRemoveRecords")
                {
                    MessageBox.Show("Communication must be valid for clearing records!", "Warning...");
                }
                else if (senderBtn.Name == "btnRemoveEvents")
                {
                    MessageBox.Show("Communication must be valid for clearing events!", "Warning...");
                }
            }
        }
        #endregion
        #endregion
    }
}
