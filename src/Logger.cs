/*
 * Builds and writes the text logs of the battery monitor. WriteLine appends timestamped lines to a
 * status log, and WriteCsv appends rows to a comma-separated data log. Each writer starts dropping
 * lines from the file once it reaches the size limit set through SetMaxFileSize.
 * FormSettingsString builds a block describing the device and its settings. FormLiveDataHeader and
 * FormLiveDataString build a column header and matching rows from whichever log checkboxes in a
 * Grid are ticked, and both walk those boxes in TabIndex order so the columns line up. The shared
 * customCulture gets its '.' decimal separator only inside FormSettingsString, so rows use that
 * separator only after it has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.IO;
using System.Globalization;
using System.Threading;


namespace Battery_Insider
{
    class Logger
    {

        public string liveHeader = " ";
        public string firmwareVersion = " ";
        public string hardwareVersion = " ";
        public string hardwareSerial = " ";
        public string scadaVersion = " ";

        public string dataLogFileName = " ";
        public string statusLogFileName = " ";

        /// <summary>
        /// Stored and returned through SetDataLogTimeout and GetDataLogTimeout; nothing in this
        /// class acts on it.
        /// </summary>
        int dataLogTimeout = 20;
        public IEnumerable<CheckBox> collectionLogChBox;
        /// <summary>
        /// Size limit in megabytes: both writers compare the file length against maxLogSize * 1024
        /// * 1024 bytes, so the default 10 means 10,485,760 bytes.
        /// </summary>
        int maxLogSize = 10;

        public bool enableLogging = false;

        public bool isNewLog = true;

        /// <summary>
        /// Clone gives a writable copy of the thread culture taken at construction, so the
        /// separator change in FormSettingsString alters only this copy and not the thread's own
        /// culture.
        /// </summary>
        System.Globalization.CultureInfo customCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
        /// <summary>
        /// Label tables indexed directly by raw setting values in FormSettingsString: position n is
        /// the text printed for value n, e.g. chargerType 1 prints "Generic CC/CV". A value past
        /// the end of a table throws IndexOutOfRangeException, which is not caught there.
        /// </summary>
        string[] lchargerType = new string[] { "Variable", "Generic CC/CV", "CAN" };
        string[] lchargerDet = new string[] { "Unknown", "Internal", "AIDO1", "AIDO2", "DIDO1", "DIDO2", "AIHO1", "AIHO2" };
        string[] lchargerSwitchType = new string[] { "Unknown", "Charge FET", "AIDO1", "AIDO2", "DIDO1", "DIDO2",
                                                     "AIHO1 Active Low", "AIHO1 Active High", "AIHO2 Active Low", "AIHO2 Active High"};
        string[] lloadSwitchType = new string[] { "Discharge FET", "AIDO1", "AIDO2", "DIDO1", "DIDO2",
                                                  "AIHO1 Active Low", "AIHO1 Active High", "AIHO2 Active Low", "AIHO2 Active High"};
        string[] lsingleSwitchType = new string[] { "Internal FET", "AIDO1", "AIDO2", "DIDO1", "DIDO2",
                                                    "AIHO1 Active Low", "AIHO1 Active High", "AIHO2 Active Low", "AIHO2 Active High"};
        string[] lprechargeType = new string[] { "Disabled", "Internal", "Discharge FET", "AIDO1", "AIDO2", "DIDO1", "DIDO2",
                                                 "AIHO1 Active Low", "AIHO1 Active High", "AIHO2 Active Low", "AIHO2 Active High"};
        string[] lignitionType = new string[] { "Disabled", "AIDO1", "AIDO2", "DIDO1", "DIDO2", "AIHO1", "AIHO2"};
        string[] lbmsModeType = new string[] { "Dual Port", "Single Port" };
        string[] lbmsType = new string[] { "Unknown", "Low Power", "High Power" };
        string[] lcurrSensType = new string[] { "Unknown", "Internal Shunt", "Internal HALL", "External HALL" };

        public bool isErrorLogOn = false;
        public Grid grdAllCheckBoxes;


        public bool WriteLine(string fileName, string datatoWrite)
        {
            // Length is read inside the try, so a missing file makes it throw and the method
            // returns false without creating the file; the file has to exist before the first
            // call.
            FileInfo fi = new FileInfo(fileName);
   
            try
            {
                if (fi.Length < maxLogSize * 1024 * 1024)                                                         
                {
                    using (TextWriter txtWriter = new StreamWriter(fileName, true))
                    {
                        // The local time is prefixed in the pattern year.month.day, two spaces,
                        // hour:minute:second, then three spaces before the text.
                        txtWriter.WriteLine(DateTime.Now.ToString("yyyy.MM.dd  HH:mm:ss   ") + datatoWrite);
                        return true;
                    }
                }
                else
                {
                    // At or above the limit, the whole file is read, its first line is dropped and
                    // the rest is written back before appending. The file then stays near the
                    // limit by shedding one line per write instead of growing.
                    string[] arrLine = File.ReadAllLines(fileName).Skip(1).ToArray();
                    File.WriteAllLines(fileName, arrLine);
                    using (TextWriter txtWriter = new StreamWriter(fileName, true))
                    {
                        txtWriter.WriteLine(DateTime.Now.ToString("yyyy.MM.dd  HH:mm:ss   ") + datatoWrite);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                var yourmessage = e.Message;
            }

            // Reached only after a caught exception; the caller learns nothing but false.
            return false;
        }

        public bool WriteCsv(string fileName, string datatoWrite)
        {
            FileInfo fi = new FileInfo(fileName);

            try
            {
                // Rows are written exactly as given, with no timestamp added here.
                if (fi.Length < maxLogSize * 1024 * 1024)
                {
                    using (TextWriter txtWriter = new StreamWriter(fileName, true))
                    {
                        txtWriter.WriteLine(datatoWrite.ToString());
                        return true;
                    }
                }
                else
                {
                    // Over the limit, the first 22 lines are kept and the 23rd line (index 22) is
                    // dropped before the rest are written back and the new row appended. The top
                    // of the file therefore survives while one line below it goes per write. The
                    // file is read twice here.
                    string[] arrFirstLine = File.ReadAllLines(fileName).Take(22).ToArray();
                    string[] arrLine = File.ReadAllLines(fileName).Skip(23).ToArray();
                    string[] arrWrite = arrFirstLine.Concat(arrLine).ToArray();
                    File.WriteAllLines(fileName, arrWrite);
                    using (TextWriter txtWriter = new StreamWriter(fileName, true))
                    {
                        txtWriter.WriteLine(datatoWrite.ToString());
                        return true;
                    }
                }
            }
            catch
            {

            }
            // Any exception, including a missing file at the Length check, ends here as false;
            // WriteDataLog turns that into an IOException.
            return false;
        }

        public void FormSettingsString(SettingsTab settings, string firmVersion, string hwVersion, string hwSerial, string scadaVersion, ref String dataString)
        {
            // Forces '.' as decimal separator in the shared culture, so numbers in the CSV never
            // use a comma that would split a field; FormLiveDataString relies on this having run.
            customCulture.NumberFormat.NumberDecimalSeparator = ".";

            // Voltages arrive in millivolts and print in volts with two decimals, e.g. fullyChVolt
            // 4200 gives "4.20". batteryCap is in hundredths of an amp-hour, so 10000 gives
            // "100.00". Currents and temperatures are only cast, not scaled. Hardware and sensor
            // type come from IDTab rather than settings. The leading "\r\n" puts a blank line
            // before the block.
            dataString = "\r\nBattery Insider Version,"+ scadaVersion + "\r\n" +
                            "Firmware Version,"+ firmVersion+ "\r\n" +
                            "Hardware Version," + hwVersion + "\r\n" +
                            "Hardware Type," + lbmsType[(int)IDTab.bmsType] + "\r\n" +
                            "Current Sensor Type," + lcurrSensType[(int)IDTab.currentSensor] + "\r\n" +

                            "\r\nSettings Before Logging Started:\r\n" +
                            "Fully Charged Voltage," + (settings.fullyChVolt / 1000f).ToString("0.00", customCulture) + ",V\r\n" +
                            "Fully Discharged Voltage," + (settings.fullyDischVolt / 1000f).ToString("0.00", customCulture) + ",V\r\n" +
                            "Charge Finished Current," + ((float)settings.chargeFinCur).ToString("0.0", customCulture) + ",mA\r\n" +
                            "Early Balancing Threshold," + (settings.earlyBalanceThresh / 1000f).ToString("0.00", customCulture) + ",V\r\n" +
                            "Allowed Disbalance," + ((float)settings.allowDisbalance).ToString("0.0", customCulture) + ",mV\r\n" +
                            "Number Of Series Cells," + settings.numOfCells.ToString() + ",cells\r\n" +
                            "Battery Capacity," + (settings.batteryCap / 100f).ToString("0.00", customCulture) + ",Ah\r\n" +
                            "Over-Voltage Cutoff," + (settings.maxAllowedVolt / 1000f).ToString("0.00", customCulture) + ",V\r\n" +
                            "Under-Voltage CutOff," + (settings.minAllowedVolt / 1000f).ToString("0.00", customCulture) + ",V\r\n" +
                            "Discharge Over-Current Cutoff," + ((float)settings.criticalDischCur).ToString("0.00", customCulture) + ",A\r\n" +
                            "Charge Over-Current Cutoff," + ((float)settings.criticalChCur).ToString("0.00", customCulture) + ",A\r\n" +
                            "Over-Heat Cutoff," + ((float)settings.overHeatCutOffValue).ToString() + ",C\r\n" +
                            "Low Temperature Charger Cutoff," + ((float)settings.lowTempCutOffValue).ToString() + ",C\r\n";

            dataString = dataString +
                         "\r\nBMS mode," + lbmsModeType[settings.portMode] + "\r\n";
                         

            // portMode 0 lists separate load and charger switches and 1 a single switch. The
            // lbmsModeType lookup above already throws for any value other than 0 or 1.
            if (settings.portMode == 0)
            {
                dataString = dataString +
                            "Load Switch Type," + lloadSwitchType[settings.loadSwitch] + "\r\n";

                dataString = dataString + 
                            "Charger Switch Type," + lchargerSwitchType[settings.chargerSwitch] +  "\r\n";
            }
            if (settings.portMode == 1)
            {
                dataString = dataString + 
                            "Single Port Switch Type," + lsingleSwitchType[settings.singlePortSwitchType] + "\r\n";
            }
            // Ignition, precharge, charger type and charger detection rows are added in every
            // mode.
            dataString = dataString +
                         "Ignition," + lignitionType[settings.wakeUpPin] + "\r\n";

            dataString = dataString +
                         "Precharge," + lprechargeType[settings.prechargePin] + "\r\n";


            dataString = dataString +
                         "Charger Type," + lchargerType[settings.chargerType] + "\r\n";


            dataString = dataString +
                         "Charger Detection," + lchargerDet[settings.chargerDetectPin] + "\r\n";

            dataString.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string.Format(dataString, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

            return;
        }

        /// <summary>
        /// Overwrites dataString with a header whose columns follow the checked boxes in TabIndex
        /// order, the same order FormLiveDataString uses for values. Every column, the last
        /// included, ends with a comma. With nothing checked, only "Date / Time," remains.
        /// </summary>
        public void FormLiveDataHeader(Grid logTab, ushort maxCellNum, ref String dataString)
        {
            dataString = "Date / Time,";

            foreach (CheckBox chBox in logTab.Children.OfType<CheckBox>().OrderBy(c => c.TabIndex))
            {

                if (chBox.Name == "cBoxLogCellVoltage" && chBox.IsChecked == true)
                {
                    // One column per cell, numbered from 1: maxCellNum 3 gives "Cell1 (V),Cell2
                    // (V),Cell3 (V),".
                    for (int i = 0; i < maxCellNum; i++)
                    {
                        dataString = dataString + "Cell" + (i+1).ToString() + " (V),";

                                
                    }
                    continue;

                }

                if (chBox.Name == "cBoxLogPackVoltage" && chBox.IsChecked == true)
                {
                    dataString = dataString + "Pack Voltage (V),";
                    continue;
                }

                if (chBox.Name == "cBoxLogPackCurrent" && chBox.IsChecked == true)
                {
                    dataString = dataString + "Pack Current (A),";
                    continue;

                }

                if (chBox.Name == "cBoxLogSOC" && chBox.IsChecked == true)
                {
                    dataString = dataString + "SOC (%),";
                    continue;
                }

                if (chBox.Name == "cBoxLogOnlineStatus" && chBox.IsChecked == true)
                {
                    dataString = dataString + "Battery State,";
                    continue;
                }

                if (chBox.Name == "cBoxLogRealBalancingSt" && chBox.IsChecked == true)
                {
                    dataString = dataString + "Cells Balancing Status,";
                    continue;
                }

                if (chBox.Name == "cBoxLogMinCellVolt" && chBox.IsChecked == true)
                {
                    dataString = dataString + "Min. Cell Volt (V),";
                    continue;
                }

                if (chBox.Name == "cBoxLogMaxCellVolt" && chBox.IsChecked == true)
                {
                    dataString = dataString + "Max. Cell Volt (V),";
                    continue;
                }

                if (chBox.Name == "cBoxLogIntTemp" && chBox.IsChecked == true)
                {
                    dataString = dataString + "Onboard Temp (C),";
                    continue;
                }

                if (chBox.Name == "cBoxLogExt1Temp" && chBox.IsChecked == true)
                {
                    dataString = dataString + "Ext. #1 Temp (C),";
                    continue;
                }

                if (chBox.Name == "cBoxLogExt2Temp" && chBox.IsChecked == true)
                {
                    dataString = dataString + "Ext. #2 Temp (C),";
                    continue;
                }


            }

            
        }

        /// <summary>
        /// Builds one CSV row matching FormLiveDataHeader: a timestamp, then one value per checked
        /// box in TabIndex order, each followed by a comma. Values are scaled from the raw
        /// LiveDataTab fields and formatted with customCulture.
        /// </summary>
        public void FormLiveDataString(Grid logTab, LiveDataTab liveData, ushort maxCellNum, ref String dataString)
        {
            bool isTabPopulated = false;

            // This local shadows the field of the same name. The query is deferred, so each
            // foreach below re-reads the Grid's children.
            IEnumerable<CheckBox> collectionLogChBox = logTab.Children.OfType<CheckBox>().OrderBy(c => c.TabIndex);
            foreach (CheckBox chBox in collectionLogChBox)
            {
                if (chBox.IsChecked == true)
                    isTabPopulated = true;
            }

            // With no box checked, dataString is left exactly as the caller passed it, since the
            // loop below appends nothing either.
            if(isTabPopulated)
                dataString = DateTime.Now.ToString("yyyy.MM.dd  HH:mm:ss") + ",";

            foreach (CheckBox chBox in collectionLogChBox) {

                if (chBox.Name == "cBoxLogCellVoltage" && chBox.IsChecked == true)
                {
                    
                    // cellVoltages holds tenths of a millivolt, so 36500 gives "3.650". maxCellNum
                    // must not exceed the array's length.
                    for (int i = 0; i < maxCellNum; i++)
                    {
                        dataString = dataString + (liveData.cellVoltages[i] / 10000f).ToString("0.000", customCulture) + ",";
                    }
                    continue;

                }
                    
                if (chBox.Name == "cBoxLogPackVoltage"  && chBox.IsChecked == true)
                {
                    // Pack voltage and current are written unscaled with three decimals.
                    dataString = dataString + ((float)liveData.packVoltage).ToString("0.000", customCulture) +",";
                    continue;
                }

                if (chBox.Name == "cBoxLogPackCurrent" && chBox.IsChecked == true)
                {
                    dataString = dataString + ((float)liveData.packCurrent).ToString("0.000", customCulture) + ",";
                    continue;

                }

                if (chBox.Name == "cBoxLogSOC" && chBox.IsChecked == true)
                {
                    // soc is in millionths of a percent: 85500000 gives "85.5000".
                    dataString = dataString + ((float)liveData.soc / 1000000f).ToString("0.0000", customCulture) + ",";
                    continue;
                }

                if (chBox.Name == "cBoxLogOnlineStatus" && chBox.IsChecked == true)
                {
                    try
                        { 
                            // Enum.GetName returns null for a number with no bmsOnline member, and
                            // that case prints "Unknown". If anything here throws, the column is
                            // skipped with no comma written for it.
                            if(Enum.GetName(typeof(bmsOnline), (bmsOnline)liveData.bmsOnlineStatus) != null)
                            {
                                dataString = dataString + (Enum.GetName(typeof(bmsOnline), (bmsOnline)liveData.bmsOnlineStatus)).ToString() + ",";
                            }
                            else
                            { 
                            dataString = dataString + "Unknown,";
                            }
                            continue;
                        }
                    catch
                    {
                        continue;
                    }
                }
                        
                if (chBox.Name == "cBoxLogRealBalancingSt" && chBox.IsChecked == true)
                {
                    // Balancing bits print as a 16-digit binary string, e.g. 5 gives
                    // "0000000000000101".
                    dataString = dataString + Convert.ToString((int)liveData.realBalancingBits, 2).PadLeft(16, '0') + ",";
                    continue;
                }

                if (chBox.Name == "cBoxLogMinCellVolt" && chBox.IsChecked == true)
                {
                    // Min and max cell voltage are in millivolts, unlike cellVoltages: 3650 gives
                    // "3.650".
                    dataString = dataString + (liveData.minCellVolt / 1000f).ToString("0.000", customCulture) +",";
                    continue;
                }

                if (chBox.Name == "cBoxLogMaxCellVolt" && chBox.IsChecked == true)
                {
                    dataString = dataString + (liveData.maxCellVolt / 1000f).ToString("0.000", customCulture) + ",";
                    continue;
                }

                if (chBox.Name== "cBoxLogIntTemp" && chBox.IsChecked == true)
                {
                    // Temperatures are in tenths of a degree: 253 gives "25.30".
                    dataString = dataString + (liveData.bmsTemp/10f).ToString("0.00", customCulture) + ",";
                    continue;
                }

                if (chBox.Name== "cBoxLogExt1Temp" && chBox.IsChecked == true)
                {
                    // The value -32768 prints "-" instead of a number, keeping the column in
                    // place.
                    if (liveData.ext1Temp == -32768)
                    {
                        dataString = dataString + "-,";
                    }
                    else
                    {
                             dataString = dataString + (liveData.ext1Temp / 10f).ToString("0.00", customCulture) + ",";
                    }
                    continue;
                }

                if (chBox.Name == "cBoxLogExt2Temp" && chBox.IsChecked == true)
                {
                    if (liveData.ext2Temp == -32768)
                    {
                        dataString = dataString + "-,";
                    }
                    else
                    {
                        dataString = dataString + (liveData.ext2Temp / 10f).ToString("0.00", customCulture) + ",";
                    }
                    continue;
                }


            }


        }

        /// <summary>
        /// size is in megabytes and is read on the next write.
        /// </summary>
        public void SetMaxFileSize(int size)
        {
            maxLogSize = size;
        }

        public void SetDataLogTimeout(int timeout)
        {
            dataLogTimeout = timeout;
        }

        /// <summary>
        /// The name is stored as given; WriteLine and WriteCsv fail with false until a file exists
        /// at that path.
        /// </summary>
        public void SetDataLogFileName(string fileName)
        {
            dataLogFileName = fileName;
        }

        public void SetStatusLogFileName(string fileName)
        {
            statusLogFileName = fileName;
        }

        public string GetDataLogFileName()
        {
            return dataLogFileName;
        }

        public string GetStatusLogFileName()
        {
            return statusLogFileName;
        }

        public int GetDataLogTimeout()
        {
            return dataLogTimeout;
        }

        /// <summary>
        /// Appends to the current data log file. A row that WriteCsv could not write throws, so the
        /// caller's error handling sees it instead of the row being lost silently.
        /// </summary>
        public void WriteDataLog(string data)
        {
            if (!WriteCsv(dataLogFileName, data))
            {
                throw new IOException("The data log file could not be written.");
            }
        }

    }

    
}
