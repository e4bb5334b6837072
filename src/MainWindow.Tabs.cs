using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Battery_Insider;

namespace Battery_Insider
{
    using CommonZALVATIAStuff;
    using System.Windows.Automation;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Row order of the records view, starting at 0.
        /// </summary>
        private enum recordRow
        {
            LAST_CLEARED = 0,
            MAX_DIS_CUR,
            MAX_CH_CUR,
            MAX_CELL_V_DIF,
            UND_V_PR_CNT,
            OV_V_PROT_CNT,
            DIS_OV_C_PROT_CNT,
            CH_OV_C_PROT_CNT,
            OV_HEAT_PROT_CNT,
            CHAR_CNT,
            FULL_CH_CNT,
            MIN_PACK_TEMP,
            MAX_PACK_TEMP,
            TOTAL_DIST
        };

        private enum settingsMode
        {
            ReadOnly,
            WriteEnebled
        };

        public enum settingsState_e
        {
            SettingsBufferEmpty,
            SettingsInBuffer,
            SettingsFilledIn,
            SettingsViewUpdated,
            SettingsChecked
        };

        struct tabData
        {
            public ushort mainTabIndex;
        }

        /// <summary>
        /// Byte values, 1 for on and 0 for off.
        /// </summary>
        private enum updateMode : byte
        {
            ON = 0x01,
            OFF = 0x00
        }
    }
    public class LiveDataTab
    {
        // total 100 regs
        // 16 visible cell voltages 
        public ushort[] cellVoltages = { 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000 };
        // 16 resistance estimated cell voltages (approximate voltage of resistance)

        public ushort[] resCellVoltages = new ushort[16];

        /// <summary>
        /// The uptime and the other two-register fields below are assembled low word first in
        /// FillData.
        /// </summary>
        public uint bmsUpTime;        //  2 regs - uptime in minutes
        public uint timeLeft;         //  2 regs - range estimation time_left [seconds] 
        public float packVoltage;     //  2 regs - pack voltage [volts]
        public float packCurrent;     //  2 regs - instantaneous current
        public ushort minCellVolt;    //  1 regs - minumum cell voltage
        public ushort maxCellVolt;    //  1 regs - maximum cell voltage
        public short ext1Temp;        //  1 regs - temperature sensor 1
        public short ext2Temp;        //  1 regs - temperature sensor 2
        public ushort distToEmpty;    //  1 regs - range estimation distance to empty [km * 100]
        public ushort reserved0;      //  1 regs - external ADC
        public uint soc;              //  2 regs - SOC 
        public volatile bool socUpdated;
        public short bmsTemp;         //  1 regs - AFE temperature
        public short reserved1;       //  1 regs
        public uint bmsOnlineStatus;  //  1 regs - 0 - first connection 
        public ushort balancingBits;  //  1 regs - Info about balancing (1 - balancing, 0 - not balancing)
        public ushort realBalancingBits;//  1 regs - Real(physical) active balancing flags - read only
        public ushort numberOfCells;    //  1 regs - Number of cells in a pack
        public float speed;           //  2 regs - speed

        public ushort[] reserved2 = new ushort[100];

        public static bool cellViewMinMaxKnown;
        public uint GetSOC() { return soc; }
        public bool GetSocUpdateStatus() { return socUpdated; }
        public void ResetSocUpdateStatus() { socUpdated = false; }
        /// <summary>
        /// Expects the 100-register live block. Cells come from registers 0..15 and resistance cell
        /// voltages from 16..31, then scalars follow in a fixed order, so moving a line shifts
        /// every later field.
        /// </summary>
        public void FillData(ushort[] rxBuffer)
        {
            int i = 0;

            for (i = 0; i < 16; i++)
            {
                cellVoltages[i] = rxBuffer[i];
            }
            for (i = 16; i < 32; i++)
            {
                resCellVoltages[i - 16] = rxBuffer[i];
            }

            // The low word comes first. Registers 0x0001 and 0x0002 give 0x00020001 = 131073
            // minutes.
            bmsUpTime = (uint)rxBuffer[i++] | ((uint)rxBuffer[i++] << 16); // uptime [minut]
            timeLeft = (uint)rxBuffer[i++] | ((uint)rxBuffer[i++] << 16); // time left in seconds
            // The two registers are joined low word first and the 32 bits are reinterpreted as an
            // IEEE-754 float, not converted as a number. The pair 0x0000, 0x4248 gives 0x42480000,
            // which reads as 50.0.
            packVoltage = BitConverter.ToSingle(BitConverter.GetBytes(rxBuffer[i++] | (rxBuffer[i++] << 16)), 0); // Pack Voltage [V]
            packCurrent = BitConverter.ToSingle(BitConverter.GetBytes(rxBuffer[i++] | (rxBuffer[i++] << 16)), 0); // Instantaneous Current [A]
            minCellVolt = rxBuffer[i++]; // minimum cell voltage [mV]
            maxCellVolt = rxBuffer[i++]; // maximum cell voltage [mV]
            // Casting to short keeps below-zero temperatures. 0xFFF6 becomes -10.
            ext1Temp = (short)rxBuffer[i++]; // External temperature sensor 1 C
            ext2Temp = (short)rxBuffer[i++]; // External temperature sensor 2 C
            distToEmpty = rxBuffer[i++]; // Estimated range left ODOMETER
            reserved0 = rxBuffer[i++]; // External ADC
            soc = (uint)rxBuffer[i++] | ((uint)rxBuffer[i++] << 16); // State of charge %


            // Set on every fill and cleared only through ResetSocUpdateStatus. It is volatile so a
            // reader on another thread sees the new value.
            socUpdated = true;

            bmsTemp = (short)rxBuffer[i++]; // AFE temperature
            reserved1 = (short)rxBuffer[i++];
            bmsOnlineStatus = rxBuffer[i++]; // Online status
            balancingBits = rxBuffer[i++]; // Active cell mask
            realBalancingBits = rxBuffer[i++]; // Active cell mask
            numberOfCells = rxBuffer[i++]; // Number of cells
            speed = BitConverter.ToSingle(BitConverter.GetBytes(rxBuffer[i++] | (rxBuffer[i++] << 16)), 0); // Scooter speed

            // After speed the index has reached 56. Registers 56..99 go into the first 44 of the
            // 100 slots of reserved2, so rxBuffer must hold at least 100 registers or this throws.
            for (i = 56; i < 100; i++)
            {
                reserved2[i - 56] = rxBuffer[i];
            }
        }
    }

    public class RecordsTab
    {
        public uint totalDist; // Total distance in km = (totalDist/100)
        public ushort maxDiscCurrent; // Maximum discharge current in A
        public ushort maxCharCurrent; // Maximum charger current in A
        public ushort maxCellVoltDif; // Maximum detected difference between cells in mV
        public ushort underVoltProtCnt; // Under Voltage Cut Off triggered [N]
        public ushort overVoltProtCnt; // Over Voltage Cut Off triggered [N]
        public ushort disOverCurProtCnt; // Discharge current Over Current Protection triggered [N]
        public ushort charOverCurProtCnt; // Charge Current Over Current Protection triggered [N]
        public ushort overheatProtCnt; // Number of times BMS was powered off due to overheat [N]
        public ushort powerReductCnt; // Number of times current reduced due to overcurrent
        public ushort chargingCnt; // Charge cycles [N]
        public ushort fullChargeCnt; // Full charges [N]
        public sbyte minPackTemp;
        public sbyte maxPackTemp;

        public DateTime lastClearedRedordsDate;
        public uint lastClearedRecordsTimeStamp;

        /// <summary>
        /// The register index where reserved0 starts. It must match the size of reserved0.
        /// </summary>
        private int recordsFieldNum = 19;

        public ushort[] reserved0 = new ushort[100 - 19];
        
        /// <summary>
        /// Expects at least 100 registers. Totals are low word first.
        /// </summary>
        public void FillData(ushort[] rxBuffer)
        {
            int i = 0;
            totalDist = (uint)rxBuffer[i++] | ((uint)rxBuffer[i++] << 16); // Total distance in km = (totalDist/100)
            maxDiscCurrent = rxBuffer[i++]; // Maximum discharge current in A
            maxCharCurrent = rxBuffer[i++]; // Maximum charger current in A
            maxCellVoltDif = rxBuffer[i++]; // Maximum detected difference between cells in mV
            underVoltProtCnt = rxBuffer[i++]; // Under Voltage Cut Off triggered [N]
            overVoltProtCnt = rxBuffer[i++]; // Over Voltage Cut Off triggered [N]
            disOverCurProtCnt = rxBuffer[i++]; // Discharge current Over Current Protection triggered [N]
            charOverCurProtCnt = rxBuffer[i++]; // Charge Current Over Current Protection triggered [N]
            overheatProtCnt = rxBuffer[i++]; // Number of times BMS was powered off due to overheat [N]
            powerReductCnt = rxBuffer[i++]; // Number of times current reduced due to overcurrent [N]
            chargingCnt = rxBuffer[i++]; // Charge cycles [N]
            fullChargeCnt = rxBuffer[i++]; // Full charges [N]
            // One register carries both temperatures: the low byte is the minimum and the high
            // byte the maximum, each signed. 0x1EF6 gives a minimum of -10 and a maximum of 30.
            minPackTemp = (sbyte)(((rxBuffer[i] & 0x00FF)));
            maxPackTemp = (sbyte)(((rxBuffer[i++] & 0xFF00) >> 8));

            // Steps over two registers, so the timestamp is read from registers 16..17.
            i += 2;

            lastClearedRecordsTimeStamp = (uint)rxBuffer[i++] | ((uint)rxBuffer[i++] << 16);

            // Registers 19..99 fill all 81 slots of reserved0. This only lines up while
            // recordsFieldNum is 19 and the array size is 100 - 19.
            for (i = recordsFieldNum; i < 100; i++)
            {
                reserved0[i - recordsFieldNum] = rxBuffer[i];
            }
        }

        /// <summary>
        /// Zeroes only the counters and temperatures. lastClearedRecordsTimeStamp,
        /// lastClearedRedordsDate and reserved0 keep their previous values.
        /// </summary>
        public void FillClearData()
        {
            totalDist = 0;
            maxDiscCurrent = 0;
            maxCharCurrent = 0;
            maxCellVoltDif = 0;
            underVoltProtCnt = 0;
            overVoltProtCnt = 0;
            disOverCurProtCnt = 0;
            charOverCurProtCnt = 0;
            overheatProtCnt = 0;
            powerReductCnt = 0;
            chargingCnt = 0;
            fullChargeCnt = 0;
            minPackTemp = 0;
            maxPackTemp = 0;
        }
    }

    public class EventsTab
    {
        /// <summary>
        /// Sized for 49 events until FillData resizes it from the received buffer length.
        /// </summary>
        public uint[] eventsLog = new uint[49];
        public uint[] eventsLogNew = new uint[49];

        public int eventCount = 0;

        public uint bmsUpTime;
        public uint bmsUpTimeNew;

        public bool eventsFullReadCompleted { get; private set; }
        public void NoteEventsFullReadPerformed() { eventsFullReadCompleted = true; }
        public void MakeNoteToFullReadEvents() { eventsFullReadCompleted = false; }

        /// <summary>
        /// The first 4 bytes are the uptime, little-endian. Each following 4-byte group is one
        /// event, also little-endian. A failure part way through is swallowed, and the entries
        /// decoded so far stay in place.
        /// </summary>
        public void FillData(byte[] eventsBuf)
        {
            int i = 0;
            int j = 0;

            try
            {
                // bms UP TIME in seconds (1 second accuracy)
                bmsUpTime = (uint)((eventsBuf[i++]) |
                                    (eventsBuf[i++] << 8) |
                                    (eventsBuf[i++] << 16) |
                                    (eventsBuf[i++] << 24));

                // event clear
                for (i = 0; i < eventsLog.Length; i++)
                {
                    eventsLog[i] = 0;
                }

                // Leaves one slot per 4-byte group after the uptime. A 200-byte buffer gives 49
                // events.
                Array.Resize(ref eventsLog, eventsBuf.Length / 4 - 1);

                for (i = 4; i < eventsBuf.Length; i += 4)
                {
                    // Byte order is little-endian. The bytes 01 00 00 80 give 0x80000001.
                    eventsLog[j++] = (UInt32)(eventsBuf[i] | (eventsBuf[i + 1] << 8) | (eventsBuf[i + 2] << 16) | (eventsBuf[i + 3] << 24));
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// The uptime is parsed outside the try block. A buffer shorter than 4 bytes therefore
        /// throws to the caller instead of being swallowed.
        /// </summary>
        public void FillNewData(byte[] eventsBuf)
        {
            int i = 0;
            int j = 0;
            eventCount = 0;
            // bms UP TIME in seconds (1 second accuracy)
            bmsUpTimeNew = (uint)((eventsBuf[i++]) |
                                (eventsBuf[i++] << 8) |
                                (eventsBuf[i++] << 16) |
                                (eventsBuf[i++] << 24));

            // This sizes the array by bytes rather than by 4-byte groups, so it is longer than
            // needed. Only the first eventCount entries hold events, and the rest stay zero.
            Array.Resize(ref eventsLogNew, eventsBuf.Length - 4);

            // event clear
            for (i = 0; i < eventsLogNew.Length; i++)
            {
                eventsLogNew[i] = 0;
            }

            try
            {
                // Starts at group 1 because group 0 is the uptime. Trailing bytes that do not make
                // a full group are ignored.
                for (i = 1; i < (eventsBuf.Length / 4); i++)
                {
                    eventsLogNew[j++] = (UInt32)(eventsBuf[i * 4] | (eventsBuf[i * 4 + 1] << 8) | (eventsBuf[i * 4 + 2] << 16) | (eventsBuf[i * 4 + 3] << 24));
                    // Counts only the events actually decoded. Callers should use this value, not
                    // eventsLogNew.Length.
                    eventCount += 1;
                }
            }
            catch
            {

            }
        }
    }

    public class SettingsTab
    {
        public ushort fullyChVolt; // Charge cut-off voltage [mV] <0-65535>
        public ushort fullyDischVolt; // Discharge cut-off voltage [mV] <0-65535>
        public ushort fastChCurrent; // Maximum (Fast) charge current [A] <0-65535>
        public ushort earlyBalanceThresh; // Balance threshold [mV] <0-65535> (if a difference found between cells > balanceTreshholdVoltage after unit did not ride for balanceTreshholdTime then unit goes to sleep cell balancing mode)
        public ushort chargeFinCur; // Charge Finished current [A] <0-65535> (used for cell balance and full charge determination)
        public ushort reserved_1;
        public ushort batteryCap; // Declared Battery Capacity [Ah] <0-65535> (Hardware current to reported current calibration, 65% of this parameter considered 100% Capacity in the BMS) [Ah]
        public ushort numOfCells; // Number of Cells in Series in a battery <12-25>
        public ushort allowDisbalance; // Allowed disbalance between balnced cells and unballanced between then due to current leakage for a long time sleep mode <0-255>
        public ushort reserved_2;
        public ushort reserved_3;
        public ushort reserved_4;
        public uint pulsePerUnit; // Pulses per distance unit [N] <0-2^32-1> (by dafault the value in km, unit selectable below, means reported distance resolution)
        public ushort distUnitName; // AUXILIARY PARAMETER - selectable 0-meters, 1-feet, 2-miles, 3-yards
        public ushort maxAllowedVolt; // Maximum absolute cell voltage allowed (for protection purposes, BMS would turn off if cell go above this threshold) [mV] <0-65535>
        public ushort minAllowedVolt; // Minimum absolute cell voltage allowed (for protection purposes, BMS would turn off if cell go below this threshold) [mV] <0-65535>
        public ushort criticalDischCur; // Minimum allowed (normal) discharge current cut off - auto reset [A] <0 - 65535>
        public ushort criticalChCur; // Minimum allowed (normal) charge current cut off - auto reset [A] <0-65535>
        public short overHeatCutOffValue; // Cutoff temperature to initiate shut down due to overheat [C] <-128 - 127>
        public short lowTempCutOffValue; // Cutoff temperature to initiate shut down HIGH if stop to charge or HIGH if stop discharge (charge will restore protection) - 
        public ushort reserved_5;
        public short reserved_6;
        public ushort reserved_7;
        public short reserved_8;
        public ushort reserved_9;
        public short reserved_10;
        public bool knownMinMax { get; private set; }
        public void SetMinMaxValid() { knownMinMax = true; }
        public void SetMinMaxInvalid() { knownMinMax = false; }

        public byte extCurrentSensorType;
        public byte reserved_11;
        public ushort newSOC;
        public byte safetyOptions;
        public byte reserved_12;
        public byte chargerType = 1;
        public byte reserved_13;
        public byte loadSwitch;
        public byte reserved_14;
        public byte autoRecovery;
        public byte reserved_15;
        public byte chargerSwitch;
        public byte reserved_16;
        public byte wakeUpPin;
        public byte reserved_17;
        public byte chargerDetectPin;
        public byte reserved_18;
        public byte speedSensorInput;
        public byte reserved_19;
        public byte prechargePin;
        public byte reserved_20;
        public byte prechargeDuration;
        public byte reserved_21;
        public byte temperatureSensorType;
        public byte reserved_22;
        public byte portMode;
        public byte reserved_23;
        public byte singlePortSwitchType;
        public byte reserved_24;
        public byte broadcastTime;
        public byte reserved_25;
        public byte protocols;
        public byte reserved_26;
        public ushort[] reserved_27 = new ushort[58];

        /// <summary>
        /// Acts only when the state is SettingsInBuffer, and then advances it to SettingsFilledIn.
        /// Repeated calls do nothing until something sets the state back.
        /// </summary>
        public void FillData(ushort[] rxBuffer)
        {
            if (MainWindow.settingsState == MainWindow.settingsState_e.SettingsInBuffer)
            {
                int i = 0;

                fullyChVolt = rxBuffer[i++];
                fullyDischVolt = rxBuffer[i++];
                fastChCurrent = rxBuffer[i++];
                earlyBalanceThresh = rxBuffer[i++];
                chargeFinCur = rxBuffer[i++];
                reserved_1 = rxBuffer[i++];
                batteryCap = rxBuffer[i++];
                numOfCells = rxBuffer[i++];
                allowDisbalance = rxBuffer[i++];
                reserved_2 = rxBuffer[i++];
                reserved_3 = rxBuffer[i++];
                reserved_4 = rxBuffer[i++];
                // The low word comes first. 0x86A0, 0x0001 give 100000.
                pulsePerUnit = (uint)rxBuffer[i++] | ((uint)rxBuffer[i++] << 16);
                distUnitName = rxBuffer[i++];
                maxAllowedVolt = rxBuffer[i++];
                minAllowedVolt = rxBuffer[i++];
                criticalDischCur = rxBuffer[i++];
                criticalChCur = rxBuffer[i++];
                // Casting to short keeps below-zero temperatures.
                overHeatCutOffValue = (short)rxBuffer[i++];
                lowTempCutOffValue = (short)rxBuffer[i++];
                reserved_5 = (ushort)(rxBuffer[i++]);
                reserved_6 = (short)rxBuffer[i++];
                reserved_7 = (ushort)(rxBuffer[i++]);
                reserved_8 = (short)rxBuffer[i++];
                reserved_9 = (ushort)(rxBuffer[i++]);
                reserved_10 = (short)rxBuffer[i++];
                // From here on each register packs one setting in the low byte, with the high byte
                // kept as a reserved value. 0x0102 gives setting 2 and reserved 1.
                extCurrentSensorType = (byte)(rxBuffer[i] & 0xFF);
                reserved_11 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                newSOC = rxBuffer[i++];
                safetyOptions = (byte)(rxBuffer[i] & 0xFF);
                reserved_12 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                chargerType = (byte)(rxBuffer[i] & 0xFF);
                reserved_13 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                loadSwitch = (byte)(rxBuffer[i] & 0xFF);
                reserved_14 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                autoRecovery = (byte)(rxBuffer[i] & 0xFF);
                reserved_15 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                chargerSwitch = (byte)(rxBuffer[i] & 0xFF);
                reserved_16 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                wakeUpPin = (byte)(rxBuffer[i] & 0xFF);
                reserved_17 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                chargerDetectPin = (byte)(rxBuffer[i] & 0xFF);
                reserved_18 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                speedSensorInput = (byte)(rxBuffer[i] & 0xFF);
                reserved_19 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                prechargePin = (byte)(rxBuffer[i] & 0xFF);
                reserved_20 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                prechargeDuration = (byte)(rxBuffer[i] & 0xFF);
                reserved_21 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                temperatureSensorType = (byte)(rxBuffer[i] & 0xFF);
                reserved_22 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                portMode = (byte)(rxBuffer[i] & 0xFF);
                reserved_23 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                singlePortSwitchType = (byte)(rxBuffer[i] & 0xFF);
                reserved_24 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                broadcastTime = (byte)(rxBuffer[i] & 0xFF);
                reserved_25 = (byte)((rxBuffer[i++] >> 8) & 0xFF);
                protocols = (byte)(rxBuffer[i] & 0xFF);
                reserved_26 = (byte)((rxBuffer[i++] >> 8) & 0xFF);

                // Registers 44..99 go into the first 56 of the 58 slots of reserved_27. The buffer
                // must hold 100 registers.
                for (i = 44; i < 100; i++)
                {
                    reserved_27[i - 44] = rxBuffer[i];
                }

                MainWindow.settingsState = MainWindow.settingsState_e.SettingsFilledIn;
            }
        }
        /// <summary>
        /// Looks up the limit in minSettingsValues at the setting's start register. Values are
        /// stored as short but read as unsigned, so -1 becomes 65535. Two-register values are low
        /// word first. Any other register count returns 0.
        /// </summary>
        public uint GetRawAllowedMin(KeyValuePair<string, RegisterQuattro> setting, ref short[] minSettingsValues)
        {
            int registerNumber = 0;
            int registerCount = 0;
            int resolution = 0;
            uint resultVal = 0;

            registerNumber = setting.Value.startRegister;
            registerCount = setting.Value.registerQuantity;
            resolution = setting.Value.registerFactor;

            switch (registerCount)
            {
                case 1:
                    if ((registerCount == 6) || (registerCount == 28))
                    {
                        resultVal = (ushort)minSettingsValues[registerNumber];
                    }
                    else
                    {
                        resultVal = (ushort)minSettingsValues[registerNumber];
                    }
                    break;
                case 2:
                    // With a low of -1 and a high of 1, the result is 0x0001FFFF = 131071.
                    resultVal = ((ushort)minSettingsValues[registerNumber] | ((uint)(ushort)minSettingsValues[registerNumber + 1] << 0x10));
                    break;
                default:
                    break;
            }
            return resultVal;
        }
        /// <summary>
        /// Mirrors GetRawAllowedMin for the upper limit. A count other than 1 or 2 returns 0, which
        /// GetPulsesPerKilometer treats as no limit.
        /// </summary>
        public uint GetRawAllowedMax(KeyValuePair<string, RegisterQuattro> setting, ref short[] maxSettingsValues)
        {
            int registerNumber = 0;
            int registerCount = 0;
            int resolution = 0;
            uint resultVal = 0;

            registerNumber = setting.Value.startRegister;
            registerCount = setting.Value.registerQuantity;
            resolution = setting.Value.registerFactor;

            switch (registerCount)
            {
                case 1:
                    if ((registerCount == 6) || (registerCount == 28))
                    {
                        resultVal = (ushort)maxSettingsValues[registerNumber] & (0xFFFFu);
                    }
                    else
                    {
                        resultVal = (ushort)maxSettingsValues[registerNumber] & (0xFFFFu);
                    }
                    break;
                case 2:
                    resultVal = (uint)((maxSettingsValues[registerNumber] & 0xFFFF) | (uint)(ushort)maxSettingsValues[registerNumber + 1] << 0x10);
                    break;
                default:
                    break;
            }
            return resultVal;
        }

        /// <summary>
        /// Scales a pulse count given per selected unit to pulses per kilometre. An unrecognised
        /// unit name returns the value unscaled. The maths runs in float, so products above about
        /// 16.7 million lose their exact low digits before rounding.
        /// </summary>
        public uint GetPulsesPerKilometer(KeyValuePair<string, RegisterQuattro> setting, ref short[] maxSettingsValues, string selectedUnit, uint temp32)
        {
            switch (selectedUnit)
            {
                case "Meters":
                    // 3 pulses per metre becomes 3000 per kilometre.
                    temp32 = (uint)Math.Round((temp32 * 1000.0f), 0, MidpointRounding.AwayFromZero);
                    break;
                case "Feet":
                    // 1 pulse per foot becomes 3280 per kilometre.
                    temp32 = (uint)Math.Round((temp32 * 3280.0f), 0, MidpointRounding.AwayFromZero);
                    break;
                case "Miles":
                    // 1609 pulses per mile becomes 999.8, which rounds to 1000 per kilometre.
                    temp32 = (uint)Math.Round((temp32 / 1.609344f), 0, MidpointRounding.AwayFromZero);
                    break;
                case "Yards":
                    // 1 pulse per yard becomes 1093 per kilometre.
                    temp32 = (uint)Math.Round((temp32 * 1093.0f), 0, MidpointRounding.AwayFromZero);
                    break;
                default:
                    break;
            }

            // The clamp applies only once limits have been marked valid. A maximum of 0 is taken
            // as no upper bound, and no minimum is applied here.
            if (knownMinMax)
            {
                uint tempMax32 = GetRawAllowedMax(setting, ref maxSettingsValues);

                if ((tempMax32 > 0) && (temp32 > tempMax32))
                    temp32 = tempMax32;
            }

            return temp32;
        }
    }
    public class IDTab
    {
        public static bmsPowerType bmsType;
        public static currentSensorType currentSensor;
        public char[] firmwareVersion = new char[20];
        /// <summary>
        /// Reads 12 characters from 6 registers starting at register 4, low byte first. 0x4241
        /// yields "AB". All 20 chars are joined, so the 8 unused slots contribute '\0' characters,
        /// or whatever an earlier call left there.
        /// </summary>
        public string GetSerialNumber(ushort[] rxBuffer)
        {
            uint j = 4;

            // hardware version
            for (int i = 0; i < 12; i++)
            {
                if ((i % 2) != 1)
                {
                    firmwareVersion[i] = (char)(rxBuffer[j] & 0x00FF);
                }
                else
                {
                    firmwareVersion[i] = (char)((rxBuffer[j] & 0xFF00) >> 8);
                    j++;
                }
            }

            return String.Join("", firmwareVersion);
        }
        public static bool deviceKnown;
        public static bool serialKnown;
        public uint fullyChVolt;

        public ushort[] reserved4 = new ushort[78];
    }
}
