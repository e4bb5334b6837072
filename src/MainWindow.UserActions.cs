/*
 * Handles the main window's user actions for data logging, BMS settings editing and upload, and
 * firmware flashing. Settings controls record edits through focus and key handlers. Entering a
 * control raises settingsFetchFromBmsStoped and stores a baseline value. Leaving it checks the
 * value against the allowed range and queues the control's name in activeSettingsFields. The
 * upload button raises needInterface, waits on interfaceCanBeUsed, and writes the queued fields
 * over Modbus while holding _interfaceLocker, then pulses that lock to hand the interface back.
 * Shared flags such as firstSettingsRead, configLoadFromFile and isSettingsReadOnly decide which
 * branches each handler takes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Linq;
using System.Globalization;
using Battery_Insider.Properties;
using CommonZALVATIAStuff;
using Point = System.Windows.Point;
using System.Diagnostics.Eventing.Reader;


namespace Battery_Insider
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region DataLog

        /// <summary>
        /// The button text is the on/off state of logging. Before any branch runs, the version
        /// labels and the parameter grid are copied into dataLog and the live header is rebuilt, so
        /// this happens on every click, start or stop. A start request runs only when the port is
        /// open and the first settings read has finished. A start request without that gives a
        /// warning. Any other click takes the stop branch.
        /// </summary>
        private void BtnStartLog_Click(object sender, EventArgs e)
        {
            TextBlock activeBtn = tbStartLogBtn;
            dataLog.isNewLog = true;
            dataLog.firmwareVersion = lblFirmwareVersion.Text;
            dataLog.hardwareVersion = lblHardwareVersion.Text;
            dataLog.hardwareSerial = lblProductNumber.Text;
            dataLog.scadaVersion = lblScadaVersionClone.Text;
            dataLog.grdAllCheckBoxes = gridLogParameters;
            // Because the header is built from gridLogParameters at click time, it matches the
            // check boxes as they are when logging starts; those boxes are locked just below until
            // logging stops.
            dataLog.FormLiveDataHeader(dataLog.grdAllCheckBoxes, 16, ref dataLog.liveHeader);

            dataLog.collectionLogChBox = gridDataLog.Children.OfType<CheckBox>();

            if ((activeBtn.Text == "Start Logging") && bmsInterface.isOpen && firstSettingsRead)
            {
                txtLogStatus.Background = Brushes.DarkGreen;
                activeBtn.Text = "Stop Logging";
                dataLog.enableLogging = true;
                lblDataLogFilename.Visibility = Visibility.Visible;

                // While logging runs, every parameter and file-option input is disabled, so the
                // header and file options cannot drift from the file being written; the stop
                // branch below enables the same four groups again.
                foreach (var item in gridLogParameters.Children.OfType<CheckBox>())
                {
                    item.IsEnabled = false;
                }

                foreach (var item in gridLogParameters.Children.OfType<TextBox>())
                {
                    item.IsEnabled = false;
                }

                foreach (var item in grdLogFile.Children.OfType<TextBox>())
                {
                    item.IsEnabled = false;
                }

                foreach (var item in grdLogFile.Children.OfType<CheckBox>())
                {
                    item.IsEnabled = false;
                }
            }
            else if ((activeBtn.Text == "Start Logging") && (!bmsInterface.isOpen || !firstSettingsRead))
            {
                MessageBox.Show("Communication must be valid for data logging!", "Warning...");
            }
            else if ((activeBtn.Text == "Stop Logging") || !bmsInterface.isOpen || !firstSettingsRead)
            {
                // The two branches above cover every "Start Logging" case, so this one is reached
                // for "Stop Logging" or any other text.
                txtLogStatus.Background = Brushes.White;
                activeBtn.Text = "Start Logging";
                dataLog.enableLogging = false;
                lblDataLogFilename.Visibility = Visibility.Hidden;

                foreach (var item in gridLogParameters.Children.OfType<CheckBox>())
                {
                    item.IsEnabled = true;
                }

                foreach (var item in gridLogParameters.Children.OfType<TextBox>())
                {
                    item.IsEnabled = true;
                }

                foreach (var item in grdLogFile.Children.OfType<TextBox>())
                {
                    item.IsEnabled = true;
                }

                foreach (var item in grdLogFile.Children.OfType<CheckBox>())
                {
                    item.IsEnabled = true;
                }
            }

            // The timeout is clamped to 1..3600 and the clamped text is written back to the box.
            // Empty text becomes "1". Text that TryParse rejects leaves 0 and so also becomes 1.
            // Example: "5000" is sent as 3600 and the box then shows "3600".
            if (txtLogTimeout.Text == "")
            {
                txtLogTimeout.Text = "1";
            }
            int int_LogTimeout;
            int.TryParse(txtLogTimeout.Text, out int_LogTimeout);
            if (int_LogTimeout < 1)
            {
                dataLog.SetDataLogTimeout(1);
                txtLogTimeout.Text = "1";
            }
            else if (int_LogTimeout > 3600)
            {
                dataLog.SetDataLogTimeout(3600);
                txtLogTimeout.Text = "3600";
            }
            else
            {
                // In this branch TryParse already succeeded on the same text, so int.Parse cannot
                // throw here.
                dataLog.SetDataLogTimeout(int.Parse(txtLogTimeout.Text));
            }

            // The maximum size follows the same pattern with range 2..1024 and a default of "100"
            // for an empty box. Example: "1" becomes 2, and "abc" parses to 0 and also becomes 2.
            if (txtLogMaxSize.Text == "")
            {
                txtLogMaxSize.Text = "100";
            }
            int int_LogMaxSize;
            int.TryParse(txtLogMaxSize.Text, out int_LogMaxSize);

            if (int_LogMaxSize < 2)
            {
                int_LogMaxSize = 2;
                txtLogMaxSize.Text = "2";
            }
            else if (int_LogMaxSize > 1024)
            {
                int_LogMaxSize = 1024;
                txtLogMaxSize.Text = "1024";
            }
            dataLog.SetMaxFileSize(int_LogMaxSize);

            // The stop branch clears enableLogging, so a new file is chosen only right after a
            // successful start.
            if (dataLog.enableLogging)
            {
                try
                {
                    // The name is built as the base name without ".txt", an underscore, the date
                    // in yyyy_MM_dd form and ".csv". The date makes one file per day unless a
                    // suffix is needed.
                    string fileName = "Battery_Data_Log.txt";

                    fileName = fileName.Remove((fileName.Length - 4), 4);
                    fileName = fileName + "_"      // Add date
                        + DateTime.Now.ToString("yyyy_MM_dd") + ".csv";

                    // The search uses the current working directory, which is also where the
                    // relative name given to StreamWriter below is resolved.
                    DirectoryInfo di = new DirectoryInfo(Directory.GetCurrentDirectory());
                    FileInfo[] fileList = di.GetFiles(fileName);
                    // The extension is dropped so that a "(n)" counter can be inserted before it.
                    fileName = fileName.Remove((fileName.Length - 4), 4);

                    // When today's file exists, counters are tried upward until a free name is
                    // found. "(0)" is appended and then replaced with "(1)" before the first
                    // check, so the first candidate is name(1).csv, then name(2).csv, and so on.
                    if (fileList.Length != 0)
                    {
                        int i = 0;
                        fileName = fileName + "(" + i + ")";
                        while (fileList.Length != 0)
                        {
                            i++;
                            fileName = fileName.Remove((fileName.Length - 3), 3);
                            // From 11 on, the previous suffix has four characters, and from 101 on
                            // five, so one more character is removed for each.
                            if (i > 10)
                            {
                                fileName = fileName.Remove((fileName.Length - 1), 1);
                            }
                            if (i > 100)
                            {
                                fileName = fileName.Remove((fileName.Length - 1), 1);
                            }
                            fileName = fileName + "(" + i + ")";
                            fileList = di.GetFiles(fileName + ".csv");
                        }
                    }
                    fileName = fileName + ".csv";
                    // The chosen name is free, so the writer creates the file and adds the start
                    // stamp. Disposing it closes the file again; later rows go through dataLog
                    // using the name set just below.
                    using (TextWriter tw = new StreamWriter(fileName, true))
                    {
                        tw.WriteLine("Log started: " + DateTime.Now.ToString("yyyy.MM.dd  HH:mm:ss"));
                    }

                    dataLog.SetDataLogFileName(fileName);

                    txBoxDataLogFilename.Text = "Data Log File Name: " + fileName;
                }
                catch (Exception ex)
                {
                    // No file to log into: the error is shown and a second click takes the stop
                    // branch above, which turns logging off again.
                    MessageBox.Show(ex.Message, "Warning...");
                    BtnStartLog_Click(sender, e);
                }
            }
        }

        #endregion   // Data logging

        #region Settings

        /// <summary>
        /// Keyed by combo box name. PeripheralsComboBoxClick records an old selection only for
        /// boxes listed here.
        /// </summary>
        public Dictionary<string, int> SettingsComboboxes { get; set; }

        /// <summary>
        /// On focus, raises settingsFetchFromBmsStoped and stores the box's current number in
        /// activeTextBoxValue. SettingstextBoxLeave compares against that baseline and hands it to
        /// SetTextBoxBlink on out-of-range input. settingsChanged marks that a baseline was
        /// captured.
        /// </summary>
        private void SettingstextBoxEnter(object sender, RoutedEventArgs e)
        {
            TextBox TB = (TextBox)sender;
            settingsFetchFromBmsStoped = true;
            if ((sender is TextBox) && (!string.IsNullOrEmpty(((TextBox)sender).Text.Replace(" ", ""))) && (((TextBox)sender).Text.Replace(" ", "") != "-"))
            {
                // Commas become dots so both decimal separators parse under the invariant culture.
                // A lone "-" (an unset value) is skipped above and other text that is not numeric
                // here; both keep the previous value.
                double enteredValue;
                if (Double.TryParse(((TextBox)sender).Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                               NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                               CultureInfo.InvariantCulture, out enteredValue))
                {
                    activeTextBoxValue = enteredValue;
                    settingsChanged = true;
                }
            }
        }

        /// <summary>
        /// The key filter lets through digits, both minus keys, and the comma and period keys;
        /// every other key is swallowed and also raises settingsFetchFromBmsStoped. Return is not
        /// on the allow list, so it is swallowed and then used only to move focus.
        /// </summary>
        private void KeyPress_Callback(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Subtract) ||              // Dash key on numpad
                (e.Key == Key.OemComma) ||              // Comma key
                (e.Key == Key.OemPeriod) ||              // "." key
                (e.Key == Key.Decimal) ||                // "." key number pad
                (e.Key == Key.OemMinus) ||               // Dash key
                ((e.Key >= Key.D0) && (e.Key <= Key.D9)) || // 0...9 key
                ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9)) ||  // Number pad numeric input
                (e.Key == Key.Oem102))                      // Comma on some keyboard configurations
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
                settingsFetchFromBmsStoped = true;
            }
            if (e.Key == Key.Return)
            {
                // Moving focus onto the upload buttons takes it away from the text box, which
                // fires its leave handler and so validates the typed value.
                btnUploadSett0.Focus();
                btnUploadSett1.Focus();
                btnUploadSett2.Focus();
            }
        }

        /// <summary>
        /// The first click into an unfocused box selects all of its text. Marking the event handled
        /// stops the same click from placing the caret and undoing the selection. Clicks inside a
        /// box that already has focus behave normally.
        /// </summary>
        private void SelectAll(object sender, MouseButtonEventArgs e)
        {
            TextBox tb = (sender as TextBox);
            if (tb == null)
                return;
            if (!tb.IsKeyboardFocusWithin)
            {
                tb.SelectAll();
                e.Handled = true;
                tb.Focus();
            }
        }

        /// <summary>
        /// Validates an edited settings box when it loses focus. A lone "-" or empty text is
        /// skipped, and no range check happens. Any exception, for example from text Double.Parse
        /// rejects, is caught and ends the handler before the recheck and fetch-resume steps below.
        /// </summary>
        private void SettingstextBoxLeave(object sender, EventArgs e)
        {
            string temp = ((TextBox)sender).Text.Replace(" ", "");
            try
            {
                if ((temp != "-") && (!string.IsNullOrEmpty(temp)))
                {
                    double newTextBoxValue = Double.Parse(((TextBox)sender).Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                                          NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                                          CultureInfo.InvariantCulture);

                    TextBox settingTextBox = (TextBox)sender;

                    double minValue = 0;
                    double maxValue = 0;

                    // GetAlowedMinMax fills the range for this box's name. When it returns false,
                    // no range is known and the value is neither flagged nor queued.
                    if (GetAlowedMinMax(settingTextBox.Name, ref minValue, ref maxValue))
                    {
                        // Example: with a range of 0..100, an entry of 150 turns the box red. The
                        // baseline is passed to SetTextBoxBlink unless a file load is filling the
                        // boxes.
                        if ((newTextBoxValue < minValue) || (newTextBoxValue > maxValue))
                        {
                            ((TextBox)sender).Background = Brushes.Red;

                            if (!configLoadFromFile)
                            {
                                SetTextBoxBlink((TextBox)sender, 1000, activeTextBoxValue);
                            }
                        }
                        else if ((newTextBoxValue != activeTextBoxValue) && settingsChanged == true)
                        {
                            // settingsChanged is cleared, so leaving again without a new Enter
                            // cannot queue the same edit twice.
                            settingsChanged = false;
                            ((TextBox)sender).Background = Brushes.Green;

                            // The name is checked before it is added, so each field sits in the
                            // upload list at most once however often it is edited.
                            if (!activeSettingsFields.Contains(settingTextBox.Name))
                            {
                                activeSettingsFields.Add(settingTextBox.Name.Replace(",", "."));
                            }

                            // The pulses-per-unit value is converted to pulses per kilometer using
                            // the selected distance unit. A fraction is rounded to whole pulses, as
                            // the upload does.
                            if (settingTextBox.Name.Equals("txtDisplayPulsesPerUnit"))
                            {
                                // Math.Round rounds halves to even by default: 7.5 gives 8 pulses,
                                // but 2.5 gives 2.
                                convertedPulsesPerKilometer = settingsWindow.GetPulsesPerKilometer(settingsFields.SingleOrDefault(p => p.Key == txtDisplayPulsesPerUnit.Name), ref maxSettingsValues, GetComboBoxSelectedItemName(ref cbDisplayDistanceUnit),
                                   (uint)Math.Round(newTextBoxValue));
                            }

                            // Marking the field as set by the user records that its current value
                            // came from an edit and not from the BMS.
                            settingsFields[settingTextBox.Name].registerComboBoxState = comboBoxState_e.ValueSetByUser;
                            lblConfigurationStatus.Content = "Status: Configuration edited by user";
                        }
                        else
                        {
                            CommonFunctions.DebugPrint("activeTextBoxValue not set or = newTextBoxValue or settingsChanged = false");
                        }
                    }
                    else
                    {
                        CommonFunctions.DebugPrint("Units not selected");
                    }
                }
                else
                {
                    CommonFunctions.DebugPrint("TextBox empty or /'-/'");
                }

                // After a file load, or once the first read is done, all text boxes are rechecked
                // and tooltips refreshed, whatever this particular box held.
                if (configLoadFromFile || firstSettingsRead)
                {
                    ReportWrongSelectedTxBoxSettings();
                    SetSettingsToolTips();
                }

                // The fetch flag drops only when no edit is waiting for upload, so pending values
                // are not overwritten by a poll.
                if (activeSettingsFields.Count == 0)
                {
                    settingsFetchFromBmsStoped = false;
                }
            }
            catch (Exception ex)
            {
                string ms = ex.Message;
            }
        }

        /// <summary>
        /// Baseline for the log timeout and size boxes. An empty box takes 1 or 100, the same
        /// defaults BtnStartLog_Click writes into empty boxes. KeyPress_LogCallback limits typing
        /// to digits, so the text parses with the invariant culture and needs no comma handling.
        /// </summary>
        private void SettingsLogTextBoxEnter(object sender, RoutedEventArgs e)
        {
            TextBox TB = (TextBox)sender;

            if (!(string.IsNullOrEmpty(TB.Text) || string.IsNullOrWhiteSpace(TB.Text)))
            {
                activeLogTextBoxOldValue = Double.Parse(TB.Text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                               NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                               CultureInfo.InvariantCulture);

                settingsLogChanged = true;
            }
            else
            {
                if (TB == txtLogTimeout)
                {
                    activeLogTextBoxOldValue = 1;
                }
                else if (TB == txtLogMaxSize)
                {
                    activeLogTextBoxOldValue = 100;
                }
                settingsLogChanged = true;
            }
        }

        /// <summary>
        /// Only digit keys pass, so typed text in the log boxes is a non-negative whole number.
        /// Return is swallowed and moves focus to the start button, which fires the leave handler.
        /// </summary>
        private void KeyPress_LogCallback(object sender, KeyEventArgs e)
        {
            if (((e.Key >= Key.D0) && (e.Key <= Key.D9)) ||       // 0...9 key
                 ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9)))  // Number pad numeric input
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
            if (e.Key == Key.Return)
            {
                btnStartLog.Focus();
            }
        }

        /// <summary>
        /// The ranges match the clamps in BtnStartLog_Click: 1..3600 for the timeout and 2..1024
        /// for the size; 1..10 applies to any other box wired here. Empty text becomes 0, below
        /// every minimum, so it is flagged. Example: size "2000" turns red and the old value is
        /// passed to SetTextBoxBlink.
        /// </summary>
        private void SettingsLogTextBoxLeave(object sender, EventArgs e)
        {
            double minValue = 1;
            double maxValue = 10.0;

            TextBox TB = (TextBox)sender;
            try
            {
                if (!(string.IsNullOrEmpty(TB.Text) || string.IsNullOrWhiteSpace(TB.Text)))
                {
                    activeLogTextBoxNewValue = Double.Parse(TB.Text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                   NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                   CultureInfo.InvariantCulture);

                    settingsLogChanged = true;
                }
                else
                {
                    activeLogTextBoxNewValue = 0;
                    settingsLogChanged = true;
                }

                if (TB == txtLogTimeout)
                {
                    minValue = 1;
                    maxValue = 3600;
                }
                else if (TB == txtLogMaxSize)
                {
                    minValue = 2;
                    maxValue = 1024;
                }
                if ((activeLogTextBoxNewValue < minValue) || (activeLogTextBoxNewValue > maxValue))
                {
                    TB.Background = Brushes.Red;
                    SetTextBoxBlink(TB, 1000, activeLogTextBoxOldValue);
                }
                else if ((activeLogTextBoxNewValue != activeLogTextBoxOldValue) && settingsLogChanged)
                {
                    // A valid change clears settingsLogChanged, turns the box green and passes the
                    // new value to SetTextBoxBlink.
                    settingsLogChanged = false;
                    TB.Background = Brushes.Green;
                    SetTextBoxBlink(TB, 1000, activeLogTextBoxNewValue);
                }
            }
            catch (Exception ex)
            {
                string ms = ex.Message;
            }
        }

        /// <summary>
        /// Focus alone raises settingsFetchFromBmsStoped and turns the box green, even before its
        /// state changes.
        /// </summary>
        private void ChBox_Enter(object sender, RoutedEventArgs e)
        {
            settingsFetchFromBmsStoped = true;
            ((CheckBox)sender).Background = Brushes.Green;
        }

        /// <summary>
        /// Every check box wired here queues the same single entry, so the safety options are
        /// uploaded as one field whichever box was touched.
        /// </summary>
        private void ChBox_Leave(object sender, RoutedEventArgs e)
        {
            if (!activeSettingsFields.Contains("chBoxSafetyOptions"))
            {
                activeSettingsFields.Add("chBoxSafetyOptions");
            }
        }

        /// <summary>
        /// Records the selection before the user changes it. UpdateCombobox compares the new key
        /// with oldPeripheralsComboBoxValue, and an empty selection is stored as "". Before the
        /// first settings read, opening a box does not raise the fetch flag.
        /// </summary>
        private void PeripheralsComboBoxClick(object sender, EventArgs e)
        {

            ComboBox cb = (ComboBox)sender;
            if (firstSettingsRead)
            {
                settingsFetchFromBmsStoped = true;
            }
            if (SettingsComboboxes.ContainsKey(cb.Name))
            {
                if (cb.SelectedItem != null)
                {
                    oldPeripheralsComboBoxValue = ((KeyValuePair<string, ZalvatiaComboBoxItem>)cb.SelectedItem).Key;
                }
                else
                {
                    oldPeripheralsComboBoxValue = "";
                }
            }
        }

        /// <summary>
        /// UpdateCombobox runs first. When the user picks the key that was already selected, it
        /// clears settingsFetchFromBmsStoped, so the block below is skipped and nothing is marked
        /// as edited.
        /// </summary>
        private void PeripheralsSettingsChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox)
            {
                ComboBox box = (sender as ComboBox);
                UpdateCombobox(comboBoxState_e.ValueSetByUser, box);

                if (settingsFetchFromBmsStoped && (box.SelectedItem != null))
                {
                    settingsState = settingsState_e.SettingsViewUpdated;
                    SettingsCbChangedChecker(box);
                    lblConfigurationStatus.Content = "Status: Configuration edited by user";
                }

                if (configLoadFromFile)
                {
                    ReportWrongSelectedComboSettings();
                    ReportWrongSelectedTxBoxSettings();
                    SetSettingsToolTips();
                }
            }
        }

        /// <summary>
        ///  Save settings to activeSettingsFields list for writing on BMS.
        /// </summary>
        /// <param name="box"></param>
        public void UpdateCombobox(comboBoxState_e editedBy, ComboBox box)
        {
            // Nothing happens while settings are read-only or nothing is selected. Re-selecting
            // the key recorded on click lowers the fetch flag and returns without queuing
            // anything.
            if (!isSettingsReadOnly && (box.SelectedItem != null))
            {
                if (((KeyValuePair<string, ZalvatiaComboBoxItem>)box.SelectedItem).Key == oldPeripheralsComboBoxValue)
                {
                    settingsFetchFromBmsStoped = false;
                    return;
                }

                if (settingsFetchFromBmsStoped)
                {
                    settingsFields[box.Name].registerComboBoxState = editedBy;

                    // The index is kept in activeComboBoxValue, while the upload list holds only
                    // the box's name.
                    activeComboBoxValue = box.SelectedIndex;

                    box.Background = Brushes.Green;
                    if (!activeSettingsFields.Contains(box.Name))
                    {
                        activeSettingsFields.Add(box.Name.Replace(",", "."));
                    }

                    // A change of distance unit also updates the pulses-per-unit value through
                    // UpdatePulsesPerUnitValue, so it stays consistent with the new unit.
                    if (box == cbDisplayDistanceUnit)
                    {
                        UpdatePulsesPerUnitValue(comboBoxState_e.ValueSetByUser, ref settingsWindow, GetComboBoxSelectedItemName(ref cbDisplayDistanceUnit));
                    }
                }
            }
        }

        /// <summary>
        /// Red is first cleared from the seven shared-pin boxes, and the changed key is removed
        /// from the yellow lists. The switch on the box name then runs the pin-ownership,
        /// precharge, charger or protocol check for that box. ReportIOMultipleUsage and
        /// ReportWrongSelectedComboSettings run after every case.
        /// </summary>
        public void SettingsCbChangedChecker(ComboBox box)
        {
            var item = (KeyValuePair<string, ZalvatiaComboBoxItem>)box.SelectedItem;
            if (cbSinglePortST.Background == Brushes.Red)
            {
                cbSinglePortST.Background = Brushes.Green;
            }
            if (cbLoadSwitchType.Background == Brushes.Red)
            {
                cbLoadSwitchType.Background = Brushes.Green;
            }
            if (cbLoadWakeup.Background == Brushes.Red)
            {
                cbLoadWakeup.Background = Brushes.Green;
            }
            if (cbLoadPrecharge.Background == Brushes.Red)
            {
                cbLoadPrecharge.Background = Brushes.Green;
            }
            if (cbDisplaySpeedSensorInput.Background == Brushes.Red)
            {
                cbDisplaySpeedSensorInput.Background = Brushes.Green;
            }
            if (cbChargerDetection.Background == Brushes.Red)
            {
                cbChargerDetection.Background = Brushes.Green;
            }
            if (cbChargerSwitchType.Background == Brushes.Red)
            {
                cbChargerSwitchType.Background = Brushes.Green;
            }
            RemoveFromYellowList(settingsFields.SingleOrDefault(p => p.Key == box.Name), ((KeyValuePair<string, ZalvatiaComboBoxItem>)box.SelectedItem).Key);
            switch (box.Name)
            {
                case "cbMode":
                    {
                        // Enable or disable fields depending on selected mode.
                        SwitchPortMode(GetComboBoxSelectedItemName(ref box));
                        PrechargeChecker();
                        break;
                    }

                case "cbSinglePortST":
                    {
                        // While the box is disabled and the first read has not finished, the key
                        // is only remembered in lastSelected_SPST_Item and no pin is claimed. The
                        // load and charger switch cases below follow the same rule.
                        if (cbSinglePortST.IsEnabled)
                        {
                            OwnSharedPin_SPST(item.Key);
                            PrechargeChecker();
                        }
                        else
                        {
                            if (!firstSettingsRead)
                            {
                                lastSelected_SPST_Item = item.Key;
                            }
                        }
                        break;
                    }

                case "cbLoadSwitchType":
                    {
                        if (cbLoadSwitchType.IsEnabled)
                        {
                            OwnSharedPin_LST(item.Key);
                            PrechargeChecker();
                        }
                        else
                        {
                            if (!firstSettingsRead)
                            {
                                lastSelected_LST_Item = item.Key;
                            }
                        }
                        break;
                    }

                case "cbLoadWakeup":
                    {
                        OwnSharedPin_LI(item.Key);
                        PrechargeChecker();
                        break;
                    }

                case "cbLoadPrecharge":
                    {
                        OwnSharedPin_LPC(item.Key);
                        break;
                    }

                case "cbChargerTypes":
                    {
                        ChargerTypeSettingsChecker();
                        break;
                    }

                case "cbChargerDetection":
                    {
                        OwnSharedPin_CD(item.Key);
                        PrechargeChecker();
                        break;
                    }

                case "cbChargerSwitchType":
                    {
                        if (cbChargerSwitchType.IsEnabled)
                        {
                            OwnSharedPin_CST(item.Key);
                            PrechargeChecker();
                        }
                        else
                        {
                            if (!firstSettingsRead)
                            {
                                lastSelected_CST_Item = item.Key;
                            }
                        }
                        break;
                    }

                case "cbDisplaySpeedSensorInput":
                    {
                        OwnSharedPin_DSI(item.Key);
                        PrechargeChecker();
                        break;
                    }

                case "cbDisplayProtocol":
                    {
                        CommunicationSettingsChecker();
                        break;
                    }

                case "cbDisplayBroadcast":
                    {
                        // The selected item's isEnabled flag decides the result: a disabled choice
                        // turns the box red and sets wrongSettingsBroadcast, which
                        // BtnUploadSettingsClick checks before it uploads.
                        settingsBroadcastSelected = true;
                        if (GetComboBoxSelectedItemKeyValuePair(ref cbDisplayBroadcast).Value.isEnabled)
                        {
                            if (cbDisplayBroadcast.Background == Brushes.Red)
                            {
                                cbDisplayBroadcast.Background = Brushes.Green;
                            }
                            wrongSettingsBroadcast = false;
                        }
                        else
                        {
                            cbDisplayBroadcast.Background = Brushes.Red;
                            wrongSettingsBroadcast = true;
                        }
                        break;
                    }
            }
            ReportIOMultipleUsage();
            ReportWrongSelectedComboSettings();
        }

        /// <summary>
        ///  Writing new settings to BMS.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnUploadSettingsClick(object sender, EventArgs e)
        {
            // Raised before anything else, so no fetch overwrites the fields while they are
            // written.
            settingsFetchFromBmsStoped = true;

            if (bmsInterface.isOpen && firstSettingsRead)
            {
                // The upload needs all six yellow lists empty and none of the three wrong-settings
                // flags set; otherwise only the warning is shown.
                if ((aido1YellowList.Count == 0) && (aido2YellowList.Count == 0) && (dido1YellowList.Count == 0) && (dido2YellowList.Count == 0) &&
                    (aiho1YellowList.Count == 0) && (aiho2YellowList.Count == 0) && !wrongSettingsComboSelected && !wrongSettingsTxBoxSelected && !wrongSettingsBroadcast)
                {
                    configLoadFromFile = false;
                    settingsBroadcastSelected = false;

                    try
                    {
                        // needInterface asks the polling side to give up the interface. WaitOne
                        // blocks this thread until interfaceCanBeUsed is signaled, and only then
                        // is _interfaceLocker taken.
                        needInterface = true;
                        interfaceCanBeUsed.WaitOne();

                        lock (_interfaceLocker)
                        {
                            if (!isSettingsReadOnly)
                            {
                                Thread.Sleep(20);

                                int size = 0;
                                // The transmit buffer is built from activeSettingsFields. A size
                                // of 0 means nothing was packed, and only then is the write
                                // skipped.
                                FillSmartModbusTransmitBuf13(3, ref txBuffer, activeSettingsFields, ref size);

                                if (size != 0)
                                {
                                    modbusDriver.SendFc11_13(CommonConstants.MODBUS_SLAVE_ADDR, 13, (byte)size, txBuffer, ref writeStatus);
                                    Thread.Sleep(20);
                                }

                                // Refresh interface after uploading new settings.
                                ControlSettingsOnCommunicationChanges(false);
                                // Clearing firstSettingsRead makes the start-logging, upload and
                                // firmware checks that test it fail until it is set again.
                                firstSettingsRead = false;
                                MarkToUpdateSettingsMinMax();

                                DehighlightFields();

                                // Reset warning flags.
                                temperatureSensorTypeWarned = false;
                                extCurrentSensorTypeWarned = false;
                                chargerSwitchTypeWarned = false;
                                chargerDetectPinWarned = false;
                                regLoadSTTBS = false;
                                regChargerSTTBS = false;

                                liveDataWindow.ResetSocUpdateStatus();

                                lblConfigurationStatus.Content = "Status: Configuration uploaded to BMS";

                                isTaskRunning = true;
                            }
                            else
                            {
                                // In the read-only branch nothing is written. Polling is restarted
                                // if its task has ended, and the user is warned.
                                isTaskRunning = true;

                                if (modbusTask.IsCompleted)
                                {
                                    modbusTask = Task.Factory.StartNew(() => { ModbusCommunication(); });
                                }

                                MessageBox.Show("Something wrong with communication!", "Warning...");
                            }

                            needInterface = false;
                            // The pulse is sent while the lock is still held, so a thread waiting
                            // on _interfaceLocker can continue once this block exits.
                            Monitor.Pulse(_interfaceLocker);
                        }
                    }
                    catch
                    {
                        // The interface is handed back to the polling loop, which may be waiting
                        // for the pulse the lock block above did not reach.
                        needInterface = false;
                        lock (_interfaceLocker)
                        {
                            Monitor.Pulse(_interfaceLocker);
                        }
                        MessageBox.Show("Something wrong, please check connection!", "Warning...");

                        isTaskRunning = true;
                        // Polling is restarted only if modbusTask has finished, so a loop that is
                        // still running is never doubled.
                        if (modbusTask.IsCompleted)
                        {
                            modbusTask = Task.Factory.StartNew(() => { ModbusCommunication(); });
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Wrong settings. Make sure all settings are correct!", "Warning...");
                }
            }
            else
            {
                MessageBox.Show("Communication must be valid for uploading settings!", "Warning...");
            }

            Thread.Sleep(20);

            // After a file load the fetch flag stays raised, so the loaded values are not
            // overwritten before they are uploaded; in every other case fetching may resume.
            if (!configLoadFromFile)
            {
                settingsFetchFromBmsStoped = false;
            }
            settingsState = settingsState_e.SettingsBufferEmpty;
            Thread.Sleep(10);
        }

        /// <summary>
        /// Text boxes and check boxes are reset to a fixed white. For combo boxes ClearValue is
        /// used instead, so their background falls back to the style's value and is not fixed
        /// locally. Any exception is caught and stops the loop at that point.
        /// </summary>
        private void DehighlightFields()
        {
            try
            {
                foreach (TextBox item in GetTabTextBoxes(grdCellSettings))
                {
                    item.Background = Brushes.White;
                }
                foreach (TextBox item in grdCriticalEvents.Children.OfType<TextBox>())
                {
                    item.Background = Brushes.White;
                }
                foreach (CheckBox item in grdSafetyOptions.Children.OfType<CheckBox>())
                {
                    item.Background = Brushes.White;
                }
                foreach (TextBox item in grdDisplay0.Children.OfType<TextBox>())
                {
                    item.Background = Brushes.White;
                }
                foreach (ComboBox item in grdMode.Children.OfType<ComboBox>())
                {
                    item.ClearValue(ComboBox.BackgroundProperty);
                }
                foreach (ComboBox item in grdLoad0.Children.OfType<ComboBox>())
                {
                    item.ClearValue(ComboBox.BackgroundProperty);
                }
                foreach (ComboBox item in grdCharger0.Children.OfType<ComboBox>())
                {
                    item.ClearValue(ComboBox.BackgroundProperty);
                }
                foreach (ComboBox item in grdDisplay0.Children.OfType<ComboBox>())
                {
                    item.ClearValue(ComboBox.BackgroundProperty);
                }
                foreach (ComboBox item in grdTemperature0.Children.OfType<ComboBox>())
                {
                    item.ClearValue(ComboBox.BackgroundProperty);
                }
                foreach (ComboBox item in grdExtCurrentSensor0.Children.OfType<ComboBox>())
                {
                    item.ClearValue(ComboBox.BackgroundProperty);
                }
            }
            catch (Exception ex)
            {
                string ms = ex.Message;
            }
        }
        #endregion  // Settings

        #region Firmware
        /// <summary>
        /// Opens a firmware file, splits it into chunks with GetFileInChunks and starts
        /// BootloaderCom on a task. The upload is allowed when the port is open and the first
        /// settings read is done, when the status label reads " In Bootloader", or when
        /// numberFirmwareVersion lies between 1 and 99.
        /// </summary>
        private void BtnUpdateFirmware_Click(object sender, EventArgs e)
        {
            openFirmwareDialog.Filter = "BMS files (*.bms)|*.bms|All files (*.*)|*.*";
            int chunckCount = 0;
            int lastPacketSize = 0;
            needUpdateFirmwareLabel = true;
            if ((bmsInterface.isOpen && firstSettingsRead) || ((bmsInterface.isOpen && lblOnlineStatus.Content.ToString().Equals(" In Bootloader")) || ((numberFirmwareVersion > 0) && (numberFirmwareVersion < 100) && bmsInterface.isOpen)))
            {
                try
                {
                    byte[][] choppedFile = new byte[MAX_CHUNK_COUNT][];

                    int i = 0;
                    for (i = 0; i < choppedFile.Length; i++)
                    {
                        choppedFile[i] = new byte[MAX_CHUNK_SIZE];
                    }

                    if (openFirmwareDialog.ShowDialog() == true)
                    {
                        restartStopSettings = true;
                        FillEmptySettingsWindow();
                        string tmpFilename = openFirmwareDialog.FileName;
                        choppedFile = GetFileInChunks(tmpFilename, MAX_CHUNK_SIZE, MAX_CHUNK_COUNT, ref chunckCount, ref lastPacketSize);
                        // The chunk array is cut to the count GetFileInChunks reported. Example: a
                        // count of 0 leaves an empty array, and the checks below then start no
                        // task.
                        Array.Resize(ref choppedFile, chunckCount);
                        // A previous bootloader task is told to finish and awaited before a new
                        // one starts, so two tasks never talk over the serial line at once. A file
                        // that could not be read leaves no chunks, and then no upload starts.
                        if (bootloaderTask != null && chunckCount > 0)
                        {
                            bootloaderFinished = true;
                            bootloaderTask.Wait();
                            bootloaderFinished = false;
                            bootloaderTask = Task.Factory.StartNew(() => { BootloaderCom(choppedFile, lastPacketSize); });
                        }
                        // ask must be true for this start. It is cleared here, so later uploads go
                        // through the wait-and-restart branch above.
                        if (ask && chunckCount > 0)
                        {
                            ask = false;
                            bootloaderTask = Task.Factory.StartNew(() => { BootloaderCom(choppedFile, lastPacketSize); });
                            needUpdateFirmwareLabel = true;
                        }
                    }
                    else
                    {
                        // When the dialog is cancelled, no upload starts; polling is restarted if
                        // its task has finished.
                        isTaskRunning = true;
                        needUpdateFirmwareLabel = true;
                        if (modbusTask.IsCompleted)
                        {
                            modbusTask = Task.Factory.StartNew(() => { ModbusCommunication(); });
                        }
                    }
                }
                catch
                {
                    MessageBox.Show("Something wrong, please check connection!", "Warning...");

                    isTaskRunning = true;
                    needUpdateFirmwareLabel = true;
                    if (modbusTask.IsCompleted)
                    {
                        modbusTask = Task.Factory.StartNew(() => { ModbusCommunication(); });
                    }
                }

                // Lowered after every attempt within this branch, whether the upload started, was
                // cancelled or threw.
                settingsFetchFromBmsStoped = false;
            }
            else
            {
                MessageBox.Show("Communication must be valid for updating firmware!", "Warning...");
            }
        }
        
        #endregion      // Firmware
    }
}
