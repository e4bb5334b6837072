/*
 * Loads and saves BMS settings as text files of "header: value" lines, and fills the live data,
 * records and events views from the BMS data objects. On load, each file line goes through
 * ProcessConfigLine: the header is matched to a settings register by its text, the control is
 * found by name in gridLiveData, and the value is applied through the same enter/leave or
 * combo-box handlers a user edit goes through. Saving walks settingsFields the other way and
 * writes header and value per visible control, with the two checkboxes last. The live and records
 * views scale raw readings into labels, bars and the cell chart. The events views unpack each
 * 32-bit log entry into an 8-bit event code and a 24-bit timestamp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DataGridViewColumn = System.Windows.Forms.DataGridViewColumn;
using DataGridViewColumnSortMode = System.Windows.Forms.DataGridViewColumnSortMode;
using DataGridViewRow = System.Windows.Forms.DataGridViewRow;

namespace Battery_Insider
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Runs only while the interface is open and the first settings read is done. The restart
        /// flags are set before InitAfterBmsConnected runs, so that call already sees them, while
        /// restartStopSettings is set only after it returns.
        /// </summary>
        private void BtnResetBMS_Click(object sender, EventArgs e)
        {
            if (bmsInterface.isOpen && firstSettingsRead)
            {
                needRestartBMS = true;
                restartInProgress = true;
                // Resets the chart to the widest range, the same 1.0 and 4.8 V limits
                // SetCellChartRanges clamps to.
                chartVoltages.SetMinMax(1.0, 4.8f);
                InitAfterBmsConnected();
                restartStopSettings = true;
            }
            else
            {
                MessageBox.Show("Communication must be valid for restarting BMS!", "Warning...");
            }
        }

        /// <summary>
        /// Searches settingsFields in order for the first register whose registerText equals the
        /// header exactly (ordinal, case-sensitive). If no register matches, it returns the default
        /// pair, with null key and value, which callers compare against to detect "not found". If
        /// two registers share a header text, only the first in enumeration order is ever reached.
        /// </summary>
        private KeyValuePair<string, RegisterQuattro> GetElementByHeader(string header)
        {
            foreach (var item in settingsFields)
            {
                if (item.Value.registerText.Equals(header))
                {
                    return item;
                }
            }
            return new KeyValuePair<string, RegisterQuattro>();
        }

        /// <summary>
        /// The format is "F" plus the field's registerTBTnumberPrecision, so precision 2 turns
        /// "3.5" into "3.50". This matters because ProcessConfigLine compares the result with the
        /// text box text. If the name is not a settings field, the format string stays empty.
        /// double.Parse uses the current culture and throws on non-numeric text, which ends the
        /// whole load in BtnLoadSettingsClick's catch.
        /// </summary>
        private string FixParameterTextNumberFormat(string textboxName, string parameter)
        {
            string numberPrecision = "";

            if (settingsFields.ContainsKey(textboxName))
            {
                numberPrecision = "F" + settingsFields[textboxName].registerTBTnumberPrecision;
            }
            return double.Parse(parameter).ToString(numberPrecision);
        }
        
        /// <summary>
        /// Applies one "header: value" line. Only the text before the first and second colons is
        /// used, so a value that itself contains ':' is cut at that colon. The header part is not
        /// trimmed and must match registerText exactly. The value is trimmed, which removes the
        /// space the save writes after the colon.
        /// </summary>
        private void ProcessConfigLine(string line)
        {
            string[] pair = line.Split(':');

            if (pair.Count() > 1 && !string.IsNullOrEmpty(pair[1].Trim()))
            {
                var elem = this.GetElementByHeader(pair[0]);

                // A header with no matching register falls through to the checkbox labels in the
                // else branch.
                if (!elem.Equals(new KeyValuePair<string, RegisterQuattro>()))
                {
                    // The register key is the control's name in gridLiveData. A key with no such
                    // control makes the line do nothing.
                    object data = this.gridLiveData.FindName(elem.Key);
                    if (data != null)
                    {
                        if (data is TextBox)
                        {
                            // The combo-box branch below reads this flag before running its
                            // reports.
                            configLoadFromFile = true;
                            string setVal = FixParameterTextNumberFormat(((TextBox)data).Name, pair[1].Trim());

                            // Only a value that differs after formatting goes through the
                            // handlers, so unchanged fields are left alone.
                            if (!((TextBox)data).Text.Trim().Equals(setVal, StringComparison.Ordinal))
                            {
                                // Enter runs before the text changes and leave runs after it, so
                                // the new value is handled the same way a typed edit would be.
                                SettingstextBoxEnter((TextBox)data, new RoutedEventArgs());
                                ((TextBox)data).Text = setVal;
                                this.SettingstextBoxLeave(data, null);
                            }
                        }
                        else if (data is ComboBox)
                        {
                            // The items are key/item pairs, and the file value is the key string
                            // written by the save.
                            var items = (ObservableDisableableDictionary)((ComboBox)data).ItemsSource;
                            string itemKey = pair[1].Trim();

                            // The comparison on the next line reads oldPeripheralsComboBoxValue
                            // directly after this call.
                            this.PeripheralsComboBoxClick(data, null);
                            if (!oldPeripheralsComboBoxValue.Equals(itemKey, StringComparison.Ordinal))
                            {
                                // A key with no match yields the default pair. SingleOrDefault
                                // would throw if several items shared the key, and that throw
                                // would end the load.
                                KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem> loadedItem = items.Where(p => p.Key == itemKey).SingleOrDefault();
                                
                                // The default pair is not in the list, so an unknown key leaves
                                // the current selection unchanged.
                                if (((ComboBox)data).Items.Contains(loadedItem))
                                {
                                    ((ComboBox)data).SelectedItem = loadedItem;
                                    UpdateCombobox(comboBoxState_e.ValueSetByFileLoad, ((ComboBox)data));
                                }
                            }
                            // Re-checks combo and text-box settings and refreshes tooltips after
                            // each combo line while the load flag is set.
                            if (configLoadFromFile)
                            {
                                this.ReportWrongSelectedComboSettings();
                                this.ReportWrongSelectedTxBoxSettings();
                                SetSettingsToolTips();
                            }
                        }
                    }
                }
                else
                {
                    // Unknown headers are compared against the two checkbox label texts. Any other
                    // unknown header is ignored.
                    if (pair[0].Equals(this.lblExtCurrSensInvert.Content))
                    {
                        Proccess_CheckBox_Load(cBoxExtCurrSensInvert, pair[1]);
                    }
                    else if (pair[0].Equals(this.lblDisableSwDiagnostics.Content))
                    {
                        Proccess_CheckBox_Load(cBoxDisableSwDiagnostics, pair[1]);
                    }
                }
            }
        }

        /// <summary>
        /// Works only on enabled checkboxes. "1" checks the box, and every other value, "0" or not,
        /// unchecks it. A box in the null (indeterminate) state also counts as changed. On a
        /// change, the box is painted green and the shared "chBoxSafetyOptions" entry is added
        /// once, with the Contains guard preventing duplicates. Both checkboxes use that same
        /// entry.
        /// </summary>
        private void Proccess_CheckBox_Load(CheckBox chBox, string val)
        {
            bool newState = false;

            if (chBox.IsEnabled)
            {
                if (val.Trim() == "1")
                {
                    newState = true;
                }
                else if (val.Trim() == "0")
                {
                    newState = false;
                }

                if (chBox.IsChecked != newState)
                {
                    chBox.IsChecked = newState;
                    chBox.Background = Brushes.Green;
                    this.settingsFetchFromBmsStoped = true;
                    if (!this.activeSettingsFields.Contains("chBoxSafetyOptions"))
                    {
                        this.activeSettingsFields.Add("chBoxSafetyOptions");
                    }
                }
            }
        }


        /// <summary>
        /// Requires an open interface and a completed first settings read. Cancelling the dialog
        /// returns before anything is changed.
        /// </summary>
        private void BtnLoadSettingsClick(object sender, RoutedEventArgs e)
        {
            if (bmsInterface.isOpen && firstSettingsRead)
            {
                string filename;

                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog()
                {
                    FileName = "BMS_Configuration",
                    DefaultExt = ".ecf",
                    Filter = "Configuration Files|*.ecf"
                };

                // Show open file dialog box
                Nullable<bool> result = dlg.ShowDialog();

                //Process open file dialog box results 
                if (result == true)
                {
                    filename = dlg.FileName;
                }
                else
                {
                    return;
                }

                // Read or parse errors stop loading at the failing line; lines applied before it
                // stay set, the error is shown and the status says the load did not finish.
                string loadStatus = "Status: Configuration loaded from file";
                try
                {
                    // The second argument turns off byte-order-mark detection, so the file is read
                    // in the reader's default encoding.
                    using (TextReader read = new StreamReader(filename, false))
                    {
                        // Reads until Peek reports end of stream. Each line is applied
                        // immediately, in file order.
                        while (read.Peek() >= 0)
                        {
                            ProcessConfigLine(read.ReadLine());
                        }
                    }
                }
                catch (Exception ex)
                {
                    loadStatus = "Status: Configuration not fully loaded from file";
                    MessageBox.Show(ex.Message, "Warning...");
                }
                // Runs after the loop even when it stopped early, so multiple-usage checks and
                // tooltips reflect whatever was applied.
                this.ReportIOMultipleUsage();
                SetSettingsToolTips();
                lblConfigurationStatus.Content = loadStatus;
            }
            else
            {
                MessageBox.Show("Communication must be valid for loading settings from file!", "Warning...");
            }
        }

        /// <summary>
        /// Writes the visible settings in settingsFields order, then the two checkboxes, so a load
        /// replays them in the same order.
        /// </summary>
        private void BtnSaveSettingsClick(object sender, RoutedEventArgs e)
        {
            string fileName;
            // Indexed by the numeric bmsType. For example, type 2 with hardware "1.3" gives the
            // default name "BMS_Configuration_HP_1_3".
            string[] bmsTypes = { "_UNK_", "_LP_", "_HP_" };

            if (bmsInterface.isOpen && firstSettingsRead)
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog()
                {
                    FileName = "BMS_Configuration" + bmsTypes[(int)IDTab.bmsType] + lblHardwareVersion.Text.Replace('.', '_'),
                    DefaultExt = ".ecf",
                    Filter = "Configuration Files|*.ecf"
                };

                // Show save file dialog box
                Nullable<bool> result = dlg.ShowDialog();

                //Process save file dialog box results 
                if (result == true)
                {
                    fileName = dlg.FileName;
                }
                else
                {
                    return;
                }

                try
                {
                    // The lines are gathered first and the file is written only once all of them
                    // are, so a save that stops early leaves an existing file as it was.
                    using (StringWriter write = new StringWriter())
                    {
                        // Line order follows the enumeration order of settingsFields. Only
                        // Visibility.Hidden skips a control, so collapsed controls are still
                        // written.
                        foreach (var item in settingsFields)
                        {
                            object data = this.gridLiveData.FindName(item.Key);
                            if (data != null)
                            {
                                if (data is TextBox)
                                {
                                    if (((TextBox)data).Visibility != Visibility.Hidden)
                                    {
                                        // A "-" text box means an unset value. Saving stops with a
                                        // warning, and nothing is written to the file.
                                        if (!((TextBox)data).Text.Equals("-"))
                                        {
                                            // Registers with an empty header text are never
                                            // written, because a load could not match them back.
                                            if (item.Value.registerText != "")
                                            {
                                                // Only spaces are trimmed from the text. The header
                                                // is followed by ": ", and ProcessConfigLine strips
                                                // that space again on load.
                                                write.WriteLine(item.Value.registerText + ": " + ((TextBox)data).Text.Trim(' '));
                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show("Please set: \"" + item.Value.registerText + "\"!", "Warning...");
                                            return;
                                        }
                                    }
                                }
                                else if (data is ComboBox)
                                {
                                    if (((ComboBox)data).Visibility != Visibility.Hidden)
                                    {
                                        // A combo box still showing "-" is skipped silently,
                                        // unlike a text box, which stops the save.
                                        if (!((KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>)((ComboBox)data).SelectedItem).Key.Equals("-"))
                                        {
                                            if (item.Value.registerText != "")
                                            {
                                                write.WriteLine(item.Value.registerText + ": " + ((KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>)((ComboBox)data).SelectedItem).Key);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The checkboxes are always written as "1" or "0", with an unchecked or
                        // indeterminate box giving "0". This matches what Proccess_CheckBox_Load
                        // parses back.
                        write.WriteLine(lblExtCurrSensInvert.Content + ": " + (cBoxExtCurrSensInvert.IsChecked == true ? "1" : "0"));
                        write.WriteLine(lblDisableSwDiagnostics.Content + ": " + (cBoxDisableSwDiagnostics.IsChecked == true ? "1" : "0"));
                        // Overwrites the chosen file in one call, with the text built above.
                        File.WriteAllText(fileName, write.ToString());
                    }

                    lblConfigurationStatus.Content = "Status: Configuration saved to file";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Warning...");
                }
            }
            else
            {
                MessageBox.Show("Communication must be valid for saving settings to file!", "Warning...");
            }
        }

        /// <summary>
        /// Adds the thirteen record rows in a fixed order. FillRecordsWindow and
        /// FillEmptyRecordsWindow address them by index through recordRow, so these positions are
        /// what those values index.
        /// </summary>
        private void PrepareTableRecords()
        {
            this.dgvRecords.Rows.Add(new object[]
            {
                "Statistics Last Cleared On"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Maximal Discharge Current"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Maximal Charge Current"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Maximal Cell Voltage Difference"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Under-Voltage Protection Count"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Over-Voltage Protection Count"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Discharge Over-Current Protection Count"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Charge Over-Curent Protection Count"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Over-Heat Protection Count"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Charging Count"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Fully Charged Count"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Min Pack Temperature"
            });
            this.dgvRecords.Rows.Add(new object[]
            {
                "Max Pack Temperature"
            });
            // Sorting is turned off so a header click cannot reorder rows and break the
            // index-based addressing.
            foreach (DataGridViewColumn column in this.dgvRecords.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        /// <summary>
        /// Creates MAX_EVENTS_WINDOW blank placeholder rows with the EMPTY picture and empty texts,
        /// and disables sorting so row 0 stays the newest event. Any exception is swallowed,
        /// leaving whatever rows were already added.
        /// </summary>
        private void PrepareTableEvents()
        {
            try
            {
                for (int i = 0; i < MAX_EVENTS_WINDOW; i++)
                {
                    this.dgvEvents.Rows.Add();
                    this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.EMPTY;
                    this.dgvEvents[(int)eventsColumn.TIMESTAMP, i].Value = "";
                    this.dgvEvents[(int)eventsColumn.MESSAGE, i].Value = "";
                    this.dgvEvents[(int)eventsColumn.EVENTCODE, i].Value = "";
                }
                foreach (DataGridViewColumn column in this.dgvEvents.Columns)
                {
                    column.SortMode = DataGridViewColumnSortMode.NotSortable;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills labels, bars and the cell chart from one live reading. The labels use the liveData
        /// parameter, while the chart range and current bars read the liveDataWindow field.
        /// </summary>
        public void FillLiveDataWindow(LiveDataTab liveData, ushort minCellNum, ushort maxCellNum, string onlineStatus)
        {
            ushort cellCnt = 0;
            float num = 0f;
            cellBuffer = new float[16];
            lblFirmwareVersion.Text = labelFirmwareVersion;
            lblHardwareVersion.Text = labelHardwareVersion;
            lblProductNumber.Text = labelHardwareSerial;
            // The firmware note is shown only when real firmware text is present and
            // oldFirmwareFlag is set.
            if (!lblFirmwareVersion.Text.Equals("-- --") && oldFirmwareFlag)
            {
                this.grpBoxFwVersionNote.Visibility = Visibility.Visible;
            }
            else
            {
                this.grpBoxFwVersionNote.Visibility = Visibility.Hidden;
            }
            // A stored value of 255 skips the last-event update.
            if (lastEventLabelContent != 255)
            {
                this.UpdateLastEventLabel(lastEventLabelContent);
            }
            
            // Cell voltages arrive in millivolts, so 3312 is shown as "3.31 V".
            num = liveData.minCellVolt / 1000f;
            lblMinVoltage.Content = num.ToString("0.00") + " V";
            
            num = liveData.maxCellVolt / 1000f;
            lblMaxVoltage.Content = num.ToString("0.00") + " V";

            lblPackVoltage.Content = liveData.packVoltage.ToString("0.00") + " V";
            
            lblPackCurrent.Content = liveData.packCurrent.ToString("0.00") + " A";

            // Temperatures are in tenths of a degree, so 253 is shown as "25.3 °C". Raw values
            // below -32700 are shown as "-" instead of a number.
            num = liveData.ext1Temp / 10f;
            if (liveData.ext1Temp < -32700)
            {
                lblExtTemp0.Content = "-";
            }
            else
            {
                lblExtTemp0.Content = num.ToString("0.0") + " °C";
            }

            num = liveData.ext2Temp / 10f;
            if (liveData.ext2Temp < -32700)
            {
                lblExtTemp1.Content = "-";
            }
            else
            {
                lblExtTemp1.Content = num.ToString("0.0") + " °C";
            }
            
            num = liveData.bmsTemp / 10f;
            lblMinTempV.Content = num.ToString("0.0") + " °C";

            // State of charge is scaled by one million, so 87000000 is shown as "87 %".
            num = (float)liveData.soc / 1000000f;
            btnSOC.Content = num.ToString("0") + " %";

            if (firstSettingsRead)
            {
                this.lblOnlineStatus.Content = " " + onlineStatus;
                // The upper chart bound moves only when the highest cell is more than 50 mV away
                // from fullyChVolt. With fullyChVolt 4200, a max of 4300 gives 4.5 V, a max of
                // 4100 gives 4.4 V, and a max of 4180 keeps the previous chartMaxRange.
                if (liveDataWindow.maxCellVolt > settingsWindow.fullyChVolt + 50U)
                {
                    chartMaxRange = liveDataWindow.maxCellVolt / 1000.0 + 0.2;
                }
                else if (liveDataWindow.maxCellVolt < settingsWindow.fullyChVolt - 50U)
                {
                    chartMaxRange = settingsWindow.fullyChVolt / 1000.0 + 0.2;
                }
                SetCellChartRanges(chartMinRange, chartMaxRange);
            }
            else
            {
                this.lblOnlineStatus.Content = " -";
            }

            // Both limits must be nonzero so the ratio is defined. The division is done in double,
            // so 150 and 100 give column 0 a star width of 1.5.
            if (MainWindow.bmsInterface.isOperating && settingsWindow.criticalChCur != 0U && settingsWindow.criticalDischCur != 0U)
            {
                currentBars.ColumnDefinitions[0].Width = new GridLength((double)settingsWindow.criticalDischCur / settingsWindow.criticalChCur, GridUnitType.Star);
            }

            // Zero or positive current fills the charging bar as a percentage of criticalChCur,
            // clamped to 0–100, and clears the other bar. For example, 25 A against 100 gives 25.
            // The label is updated only when the limit is nonzero.
            if (liveDataWindow.packCurrent >= 0.0)
            {
                this.pBarDischargingCur.Value = 0.0;
                if (settingsWindow.criticalChCur != 0U)
                {
                    int val = (int)((float)(liveDataWindow.packCurrent / settingsWindow.criticalChCur) * 100f);
                    if (val > 100) val = 100;
                    else if (val < 0) val = 0;
                    this.pBarChargingCur.Value = val;
                    this.lblCurrentBarLabel.Content = "Current: " + liveDataWindow.packCurrent.ToString("0.00") + " A";
                }
            }
            else
            {
                this.pBarChargingCur.Value = 0.0;
                if (settingsWindow.criticalDischCur != 0U)
                {
                    // Negative current is negated, so -40 A against a limit of 80 fills the
                    // discharging bar to 50.
                    int val = (int)((float)(-1.0f * liveDataWindow.packCurrent / settingsWindow.criticalDischCur) * 100f);
                    if (val > 100) val = 100;
                    else if (val < 0) val = 0;
                    this.pBarDischargingCur.Value = val;
                    this.lblCurrentBarLabel.Content = "Current: " + liveDataWindow.packCurrent.ToString("0.00") + " A";
                }
            }

            // A cell count outside MIN_CELL_NUM..MAX_CELL_NUM is replaced by MAX_CELL_NUM.
            if (liveData.numberOfCells > MAX_CELL_NUM || liveData.numberOfCells < MIN_CELL_NUM)
            {
                cellCnt = MAX_CELL_NUM;
            }
            else
            {
                cellCnt = liveData.numberOfCells;
            }

            // The offset is recomputed only when the cell count changes. With maxCellNum 16 and 13
            // cells the offset is 3, so the loop below reads cellVoltages[3] to [15] into buffer
            // slots 0 to 12.
            if (cellCnt != oldCellCount)
            {
                if (cellCnt >= MIN_CELL_NUM)
                {
                    Thread.Sleep(20);
                }
                firstCellOffset = (ushort)(maxCellNum - cellCnt);
                oldCellCount = cellCnt;
            }
            float minCellVolt = liveData.minCellVolt / 1000f;
            for (ushort i = 0; firstCellOffset + i < maxCellNum; i++)
            {
                // Raw cell values are in units of 0.1 mV, so 33125 becomes 3.3125 before rounding.
                num = liveData.cellVoltages[i + firstCellOffset] / 10000f;
                num = (float)RoundToThousadth(num);
                cellBuffer[i] = num;
            }

            // The balancing bits are shifted by the same offset so that bit 0 matches the first
            // shown cell. With offset 3, bit 3 becomes bit 0. The cast keeps the low 16 bits.
            chartVoltages.UpdateCellView(ref cellBuffer, cellCnt, (ushort)(liveDataWindow.realBalancingBits >> firstCellOffset), minCellVolt);
        }

        /// <summary>
        /// Shows the message for the event code. Messages under 40 characters are shown whole with
        /// no tooltip. Longer ones are cut to 35 characters plus "...", with the full text in the
        /// tooltip and a click handler. The method always returns true.
        /// </summary>
        public bool UpdateLastEventLabel(byte lastEvent)
        {
            string toolTipStr = GetEventMessage(eventMessage, lastEvent);
            lblLastEvent.ToolTip = toolTipStr;

            if (toolTipStr.Length < 40)
            {
                // The click handler is removed in both branches and added again only in the long
                // one, so it is attached at most once. Removing a handler that is not attached
                // does nothing, so repeated calls are harmless here.
                this.lblLastEvent.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(this.LastEventClick);
                this.lblLastEvent.Content = " " + toolTipStr;

                ToolTipService.SetIsEnabled(lblLastEvent, false);
                lblLastEvent.Cursor = Cursors.Arrow;
            }
            else
            {
                this.lblLastEvent.Content = toolTipStr.Substring(0, 35) + "...";
                this.lblLastEvent.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(this.LastEventClick);
                this.lblLastEvent.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(this.LastEventClick);

                ToolTipService.SetIsEnabled(lblLastEvent, true);
                lblLastEvent.Cursor = Cursors.Hand;
            }

            return true;
        }

        /// <summary>
        /// Rounds both bounds with RoundToTwoTenths, then clamps only the bottom to 1.0 and the top
        /// to 4.8. It does not check that min stays below max, and it always returns true.
        /// </summary>
        public bool SetCellChartRanges(double minChartValue, double maxChartValue)
        {
            minChartValue = RoundToTwoTenths(minChartValue, "MIN");
            maxChartValue = RoundToTwoTenths(maxChartValue, "MAX");

            if (minChartValue < 1.0)
            {
                minChartValue = 1.0;
            }
            if (maxChartValue > 4.8)
            {
                maxChartValue = 4.8;
            }
            chartVoltages.SetMinMax(minChartValue, maxChartValue);
            return true;
        }

        public void FillEmptyLiveDataWindow()
        {
            // A fresh 16-slot buffer is allocated, matching the 16 cells drawn at the end of this
            // method.
            this.cellBuffer = new float[16];
            this.UpdateLastEventLabel(0);
            this.lblPackVoltage.Content = "-";
            this.lblPackCurrent.Content = "-";
            this.lblMinTempV.Content = "-";
            this.lblMaxVoltage.Content = "-";
            this.lblMinVoltage.Content = "-";
            this.lblExtTemp0.Content = "-";
            this.lblExtTemp1.Content = "-";
            this.btnSOC.Content = "-";
            
            lblFirmwareVersion.Text = "-- --";
            lblHardwareVersion.Text = "-- --";
            lblProductNumber.Text = "-- -- -- --";

            // The firmware text was just set to "-- --", so this always hides the note.
            if (!lblFirmwareVersion.Text.Equals("-- --") && oldFirmwareFlag)
            {
                this.grpBoxFwVersionNote.Visibility = Visibility.Visible;
            }
            else
            {
                this.grpBoxFwVersionNote.Visibility = Visibility.Hidden;
            }

            // " In Bootloader" is kept while an update runs, or if it is already shown. Any other
            // status becomes " -".
            if (updateInProgress)
            {
                lblOnlineStatus.Content = " In Bootloader";
            }
            if (!this.lblOnlineStatus.Content.ToString().Equals(" In Bootloader"))
            {
                lblOnlineStatus.Content = " -";
            }
            this.lblCurrentBarLabel.Content = "Current: -";
            this.chartVoltages.Clear();
            this.pBarChargingCur.Value = 0.0;
            this.pBarDischargingCur.Value = 0.0;

            for (int i = 0; i < 16; i++)
            {
                this.cellBuffer[i] = 0f;
            }
            // Resets the chart to full range and draws 16 zero cells with no balancing bits.
            this.chartVoltages.SetMinMax(1.0, 4.8f);
            this.chartVoltages.UpdateCellView(ref this.cellBuffer, 16, 0, 0f);
        }

        /// <summary>
        /// Estimates when the records were last cleared as now minus the seconds between the
        /// timestamp and bmsUpTime. For example, an uptime of 7200 and a timestamp of 3600 give one
        /// hour ago. A TimeSpan has 10,000,000 ticks per second.
        /// </summary>
        public void FillRecordsWindow(RecordsTab records)
        {
            float num;

            long timeDifference = (liveDataWindow.bmsUpTime - records.lastClearedRecordsTimeStamp);
            var dTicks = new TimeSpan(timeDifference * 10000000);
            var clearedTime = DateTime.Now.Subtract(dTicks);
            
            var dif = clearedTime - oldTimeRecord;
            int timeDiffSec = (int)dif.TotalSeconds;
            // The shown time is replaced only when the new estimate is more than 5 s away, so
            // jitter between polls does not make the cell flicker.
            if ((timeDiffSec > 5) || (timeDiffSec < -5))
            {
                oldTimeRecord = clearedTime;
            }
            // While needCleanRecords is set, no cell is written. blockRecordsLCV guards only the
            // last-cleared cell.
            if (!needCleanRecords)
            {
                if (!blockRecordsLCV)
                {
                    this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.LAST_CLEARED].Value = oldTimeRecord.ToString();
                }
                // Currents are in tenths of an ampere, so 1234 is shown as "123.4 A".
                num = records.maxDiscCurrent / 10f;
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MAX_DIS_CUR].Value = num.ToString("0.0") + " A";
                num = records.maxCharCurrent / 10f;
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MAX_CH_CUR].Value = num.ToString("0.0") + " A";
                // The cell voltage difference is divided by ten and shown as whole millivolts, so
                // 250 is shown as "25 mV".
                num = records.maxCellVoltDif / 10;
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MAX_CELL_V_DIF].Value = num.ToString("0") + " mV";
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.UND_V_PR_CNT].Value = records.underVoltProtCnt.ToString();
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.OV_V_PROT_CNT].Value = records.overVoltProtCnt.ToString();
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.DIS_OV_C_PROT_CNT].Value = records.disOverCurProtCnt.ToString();
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.CH_OV_C_PROT_CNT].Value = records.charOverCurProtCnt.ToString();
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.OV_HEAT_PROT_CNT].Value = records.overheatProtCnt.ToString();
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.CHAR_CNT].Value = records.chargingCnt.ToString();
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.FULL_CH_CNT].Value = records.fullChargeCnt.ToString();
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MIN_PACK_TEMP].Value = records.minPackTemp.ToString("0") + " °C";
                this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MAX_PACK_TEMP].Value = records.maxPackTemp.ToString("0") + " °C";
            }
        }

        /// <summary>
        /// Blanks every value cell with a single space. The label column from PrepareTableRecords
        /// is kept.
        /// </summary>
        public void FillEmptyRecordsWindow()
        {
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.LAST_CLEARED].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MAX_DIS_CUR].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MAX_CH_CUR].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MAX_CELL_V_DIF].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.UND_V_PR_CNT].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.OV_V_PROT_CNT].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.DIS_OV_C_PROT_CNT].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.CH_OV_C_PROT_CNT].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.OV_HEAT_PROT_CNT].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.CHAR_CNT].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.FULL_CH_CNT].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MIN_PACK_TEMP].Value = " ";
            this.dgvRecords[(int)recordColumn.VALUE, (int)recordRow.MAX_PACK_TEMP].Value = " ";
        }

        /// <summary>
        /// Puts newly read events at the top of the table while keeping its size bounded. A quarter
        /// of eventsLogNew's length is taken as the event count, and only that many leading entries
        /// are decoded. Any exception ends the update where it occurred and only sets
        /// exceptionCaught[16].
        /// </summary>
        public void AddNewEvents(EventsTab events)
        {
            int[] evtTimestampLog = new int[MAX_EVENTS_NUM];
            byte[] eventCode = new byte[MAX_EVENTS_NUM];
            DateTime[] logTime = new DateTime[MAX_EVENTS_NUM];
            int[] logTimeSeconds = new int[MAX_EVENTS_NUM];
            TimeSpan[] difference = new TimeSpan[MAX_EVENTS_NUM];
            int numberReadEvents = events.eventsLogNew.Length / 4;
            int existingRows = this.dgvEvents.Rows.Count;

            try
            {
                // Trims back to MAX_EVENTS_WINDOW rows by removing the row at that index
                // repeatedly. existingRows keeps the count from before the trim for the branch
                // test below.
                if (existingRows > MAX_EVENTS_NUM)
                {
                    for (int i = 0; i < existingRows - MAX_EVENTS_WINDOW; i++)
                    {
                        this.dgvEvents.Rows.RemoveAt(MAX_EVENTS_WINDOW);
                    }
                }
                for (int i = 0; i < numberReadEvents; i++)
                {
                    // The low 24 bits are the event timestamp and the top byte is the code. For
                    // example, 0x31000E10 gives code 0x31 and timestamp 3600.
                    evtTimestampLog[i] = (int)(events.eventsLogNew[i] & 0x00FFFFFF);
                    eventCode[i] = (byte)((events.eventsLogNew[i] & 0xFF000000) >> 24);
                }
                if (existingRows + numberReadEvents < MAX_EVENTS_NUM)
                {
                    // If the used rows plus the new events overflow the window, all new rows are
                    // inserted and the table grows. Otherwise, each insert also drops the row at
                    // MAX_EVENTS_WINDOW once the count reaches MAX_EVENTS_NUM.
                    if (GetUsedRows(dgvEvents) + numberReadEvents > MAX_EVENTS_WINDOW)
                    {
                        for (int i = 0; i < numberReadEvents; i++)//add as many empty rows at the top as we read new records
                        {
                            this.dgvEvents.Rows.Insert(0);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < numberReadEvents; i++)//add as many empty rows at the top as we read new records
                        {
                            this.dgvEvents.Rows.Insert(0);
                            existingRows = this.dgvEvents.Rows.Count;
                            if (existingRows >= MAX_EVENTS_NUM)
                            {
                                this.dgvEvents.Rows.RemoveAt(MAX_EVENTS_WINDOW);
                            }
                        }
                    }
                }
                else//remove as many empty rows at the end as we read new records
                {
                    // At capacity, each insert at the top is paired with removing the last row, so
                    // the row count stays the same.
                    for (int i = 0; i < numberReadEvents; i++)
                    {
                        this.dgvEvents.Rows.Insert(0);
                        existingRows = this.dgvEvents.Rows.Count;
                        this.dgvEvents.Rows.RemoveAt(existingRows - 1);
                    }
                }
                // New events go to rows 0 to n-1, the rows just inserted.
                for (int i = 0; i < numberReadEvents; i++)
                {
                    if (eventCode[i] != 0)
                    {
                        var bmsTimeStamp = events.bmsUpTimeNew;
                        // The event time is now minus the seconds between the event timestamp and
                        // bmsUpTimeNew. It is stored in oldTimes at the event's position in this
                        // batch and shown from there.
                        long timeDifference = bmsTimeStamp - evtTimestampLog[i];
                        var dTicks = new TimeSpan(timeDifference * 10000000);
                        logTime[i] = DateTime.Now.Subtract(dTicks);
                        difference[i] = logTime[i] - oldTimes[i];
                        logTimeSeconds[i] = (int)difference[i].TotalSeconds;
                        oldTimes[i] = logTime[i];
                        // Codes from 1 to fault.max get the error icon, and codes in the warning
                        // range get the warning icon. All remaining non-zero codes, inside or
                        // outside the information range, get the info icon.
                        if (eventCode[i] <= eventsRanges.fault.max && eventCode[i] > 0)
                        {
                            this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.errorIcon;
                        }
                        else if (eventCode[i] <= eventsRanges.warning.max && eventCode[i] >= eventsRanges.warning.min)
                        {
                            this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.warningIcon;
                        }
                        else if (eventCode[i] <= eventsRanges.information.max && eventCode[i] >= eventsRanges.information.min)
                        {
                            this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.infoIcon;
                        }
                        else
                        {
                            this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.infoIcon;
                        }
                        this.dgvEvents[(int)eventsColumn.TIMESTAMP, i].Value = oldTimes[i].ToString();
                        this.dgvEvents[(int)eventsColumn.MESSAGE, i].Value = GetEventMessage(eventMessage, eventCode[i]);
                        this.dgvEvents[(int)eventsColumn.EVENTCODE, i].Value = "0x" + eventCode[i].ToString("X2");
                    }
                    else
                    {
                        this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.EMPTY;
                        this.dgvEvents[(int)eventsColumn.TIMESTAMP, i].Value = " ";
                        this.dgvEvents[(int)eventsColumn.MESSAGE, i].Value = " ";
                        this.dgvEvents[(int)eventsColumn.EVENTCODE, i].Value = " ";
                    }
                }
            }
            catch (Exception)
            {
                if (!this.exceptionCaught[16])
                {
                    this.exceptionCaught[16] = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the placeholder rows before calling MakeNoteToFullReadEvents.
        /// </summary>
        public void FillEmptyEvents()
        {
            this.dgvEvents.Rows.Clear();
            this.PrepareTableEvents();
            eventsWindow.MakeNoteToFullReadEvents();
        }

        /// <summary>
        /// Replaces the whole table with one row per eventsLog entry, with no placeholder padding,
        /// so an empty log leaves the table empty. Timestamps are relative to bmsUpTime. Any
        /// exception stops the rebuild and only sets exceptionCaught[15].
        /// </summary>
        public void FillFullEventsWindow(EventsTab events)
        {
            int numberReadEvents = events.eventsLog.Length;
            int existingRows = this.dgvEvents.Rows.Count;
            int[] evtTimestampLog = new int[numberReadEvents];
            byte[] eventCode = new byte[numberReadEvents];
            DateTime[] logTime = new DateTime[numberReadEvents];
            int[] logTimeSeconds = new int[numberReadEvents];
            TimeSpan[] difference = new TimeSpan[numberReadEvents];
            try
            {
                // Always removing index 0 deletes every existing row, whatever the count.
                for (int i = 0; i < existingRows; i++)//delete existing rows
                {
                    this.dgvEvents.Rows.RemoveAt(0);
                }
                for (int i = 0; i < numberReadEvents; i++)
                {
                    evtTimestampLog[i] = (int)(events.eventsLog[i] & 0x00FFFFFF);
                    eventCode[i] = (byte)((events.eventsLog[i] & 0xFF000000) >> 24);
                }
                if (numberReadEvents > 0)
                {
                    for (int i = 0; i < numberReadEvents; i++)//add as many empty rows as we read records
                    {
                        this.dgvEvents.Rows.Add();
                    }
                }
                long timeDifference = 0;
                for (int i = 0; i < numberReadEvents; i++)
                {
                    if (eventCode[i] != 0)
                    {
                        var bmsTimeStamp = events.bmsUpTime;
                        timeDifference = bmsTimeStamp - evtTimestampLog[i];
                        var dTicks = new TimeSpan(timeDifference * 10000000);
                        logTime[i] = DateTime.Now.Subtract(dTicks);
                        logTimeSeconds[i] = (int)difference[i].TotalSeconds;
                        // The icon rules are the same as in AddNewEvents.
                        if (eventCode[i] <= eventsRanges.fault.max && eventCode[i] > 0)
                        {
                            this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.errorIcon;
                        }
                        else if (eventCode[i] <= eventsRanges.warning.max && eventCode[i] >= eventsRanges.warning.min)
                        {
                            this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.warningIcon;
                        }
                        else if (eventCode[i] <= eventsRanges.information.max && eventCode[i] >= eventsRanges.information.min)
                        {
                            this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.infoIcon;
                        }
                        else
                        {
                            this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.infoIcon;
                        }
                        this.dgvEvents[(int)eventsColumn.TIMESTAMP, i].Value = logTime[i].ToString();
                        this.dgvEvents[(int)eventsColumn.MESSAGE, i].Value = GetEventMessage(eventMessage, eventCode[i]);
                        this.dgvEvents[(int)eventsColumn.EVENTCODE, i].Value = "0x" + eventCode[i].ToString("X2");
                    }
                    else
                    {
                        this.dgvEvents[(int)eventsColumn.PICTURE, i].Value = Properties.Resources.EMPTY;
                        this.dgvEvents[(int)eventsColumn.TIMESTAMP, i].Value = " ";
                        this.dgvEvents[(int)eventsColumn.MESSAGE, i].Value = " ";
                        this.dgvEvents[(int)eventsColumn.EVENTCODE, i].Value = " ";
                    }
                }
            }
            catch (Exception)
            {
                if (!this.exceptionCaught[15])
                {
                    this.exceptionCaught[15] = true;
                }
            }
        }

        /// <summary>
        /// Counts rows whose cell at the hard-coded column index 1 is neither null nor DBNull.
        /// Empty strings count as used.
        /// </summary>
        private int GetUsedRows(System.Windows.Forms.DataGridView dgv)
        {
            int count = 0;
            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.Cells[1].Value != null && row.Cells[1].Value != DBNull.Value)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Starts from a fallback based on fixed code ranges, then scans the dictionary for an
        /// entry whose value equals the code. For example, 0x45 with no entry gives "Unknown
        /// Warning". Code 0 and codes above 0x8F fall back to "System Fault". The loop never
        /// breaks, so if several messages share a code, the last one enumerated wins. These ranges
        /// are separate from the eventsRanges used for icons.
        /// </summary>
        private string GetEventMessage(Dictionary<string, int> eventMsg, byte eventCode)
        {
            string message = "System Fault";

            if (eventCode <= 0x30 && eventCode >= 0x01)
            {
                message = "Unknown Fault";
            }
            else if (eventCode <= 0x60 && eventCode >= 0x31)
            {
                message = "Unknown Warning";
            }
            else if (eventCode <= 0x8F && eventCode >= 0x61)
            {
                message = "Unknown Event";
            }

            foreach (var pair in eventMsg)
            {
                if (pair.Value == eventCode)
                {
                    message = pair.Key;
                }
            };
            return message;
        }

        /// <summary>
        /// Accepts the value only if it is one of the combo items' values for this box. The
        /// settingsFields indexer throws if box.Name is not a key. The warned flag is passed by
        /// reference to both paths, so either can update it. The method returns true for an
        /// accepted value and false otherwise.
        /// </summary>
        public bool BMS_UpdateCombobox(ref ComboBox box, ushort value, ref bool warnedFlag)
        {
            if (settingsFields[box.Name].comboBoxItems.ContainsValue(value))
            {
                TestAndUpdateSettingsComboBox(value, ref box, ref warnedFlag);
                return true;
            }
            ShowBadComboBoxValueMessage(false, box, ref warnedFlag);
            return false;
        }

        /// <summary>
        /// The tooltip is updated only when GetAlowedMinMax reports limits, and it keeps its old
        /// text otherwise. For example, 0.5 and 100 give "Min. Value: 0.50 | Max. Value: 100.00" in
        /// a culture that uses a decimal point.
        /// </summary>
        private void UpdatePulsesPerUnitToolTip()
        {
            double minValue = 0;
            double maxValue = 0;
            
            if (GetAlowedMinMax(this.txtDisplayPulsesPerUnit.Name, ref minValue, ref maxValue))
            {
                string toolTip = "Min. Value: " + minValue.ToString("0.00", toolTipCulture) + " | Max. Value: " + maxValue.ToString("0.00", toolTipCulture);
                this.txtDisplayPulsesPerUnit.ToolTip = toolTip;
            }
        }
    }
}
