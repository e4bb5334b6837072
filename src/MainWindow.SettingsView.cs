/*
 * Fills, checks and annotates the BMS settings tab of the main window from one SettingsTab
 * snapshot. FillSettingsWindow scales the raw register values into text boxes, sets the enumerated
 * settings in combo boxes, refreshes the pulses-per-unit box for the chosen distance unit, and
 * then runs the queued combo box checkers and the text box range checks.
 * TestAndUpdateSettingsComboBox queues the names of combo boxes it changes in comboboxesToCheck,
 * and PerformCheckers drains that queue. The range checks and the tooltips both take their limits
 * from GetAlowedMinMax. It derives those limits from the min/max register tables and the selected
 * distance unit. When a configuration comes from a file, it also uses the neighbouring fields and
 * the hardware combination. The per-field state in settingsFields decides whether a BMS read may
 * overwrite a value the user has edited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Management;
using System.Windows.Threading;
using System.Globalization;
using System.Drawing;
using CommonZALVATIAStuff;
using System.Windows.Media.Effects;

namespace Battery_Insider
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the distance-sensor pulse count in the unit chosen in the distance unit combo box.
        /// The count per kilometre comes from the BMS snapshot, unless the field state says the
        /// user edited it; then the converted user value is used. FillSettingsWindow calls this
        /// with ValueSetByBMS right after updating the unit combo box, so the conversion uses the
        /// unit just read from the BMS.
        /// </summary>
        private void UpdatePulsesPerUnitValue(comboBoxState_e editedBy, ref SettingsTab settings, string selectedDistanceUnit)
        {
            // Stays 0 if the field state matches none of the branches below, so the box would then
            // show 0.
            uint pulsesPerKm = 0;
            try
            {
                // Throws if the pulses box has no settingsFields entry. The empty catch then
                // leaves both the text and the tooltip unchanged.
                comboBoxState_e txtBoxState = settingsFields[txtDisplayPulsesPerUnit.Name].registerComboBoxState;

                if ((txtBoxState == comboBoxState_e.ValueNotSet) ||
                    (txtBoxState == comboBoxState_e.ValueSetByBMS))
                {
                    pulsesPerKm = settings.pulsePerUnit;
                }
                else if (txtBoxState == comboBoxState_e.ValueSetByUser)
                {
                    // Set by ReportWrongSelectedTxBoxSettings when a pulses value that was out of
                    // range has been corrected.
                    pulsesPerKm = convertedPulsesPerKilometer;
                }
                // Integer division truncates. With 5000 pulses per km, Meters shows 5, Feet shows
                // 1 (5000/3281) and Yards shows 4 (5000/1093). A unit not listed here leaves the
                // text as it was.
                switch (selectedDistanceUnit)
                {
                    // ADD UNIT HERE
                    case "Meters":
                        txtDisplayPulsesPerUnit.Text = (pulsesPerKm / 1000).ToString();
                        break;
                    case "Kilometers":
                        txtDisplayPulsesPerUnit.Text = pulsesPerKm.ToString();
                        break;
                    case "Feet":
                        txtDisplayPulsesPerUnit.Text = (pulsesPerKm / 3281).ToString();
                        break;
                    case "Miles":
                        txtDisplayPulsesPerUnit.Text = (Math.Round((double)(pulsesPerKm * 1.609344f), 0, MidpointRounding.AwayFromZero)).ToString("0");
                        break;
                    case "Yards":
                        txtDisplayPulsesPerUnit.Text = (pulsesPerKm / 1093).ToString();
                        break;
                    default:
                        break;
                }
                // Only a BMS-driven refresh marks the field as BMS-owned. Other callers keep the
                // current state, so a user edit is not taken back.
                if (editedBy == comboBoxState_e.ValueSetByBMS)
                {
                    settingsFields[txtDisplayPulsesPerUnit.Name].registerComboBoxState = editedBy;
                }
                UpdatePulsesPerUnitToolTip();
            }
            catch { }
        }
        /// <summary>
        /// Copies one settings snapshot into the settings tab and then checks it. Values held in
        /// thousandths are divided by 1000 and shown with two decimals, capacity is divided by 100
        /// and shown with one decimal, and whole-number settings are shown unchanged. The first
        /// read takes a different path from later reads. The method ends by moving settingsState
        /// through SettingsViewUpdated to SettingsChecked.
        /// </summary>
        public void FillSettingsWindow(SettingsTab settings)
        {
            float voltage;

            // Example: a raw value of 4200 becomes 4.2 and is shown as "4.20".
            voltage = ((float)settings.fullyChVolt / 1000);
            txtFullCharVolt.Text = voltage.ToString("0.00");
            voltage = ((float)settings.fullyDischVolt / 1000);
            txtFullDischVolt.Text = voltage.ToString("0.00");
            txtFastChargingCur.Text = settings.fastChCurrent.ToString("0");
            voltage = ((float)settings.earlyBalanceThresh / 1000);
            txtEarlyBalanThresh.Text = voltage.ToString("0.00");
            voltage = ((float)settings.chargeFinCur / 1000);
            txtChargeFinCur.Text = voltage.ToString("0.00");
            // Capacity is held in hundredths, so 5000 is shown as "50.0".
            voltage = ((float)settings.batteryCap / 100);
            txtBattCapacity.Text = voltage.ToString("0.0");
            txtNumSeriesCells.Text = settings.numOfCells.ToString("0");
            txtAllowDisbalace.Text = settings.allowDisbalance.ToString("0");
            // Without a state-of-charge update the box gets the "-" placeholder, which
            // CheckTxBoxOnConfigLoaded skips instead of parsing.
            if (!liveDataWindow.GetSocUpdateStatus())
            {
                txtNewSOC.Text = "-";
            }
            else
            {
                // The live value is scaled down by 1,000,000 and shown without decimals, so
                // 85000000 becomes "85".
                voltage = ((float)liveDataWindow.GetSOC() / 1000000);
                txtNewSOC.Text = voltage.ToString("0");
            }
            voltage = ((float)settings.maxAllowedVolt / 1000);
            txtOverVoltCutOff.Text = voltage.ToString("0.00");
            voltage = ((float)settings.minAllowedVolt / 1000);
            txtUnderVoltCutOff.Text = voltage.ToString("0.00");
            txtDischOverCurCutOff.Text = settings.criticalDischCur.ToString("0");
            txtCharOverCurCutOff.Text = settings.criticalChCur.ToString("0");
            txtOverHeatCutOff.Text = settings.overHeatCutOffValue.ToString("0");
            voltage = (float)settings.lowTempCutOffValue;
            txtLowTempCutOff.Text = voltage.ToString("0");
            txtAutoRecovery.Text = settings.autoRecovery.ToString("0");

            // On the first read only the low-power checks run. On later reads every text box is
            // range-checked and the tooltips are rebuilt from the values now shown.
            if (!firstSettingsRead)
            {
                CheckLowPowerSettings(IDTab.deviceKnown, IDTab.bmsType);
            }
            else
            {
                ReportWrongSelectedTxBoxSettings();
                SetSettingsToolTips();
            }
            // Each combo box is paired with its own warned flag, passed by reference so the callee
            // can update it.
            BMS_UpdateCombobox(ref cbMode, settings.portMode, ref portModeWarned);
            BMS_UpdateCombobox(ref cbSinglePortST, settings.singlePortSwitchType, ref singlePortSwitchTypeWarned);
            BMS_UpdateCombobox(ref cbLoadSwitchType, settings.loadSwitch, ref loadSwitchTypeWarned);
            BMS_UpdateCombobox(ref cbLoadWakeup, settings.wakeUpPin, ref loadWakeupWarned);
            BMS_UpdateCombobox(ref cbLoadPrecharge, settings.prechargePin, ref loadPrechargeWarned);
            BMS_UpdateCombobox(ref cbLoadPrechargeDuration, settings.prechargeDuration, ref loadPrechargeDurationWarned);
            BMS_UpdateCombobox(ref cbChargerTypes, settings.chargerType, ref chargerTypesWarned);
            BMS_UpdateCombobox(ref cbChargerDetection, settings.chargerDetectPin, ref chargerDetectPinWarned);
            BMS_UpdateCombobox(ref cbChargerSwitchType, settings.chargerSwitch, ref chargerSwitchTypeWarned);
            BMS_UpdateCombobox(ref cbDisplaySpeedSensorInput, settings.speedSensorInput, ref displaySpeedSensorInputWarned);
            BMS_UpdateCombobox(ref cbDisplayDistanceUnit, settings.distUnitName, ref displayDistanceUnitWarned);
            // Must come after the distance unit combo box update, because the pulses value is
            // converted to whichever unit is selected at this point.
            UpdatePulsesPerUnitValue(comboBoxState_e.ValueSetByBMS, ref settings, GetComboBoxSelectedItemName(ref cbDisplayDistanceUnit));
            BMS_UpdateCombobox(ref cbDisplayProtocol, settings.protocols, ref displayProtocolWarned);
            BMS_UpdateCombobox(ref cbDisplayBroadcast, settings.broadcastTime, ref displayBroadcastWarned);
            BMS_UpdateCombobox(ref cbTemperatureSensorType, settings.temperatureSensorType, ref temperatureSensorTypeWarned);

            // When the external sensor options are hidden or the BMS is low-power, the sensor type
            // combo box is given the value 0 instead of the BMS value.
            if (!hideExtCurrentSensorFlag && IDTab.bmsType != CommonZALVATIAStuff.bmsPowerType.LowPower)
                BMS_UpdateCombobox(ref cbExtCurrentSensorType, settings.extCurrentSensorType, ref extCurrentSensorTypeWarned);
            else
                BMS_UpdateCombobox(ref cbExtCurrentSensorType, 0, ref extCurrentSensorTypeWarned);

            // Marks the view as filled before the queued combo box checkers run.
            settingsState = settingsState_e.SettingsViewUpdated;

            PerformCheckers();

            // The I/O usage report runs only while currentSettingsChecked is false and no firmware
            // update label is pending. Setting the flag makes later reads skip it.
            if (!needUpdateFirmwareLabel && !currentSettingsChecked)
            {
                ReportIOMultipleUsage();
                currentSettingsChecked = true;
            }
            settingsState = settingsState_e.SettingsChecked;
            // First-read housekeeping. Communication-dependent controls are updated, and
            // firstSettingsRead is set so later reads take the checking branch above. Any pending
            // update or restart flag is cleared.
            if (!firstSettingsRead)
            {
                ControlSettingsOnCommunicationChanges(true);
                firstSettingsRead = true;
                if (updateInProgress)
                    updateInProgress = false;

                if (restartInProgress)
                    restartInProgress = false;
            }

            // Bit 0 of safetyOptions drives the external current sensor invert box, which is shown
            // checked only when safety options are visible and the BMS is not low-power. Bit 1
            // drives the switch diagnostics box. Example: safetyOptions 3 checks both boxes, and 2
            // checks only the diagnostics box.
            if (((settings.safetyOptions & 1) == 1) &&
                (!hideSafetyOptionsFlag) &&
                (IDTab.bmsType != CommonZALVATIAStuff.bmsPowerType.LowPower)) //safety options has internal and external current sensor invert option
            {
                cBoxExtCurrSensInvert.IsChecked = true;
            }
            else
            {
                cBoxExtCurrSensInvert.IsChecked = false;
            }

            if (((settings.safetyOptions & 2) == 2) &&
                !hideSafetyOptionsFlag)
            {
                cBoxDisableSwDiagnostics.IsChecked = true;
            }
            else
            {
                cBoxDisableSwDiagnostics.IsChecked = false;
            }
        }

        /// <summary>
        /// Enables the external sensor type combo box only when enStatus is true, the option is not
        /// hidden and the BMS is not low-power. Every other case disables it. These are the same
        /// conditions FillSettingsWindow uses to load or zero the box's value.
        /// </summary>
        private void Activate_External_Current_Sensor_Settings(bool enStatus)
        {
            if (enStatus)
            {
                if (!hideExtCurrentSensorFlag && IDTab.bmsType != CommonZALVATIAStuff.bmsPowerType.LowPower)
                {
                    cbExtCurrentSensorType.IsEnabled = true;
                }
                else
                {
                    cbExtCurrentSensorType.IsEnabled = false;
                }
            }
            else
            {
                cbExtCurrentSensorType.IsEnabled = false;
            }
        }

        /// <summary>
        /// Same rule for the invert check box, but gated by the safety options flag. It matches the
        /// conditions under which FillSettingsWindow shows bit 0 of safetyOptions.
        /// </summary>
        private void Activate_External_CurrSens_Invert_Settings(bool enStatus)
        {
            if (enStatus)
            {
                if (!hideSafetyOptionsFlag && IDTab.bmsType != CommonZALVATIAStuff.bmsPowerType.LowPower)
                {
                    cBoxExtCurrSensInvert.IsEnabled = true;
                }
                else
                {
                    cBoxExtCurrSensInvert.IsEnabled = false;
                }
            }
            else
            {
                cBoxExtCurrSensInvert.IsEnabled = false;
            }
        }

        /// <summary>
        /// Unlike the invert option, switch diagnostics stays available on low-power BMS units.
        /// Only enStatus and the hidden safety options flag decide.
        /// </summary>
        private void Activate_Disable_Switch_Diagnostics_Settings(bool enStatus)
        {
            if (enStatus)
            {
                if (!hideSafetyOptionsFlag)
                {
                    cBoxDisableSwDiagnostics.IsEnabled = true;
                }
                else
                {
                    cBoxDisableSwDiagnostics.IsEnabled = false;
                }
            }
            else
            {
                cBoxDisableSwDiagnostics.IsEnabled = false;
            }
        }

        /// <summary>
        /// Moves one entry to newIndex. Removing the entry shifts the later entries down by one, so
        /// a target after the old position is decremented. Example: [a, x, b, c] moving x to 4
        /// removes it from index 1, lowers the target to 3 and inserts there, giving [a, b, c, x].
        /// Nothing happens if the item is not found.
        /// </summary>
        private void MoveListItem(List<string> list, string itemString, int newIndex)
        {
            int oldIndex = comboboxesToCheck.IndexOf(itemString);

            if (oldIndex >= 0)
            {
                string item = list[oldIndex];
                list.RemoveAt(oldIndex);

                if (newIndex > oldIndex)
                    newIndex--;
                list.Insert(newIndex, item);
            }
        }

        /// <summary>
        /// Drains the queue of combo box names filled by TestAndUpdateSettingsComboBox. The load
        /// precharge box is moved to the end, so its checker runs after every other queued box.
        /// Names are resolved through gridLiveData.FindName, and a name that does not resolve to a
        /// ComboBox is skipped.
        /// </summary>
        public void PerformCheckers()
        {
            if (comboboxesToCheck.Count > 0)
            {
                // Passing Count as the target places the item last; MoveListItem adjusts the index
                // after removal.
                MoveListItem(comboboxesToCheck, "cbLoadPrecharge", comboboxesToCheck.Count);

                foreach (string comboBoxName in comboboxesToCheck)
                {
                    object findControl = gridLiveData.FindName(comboBoxName);
                    if (findControl is ComboBox)
                    {
                        SettingsCbChangedChecker((ComboBox)findControl);
                    }
                }
                // Clearing after the loop, not inside it, avoids changing the list while it is
                // being enumerated. Each queued box is therefore checked once per pass.
                comboboxesToCheck.Clear();
            }
        }

        /// <summary>
        /// Resets the tab to a no-data state. Every text box whose name is a settingsFields key
        /// gets the "-" placeholder, the combo boxes return to a fixed entry, and both safety check
        /// boxes are cleared.
        /// </summary>
        public void FillEmptySettingsWindow()
        {
            foreach (KeyValuePair<string, RegisterQuattro> p in settingsFields)
            {
                string txtBoxName = p.Key;
                // Text boxes are looked up by name from the application's main window. Keys with
                // no matching box are skipped.
                TextBox txtBox = FindChild<TextBox>(Application.Current.MainWindow, txtBoxName);
                if (txtBox != null)
                {
                    txtBox.Text = "-";
                }
            }
            cbMode.SelectedIndex = 0;
            cbSinglePortST.SelectedIndex = 0;
            cbLoadSwitchType.SelectedIndex = 0;
            cbLoadWakeup.SelectedIndex = 0;
            cbLoadPrecharge.SelectedIndex = 0;
            cbLoadPrechargeDuration.SelectedIndex = 0;
            cbChargerTypes.SelectedIndex = 0;
            cbChargerDetection.SelectedIndex = 0;
            cbChargerSwitchType.SelectedIndex = 0;
            cbDisplaySpeedSensorInput.SelectedIndex = 0;
            // The distance unit is the one combo box reset to its second entry rather than its
            // first.
            cbDisplayDistanceUnit.SelectedIndex = 1;
            cbDisplayProtocol.SelectedIndex = 0;
            cbDisplayBroadcast.SelectedIndex = 0;
            cbTemperatureSensorType.SelectedIndex = 0;
            cbExtCurrentSensorType.SelectedIndex = 0;
            cBoxExtCurrSensInvert.IsChecked = false;
            cBoxDisableSwDiagnostics.IsChecked = false;
        }

        /// <summary>
        /// Selects the combo box entry for a raw register value. A box in state ValueSetByUser is
        /// left alone, so a BMS read does not overwrite a user's selection. Any exception raised
        /// while looking up the box or its entry is reported through ShowBadComboBoxValueMessage.
        /// </summary>
        private void TestAndUpdateSettingsComboBox(ushort value, ref System.Windows.Controls.ComboBox box, ref bool noticedFlag)
        {
            string selectedComboBoxText = "";
            try
            {
                selectedComboBoxText = GetComboBoxSelectedItemName(ref box);

                if ((settingsFields[box.Name].registerComboBoxState == comboBoxState_e.ValueNotSet) ||
                    (settingsFields[box.Name].registerComboBoxState == comboBoxState_e.ValueSetByBMS))
                {
                    KeyValuePair<string, ZalvatiaComboBoxItem> boxItem = settingsFields[box.Name].comboBoxItems.GetItem(value);

                    // On the first read the entry is always applied. Afterwards it is applied only
                    // when it differs from the current selection, so unchanged values are not
                    // queued for checking again.
                    if (!firstSettingsRead || (boxItem.Key != selectedComboBoxText))
                    {
                        box.SelectedItem = boxItem;
                        // Queued for PerformCheckers, which FillSettingsWindow runs after all
                        // combo boxes are set.
                        comboboxesToCheck.Add(box.Name);
                        lblConfigurationStatus.Content = "Status: Configuration has been read from BMS";
                    }
                }
            }
            catch
            {
                // The catch passes true, so the first failure for this flag also highlights the
                // box.
                ShowBadComboBoxValueMessage(true, box, ref noticedFlag);
            }
        }


        /// <summary>
        /// Reports a bad combo box value once per flag. When colorComboBox is true, it switches the
        /// main tab control to index 5 through the Dispatcher, paints the box red, shows "--" and
        /// opens the drop-down. The flag is set even when colorComboBox is false, so that case only
        /// silences later reports.
        /// </summary>
        private void ShowBadComboBoxValueMessage(bool colorComboBox, System.Windows.Controls.ComboBox box, ref bool noticedFlag)
        {
            if (!noticedFlag)
            {
                if (colorComboBox)
                {
                    this.Dispatcher.BeginInvoke((Action)(() => tConMainNew.SelectedIndex = 5));
                    box.Background = System.Windows.Media.Brushes.Red;
                    box.Text = "--";
                    box.IsDropDownOpen = true;
                }
                noticedFlag = true;
            }
        }

        /// <summary>
        /// Finds the first item whose content text equals itemText and returns its generated
        /// container. The item container generator returns null when no container has been created
        /// for the item, and the method then returns null.
        /// </summary>
        private System.Windows.Controls.ComboBoxItem GetComboBoxItemByContents(ref System.Windows.Controls.ComboBox box, string itemText)
        {
            IEnumerable<object> boxItem = box.Items.Cast<object>().Where(item => (string.Compare(((ComboBoxItem)item).Content.ToString(), itemText) == 0));
            ComboBoxItem result = (ComboBoxItem)box.ItemContainerGenerator.ContainerFromItem(boxItem.ToArray()[0]);
            if (result != null)
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Range-checks one text box after values are loaded, skipping the "-" placeholder. Commas
        /// become dots before parsing with the invariant culture, so "3,65" and "3.65" both give
        /// 3.65. A value outside the limits from GetAlowedMinMax paints the box red and sets
        /// wrongSettingsFlg. A box that was red but is now in range is added to
        /// activeSettingsFields, marked ValueSetByUser and painted green. This method never clears
        /// the flag.
        /// </summary>
        public void CheckTxBoxOnConfigLoaded(ref TextBox txBox, ref bool wrongSettingsFlg)
        {
            double controlMinValue = 0, controlMaxValue = 0;
            if (txBox.Text.Equals("-"))
            {
                return;
            }
            else
            {
                double txtVal = double.Parse(txBox.Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                GetAlowedMinMax(txBox.Name, ref controlMinValue, ref controlMaxValue);

                if (txtVal < controlMinValue || txtVal > controlMaxValue)
                {
                    wrongSettingsFlg = true;
                    txBox.Background = System.Windows.Media.Brushes.Red;
                }
                else if (txBox.Background == System.Windows.Media.Brushes.Red)
                {
                    activeSettingsFields.Add(txBox.Name.Replace(",", "."));
                    // Once marked user-set, the field is no longer treated as BMS-owned by later
                    // reads.
                    settingsFields[txBox.Name].registerComboBoxState = comboBoxState_e.ValueSetByUser;
                    txBox.Background = System.Windows.Media.Brushes.Green;
                }
            }
        }

        /// <summary>
        /// Re-runs the range check on every numeric settings box and leaves
        /// wrongSettingsTxBoxSelected true if any of them is out of range. The pulses-per-unit box
        /// is handled separately, because a corrected value must also be converted back to pulses
        /// per kilometre and stored in convertedPulsesPerKilometer.
        /// </summary>
        public void ReportWrongSelectedTxBoxSettings()
        {
            double controlMinValue = 0, controlMaxValue = 0;
            // Cleared first so the result reflects only this pass.
            wrongSettingsTxBoxSelected = false;

            CheckTxBoxOnConfigLoaded(ref txtFullCharVolt, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtFullDischVolt, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtFastChargingCur, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtEarlyBalanThresh, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtChargeFinCur, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtBattCapacity, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtNumSeriesCells, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtAllowDisbalace, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtNewSOC, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtOverVoltCutOff, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtUnderVoltCutOff, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtDischOverCurCutOff, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtCharOverCurCutOff, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtOverHeatCutOff, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtLowTempCutOff, ref wrongSettingsTxBoxSelected);
            CheckTxBoxOnConfigLoaded(ref txtAutoRecovery, ref wrongSettingsTxBoxSelected);

            double pulseValue = double.Parse(txtDisplayPulsesPerUnit.Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            // The limits for this box depend on the selected distance unit.
            GetAlowedMinMax(txtDisplayPulsesPerUnit.Name, ref controlMinValue, ref controlMaxValue);

            if (pulseValue < controlMinValue || pulseValue > controlMaxValue)
            {
                wrongSettingsTxBoxSelected = true;
                txtDisplayPulsesPerUnit.Background = System.Windows.Media.Brushes.Red;
            }
            else if (txtDisplayPulsesPerUnit.Background == System.Windows.Media.Brushes.Red)
            {
                // The unit value is converted back to pulses per kilometer through the settings
                // window helper. A fraction is rounded to whole pulses, as the upload does.
                convertedPulsesPerKilometer = settingsWindow.GetPulsesPerKilometer(settingsFields.SingleOrDefault(p => p.Key == txtDisplayPulsesPerUnit.Name), ref maxSettingsValues,
                                                                    GetComboBoxSelectedItemName(ref cbDisplayDistanceUnit),
                                                                    (uint)Math.Round(pulseValue));
                // From now on UpdatePulsesPerUnitValue reads convertedPulsesPerKilometer for this
                // field instead of the BMS value.
                settingsFields[txtDisplayPulsesPerUnit.Name].registerComboBoxState = comboBoxState_e.ValueSetByUser;
                txtDisplayPulsesPerUnit.Background = System.Windows.Media.Brushes.Green;
            }
        }

        /// <summary>
        /// Works out the allowed range of a settings control in display units and writes it to min
        /// and max. It returns false and leaves min and max untouched when the control has no
        /// settingsFields entry, or when it is the pulses box and the distance unit is not
        /// recognised. Otherwise it returns true. The base range comes from the register tables at
        /// the field's start register, divided by the field's factor. When configLoadFromFile is
        /// set, several voltage and current fields get tighter bounds that depend on the hardware.
        /// </summary>
        private bool GetAlowedMinMax(string controlElementName, ref double min, ref double max)
        {
            int startReg = 0, regQnt = 0, regFactor;
            int allowedMinValue = 0, allowedMaxValue = 0;
            bool result = true;
            if (settingsFields.ContainsKey(controlElementName))
            {
                startReg = settingsFields[controlElementName].startRegister;
                regQnt = settingsFields[controlElementName].registerQuantity;
                regFactor = settingsFields[controlElementName].registerFactor;

                switch (regQnt)
                {
                    case 1:
                        // Registers 6 and 28 are read through a ushort cast, which keeps the low
                        // 16 bits as an unsigned value.
                        if (startReg == 6 || startReg == 28)
                        {
                            allowedMinValue = (ushort)minSettingsValues[startReg];
                            allowedMaxValue = ((ushort)maxSettingsValues[startReg] & 0xFFFF);
                        }
                        else
                        {
#pragma warning disable S2183 // Integral numbers should not be shifted by zero or more than their number of bits-1
                            allowedMinValue = minSettingsValues[startReg];
                            allowedMaxValue = (maxSettingsValues[startReg] & 0xFFFF);
#pragma warning restore S2183 // Integral numbers should not be shifted by zero or more than their number of bits-1
                        }
                        break;
                    // A two-register value stores its low 16 bits in the first register and its
                    // high 16 bits in the next. Example: registers 0x86A0 and 0x0001 give 0x186A0,
                    // which is 100000.
                    case 2:
                        allowedMinValue = (minSettingsValues[startReg] & 0xFFFF) | (minSettingsValues[startReg + 1] << 16);
                        allowedMaxValue = (maxSettingsValues[startReg] & 0xFFFF) | (maxSettingsValues[startReg + 1] << 16);

                        // For the pulses box the stored maximum is per kilometre. It is converted
                        // to the selected unit and rounded half away from zero. Example: 100000
                        // per km gives 100 for Meters, 30 for Feet (30.48) and 91 for Yards
                        // (91.49). The minimum is not converted.
                        if (controlElementName == txtDisplayPulsesPerUnit.Name)
                        {
                            switch (GetComboBoxSelectedItemName(ref cbDisplayDistanceUnit))
                            {
                                // ADD UNIT HERE
                                case "Meters":
                                    allowedMaxValue = (int)Math.Round((double)((float)allowedMaxValue / 1000), 0, MidpointRounding.AwayFromZero);
                                    break;
                                case "Feet":
                                    allowedMaxValue = (int)Math.Round((double)((float)allowedMaxValue / 3281), 0, MidpointRounding.AwayFromZero);
                                    break;
                                case "Miles":
                                    allowedMaxValue = (int)Math.Round((double)((float)allowedMaxValue * 1.609344f), 0, MidpointRounding.AwayFromZero);
                                    break;
                                case "Yards":
                                    allowedMaxValue = (int)Math.Round((double)((float)allowedMaxValue / 1093), 0, MidpointRounding.AwayFromZero);
                                    break;
                                case "Kilometers":
                                    break;
                                default:
                                    result = false;
                                    break;
                            }
                            if (!result)
                                return result;
                        }
                        break;
                }
                // Register values are scaled to display units by the field's factor, so a maximum
                // of 4500 with factor 1000 gives 4.5. The division is done in double, so a factor
                // of 0 gives infinity or NaN rather than an exception.
                min = ((double)allowedMinValue / regFactor);
                max = ((double)allowedMaxValue / regFactor);

                // For a configuration loaded from a file, the four voltage thresholds must stay in
                // order, each at least 0.01 from its neighbours: under-voltage cut-off, then full
                // discharge, then full charge, then over-voltage cut-off. The bounds are read from
                // the other text boxes, so they follow whatever values are shown at the time.
                // Example: full discharge 3.00 and over-voltage 4.25 allow full charge from 3.01
                // to 4.24.
                if (configLoadFromFile)
                {
                    if (controlElementName == txtFullCharVolt.Name)
                    {
                        min = double.Parse(txtFullDischVolt.Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                        max = double.Parse(txtOverVoltCutOff.Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                        min += 0.01;
                        max -= 0.01;
                    }
                    else if (controlElementName == txtOverVoltCutOff.Name)
                    {
                        min = double.Parse(txtFullCharVolt.Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                        min += 0.01;
                        // The over-voltage cut-off has a fixed ceiling of 4.5 here, and the
                        // under-voltage cut-off below has a fixed floor of 0.8. These replace the
                        // register-table bounds.
                        max = 4.5;
                    }
                    else if (controlElementName == txtFullDischVolt.Name)
                    {
                        min = double.Parse(txtUnderVoltCutOff.Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                        max = double.Parse(txtFullCharVolt.Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                        min += 0.01;
                        max -= 0.01;
                    }
                    else if (controlElementName == txtUnderVoltCutOff.Name)
                    {
                        min = 0.8;
                        max = double.Parse(txtFullDischVolt.Text.Replace(",", "."), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                        max -= 0.01;
                    }

                    // Default current limits, which a sensor and power type pair not handled below
                    // keeps. The sensor-type values chosen next are used only in the external
                    // Hall, high-power branch.
                    double cuttoff_chargeFinCurMinLimit = 0.1;
                    double cuttoff_fastChCurrentMaxLimit = 65;
                    double cuttoff_fastChCurrentCutOffLimit = 750;
                    double cuttoff_CritChCurrentMaxLimit = 750;
                    double maxCutOffFromIOs = 750;
                    double cuttoff_CritChCurrentMaxLimit_HSECS = 750;
                    double cuttoff_critDisCurrentMaxLimit = 150;
                    double cuttoff_extSensMult = 1;

                    // Matched on the exact display text of the selected sensor type. Any other
                    // text keeps the defaults above.
                    if (GetComboBoxSelectedItemName(ref cbExtCurrentSensorType) == "DHAB S/133 (75A/750A)")
                    {
                        cuttoff_CritChCurrentMaxLimit_HSECS = 750;
                        cuttoff_critDisCurrentMaxLimit = 150;
                        cuttoff_extSensMult = 1;
                    }
                    else if (GetComboBoxSelectedItemName(ref cbExtCurrentSensorType) == "ECS-50 (125A)")
                    {
                        cuttoff_CritChCurrentMaxLimit_HSECS = 125;
                        cuttoff_critDisCurrentMaxLimit = 125;
                        cuttoff_extSensMult = 1;
                    }
                    else if (GetComboBoxSelectedItemName(ref cbExtCurrentSensorType) == "ECS-100 (250A)")
                    {
                        cuttoff_CritChCurrentMaxLimit_HSECS = 250;
                        cuttoff_critDisCurrentMaxLimit = 150;
                        cuttoff_extSensMult = 1.1;
                    }
                    else if (GetComboBoxSelectedItemName(ref cbExtCurrentSensorType) == "ECS-150 (375A)")
                    {
                        cuttoff_CritChCurrentMaxLimit_HSECS = 375;
                        cuttoff_critDisCurrentMaxLimit = 150;
                        cuttoff_extSensMult = 1.1;
                    }
                    else if (GetComboBoxSelectedItemName(ref cbExtCurrentSensorType) == "ECS-200 (500A)")
                    {
                        cuttoff_CritChCurrentMaxLimit_HSECS = 500;
                        cuttoff_critDisCurrentMaxLimit = 150;
                        cuttoff_extSensMult = 1.2;
                    }
                    else if (GetComboBoxSelectedItemName(ref cbExtCurrentSensorType) == "ECS-240 (600A)")
                    {
                        cuttoff_CritChCurrentMaxLimit_HSECS = 600;
                        cuttoff_critDisCurrentMaxLimit = 150;
                        cuttoff_extSensMult = 1.2;
                    }
                    else if (GetComboBoxSelectedItemName(ref cbExtCurrentSensorType) == "ECS-250 (625A)")
                    {
                        cuttoff_CritChCurrentMaxLimit_HSECS = 625;
                        cuttoff_critDisCurrentMaxLimit = 150;
                        cuttoff_extSensMult = 1.2;
                    }

                    // External Hall sensor on a high-power BMS: the charge-finish minimum becomes
                    // the sensor multiplier. In Dual Port mode, a "Charge FET" charger switch caps
                    // the charge currents at 30; otherwise they follow the sensor's charge limit.
                    // Example: a sensor with a charge limit of 250, another charger switch and a
                    // "Discharge FET" load switch allow fast charging and charge over-current up
                    // to 250 and discharge over-current up to 150.
                    if (IDTab.currentSensor == currentSensorType.ExternalHall && IDTab.bmsType == bmsPowerType.HighPower)
                    {
                        cuttoff_chargeFinCurMinLimit = cuttoff_extSensMult;
                        if (GetComboBoxSelectedItemName(ref cbMode) == "Dual Port")
                        {
                            if (GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "Charge FET")
                            {
                                cuttoff_fastChCurrentMaxLimit = 30;
                                cuttoff_fastChCurrentCutOffLimit = 30;
                                cuttoff_CritChCurrentMaxLimit = 30;
                            }
                            else
                            {
                                cuttoff_fastChCurrentMaxLimit = 65;
                                cuttoff_fastChCurrentCutOffLimit = cuttoff_CritChCurrentMaxLimit_HSECS;
                                cuttoff_CritChCurrentMaxLimit = cuttoff_CritChCurrentMaxLimit_HSECS;
                            }
                            if (GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "Discharge FET")
                            {
                                maxCutOffFromIOs = cuttoff_critDisCurrentMaxLimit;
                            }
                            else
                            {
                                maxCutOffFromIOs = cuttoff_CritChCurrentMaxLimit_HSECS;
                            }
                        }
                        else if (GetComboBoxSelectedItemName(ref cbMode) == "Single Port")
                        {
                            if (GetComboBoxSelectedItemName(ref cbSinglePortST) == "Internal FET")
                            {
                                cuttoff_fastChCurrentMaxLimit = 30;
                                cuttoff_fastChCurrentCutOffLimit = 30;
                                cuttoff_CritChCurrentMaxLimit = 30;
                                maxCutOffFromIOs = 30;
                            }
                            else
                            {
                                cuttoff_fastChCurrentMaxLimit = 65;
                                cuttoff_fastChCurrentCutOffLimit = cuttoff_CritChCurrentMaxLimit_HSECS;
                                cuttoff_CritChCurrentMaxLimit = cuttoff_CritChCurrentMaxLimit_HSECS;
                                maxCutOffFromIOs = cuttoff_CritChCurrentMaxLimit_HSECS;
                            }
                        }
                    }
                    else if (IDTab.currentSensor == currentSensorType.InternallHall && IDTab.bmsType == bmsPowerType.HighPower)
                    {
                        cuttoff_chargeFinCurMinLimit = 1;
                        cuttoff_fastChCurrentMaxLimit = 30;
                        cuttoff_fastChCurrentCutOffLimit = 30;
                        cuttoff_CritChCurrentMaxLimit = 30;
                        if (GetComboBoxSelectedItemName(ref cbMode) == "Dual Port")
                        {
                            maxCutOffFromIOs = 150;
                        }

                        else if (GetComboBoxSelectedItemName(ref cbMode) == "Single Port")
                        {
                            maxCutOffFromIOs = 30;
                        }
                    }
                    else if (IDTab.currentSensor == currentSensorType.InternalShunt && IDTab.bmsType == bmsPowerType.LowPower)
                    {
                        cuttoff_chargeFinCurMinLimit = 0.1;
                        cuttoff_fastChCurrentMaxLimit = 30;
                        cuttoff_fastChCurrentCutOffLimit = 30;
                        cuttoff_CritChCurrentMaxLimit = 30;

                        if (GetComboBoxSelectedItemName(ref cbMode) == "Dual Port")
                        {
                            maxCutOffFromIOs = 60;
                        }

                        else if (GetComboBoxSelectedItemName(ref cbMode) == "Single Port")
                        {
                            maxCutOffFromIOs = 30;
                        }
                    }

                    // CutOff for current limits
                    if (controlElementName == txtChargeFinCur.Name)
                    {
                        // The charge-finish current may not exceed the fast charging limit chosen
                        // above. The fast charging, charge over-current and discharge over-current
                        // fields only get a new maximum; their minimum stays from the register
                        // table.
                        min = cuttoff_chargeFinCurMinLimit;
                        max = cuttoff_fastChCurrentMaxLimit;
                    }
                    else if (controlElementName == txtFastChargingCur.Name)
                    {
                        max = cuttoff_fastChCurrentCutOffLimit;
                    }
                    else if (controlElementName == txtCharOverCurCutOff.Name)
                    {
                        max = cuttoff_CritChCurrentMaxLimit;
                    }
                    else if (controlElementName == txtDischOverCurCutOff.Name)
                    {
                        max = maxCutOffFromIOs;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Collects the text boxes of a settings grid: its direct children, the children of any
        /// nested Grid, and the children of a Grid that is a GroupBox's content. Nested children
        /// are read through VisualTreeHelper. Only one level is searched inside a nested container,
        /// so a text box placed deeper is not found.
        /// </summary>
        private List<TextBox> GetTabTextBoxes(Grid grid)
        {
            List<TextBox> gridChildren = new List<TextBox>();

            UIElementCollection childrens = grid.Children;

            for (ushort v = 0; v < childrens.Count; v++)
            {
                if (childrens[v] is TextBox)
                {
                    gridChildren.Add(childrens[v] as TextBox);
                }
                else if (childrens[v] is Grid)
                {
                    int subChildrensCount = VisualTreeHelper.GetChildrenCount(childrens[v]);

                    for (int subV = 0; subV < subChildrensCount; subV++)
                    {
                        Visual subC = (System.Windows.Media.Visual)VisualTreeHelper.GetChild(childrens[v], subV);
                        if (subC is TextBox)
                        {
                            gridChildren.Add(subC as TextBox);
                        }
                    }
                }
                else if (childrens[v] is GroupBox)
                {
                    Grid groupBoxGrid = ((GroupBox)childrens[v]).Content as Grid;
                    if (groupBoxGrid != null)
                    {
                        int subChildrensCount = VisualTreeHelper.GetChildrenCount(groupBoxGrid);

                        for (int subV = 0; subV < subChildrensCount; subV++)
                        {
                            Visual subC = (System.Windows.Media.Visual)VisualTreeHelper.GetChild(groupBoxGrid, subV);
                            if (subC is TextBox)
                            {
                                gridChildren.Add(subC as TextBox);
                            }
                        }
                    }
                }
            }

            return gridChildren;
        }

        /// <summary>
        /// Adds the text boxes of the cell settings, critical events and display grids to
        /// textBoxList. Each one whose limits GetAlowedMinMax can resolve gets a tooltip with its
        /// minimum and maximum, formatted with two decimals in toolTipCulture. Controls it cannot
        /// resolve keep their previous tooltip. textBoxList is appended to on every call and is not
        /// cleared here.
        /// </summary>
        private void SetSettingsToolTips()
        {
            double minValue = 0, maxValue = 0;

            textBoxList.AddRange(GetTabTextBoxes(grdCellSettings));

            // Only direct children are taken from the critical events and display grids.
            IEnumerable<TextBox> criticalEventsTextBoxes = grdCriticalEvents.Children.OfType<TextBox>();
            foreach (TextBox textBox in criticalEventsTextBoxes)
            {
                textBoxList.Add(textBox);
            }

            IEnumerable<TextBox> displayTextBoxes = grdDisplay0.Children.OfType<TextBox>();
            foreach (TextBox textBox in displayTextBoxes)
            {
                textBoxList.Add(textBox);
            }

            foreach (Control c in textBoxList)
            {
                if (GetAlowedMinMax(c.Name, ref minValue, ref maxValue))
                {
                    string textToolTip;
                    // For auto recovery, a minimum of 0 adds a second line noting that 0 disables
                    // automatic recovery.
                    if (c.Name == "txtAutoRecovery" && minValue == 0)
                    {
                        textToolTip = "Min. Value: " + minValue.ToString("0.00", toolTipCulture) + " | "
                                       + "Max. Value: " + maxValue.ToString("0.00", toolTipCulture) + Environment.NewLine
                                       + "\"0\" - Automatic Recovery disabled!";
                    }
                    else
                    {
                        textToolTip = "Min. Value: " + minValue.ToString("0.00", toolTipCulture) + " | "
                                       + "Max. Value: " + maxValue.ToString("0.00", toolTipCulture);
                    }
                    c.ToolTip = textToolTip;
                }
            }
        }
    }
}
