/*
 * Validates the main window's configuration combo boxes, flagging disallowed selections and
 * answering which of the six bmsIO ports (AIDO1, AIDO2, DIDO1, DIDO2, AIHO1, AIHO2) are already
 * taken. Every method reads the controls' current SelectedItem and IsEnabled on each call, so
 * nothing is cached and results follow the latest selection. Because these are WPF control
 * properties, calls belong on the window's dispatcher thread. ReportWrongSelectedComboSettings
 * paints offending combos red and records the outcome in wrongSettingsComboSelected.
 * Is_IO_Available and Is_IO_AvailablePrecharge compare selected Key strings against port names and
 * differ only in whether cbLoadPrecharge counts, while IsAnyIO_UsedByControl turns one combo's
 * selection into a bmsIO value.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Battery_Insider
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region [Combo Boxes]

        /// <summary>
        /// Result of the last ReportWrongSelectedComboSettings pass: true when at least one checked
        /// combo shows a selected item whose isEnabled is false. It is cleared at the start of each
        /// pass, so it never carries over from an earlier one. Until that method runs again, the
        /// value describes the selections as they were at that call.
        /// </summary>
        public bool wrongSettingsComboSelected;

        /// <summary>
        /// Reports which port, if any, the given combo currently selects. It returns true and
        /// writes the matching bmsIO into selectedIO, or returns false with selectedIO set to
        /// UNKNOWN. selectedIO is assigned on every path, so its prior value never survives the
        /// call.
        /// </summary>
        private bool IsAnyIO_UsedByControl(ComboBox box, ref CommonZALVATIAStuff.bmsIO selectedIO)
        {
            // box is the method's own copy of the reference, so passing it by ref here cannot
            // change which combo the caller holds. The switch below matches this name exactly and
            // case-sensitively.
            string specialItemName = GetComboBoxSelectedItemName(ref box);
            switch (specialItemName)
            {
                case "AIDO1":
                    selectedIO = CommonZALVATIAStuff.bmsIO.AIDO1;
                    return true;
                case "AIDO2":
                    selectedIO = CommonZALVATIAStuff.bmsIO.AIDO2;
                    return true;
                case "DIDO1":
                    selectedIO = CommonZALVATIAStuff.bmsIO.DIDO1;
                    return true;
                case "DIDO2":
                    selectedIO = CommonZALVATIAStuff.bmsIO.DIDO2;
                    return true;
                // All three spellings of a high-side port collapse to one value and the polarity
                // is dropped: 'AIHO1 Active High', 'AIHO1 Active Low' and plain 'AIHO1' all yield
                // AIHO1 and true.
                case "AIHO1":
                case "AIHO1 Active Low":
                case "AIHO1 Active High":
                    selectedIO = CommonZALVATIAStuff.bmsIO.AIHO1;
                    return true;
                case "AIHO2":
                case "AIHO2 Active Low":
                case "AIHO2 Active High":
                    selectedIO = CommonZALVATIAStuff.bmsIO.AIHO2;
                    return true;
                // Any name not listed above falls here, for example 'AIDO3' or a differently cased
                // 'aido1'.
                default:
                    selectedIO = CommonZALVATIAStuff.bmsIO.UNKNOWN;
                    return false;
            }
        }

        /// <summary>
        /// Walks the listed combos in a fixed order and paints each one whose current selection is
        /// an item marked isEnabled false with a red background, then sets
        /// wrongSettingsComboSelected. This method only ever sets Red and resets no background. A
        /// combo painted on an earlier pass therefore keeps that colour after its selection
        /// changes, unless other code restores it.
        /// </summary>
        public void ReportWrongSelectedComboSettings()
        {
            // Reset before the checks so the flag reflects only this pass. Each failing combo
            // below can only set it to true, never clear it.
            wrongSettingsComboSelected = false;

            // cbSinglePortST, and likewise cbLoadSwitchType and cbChargerSwitchType, are checked
            // only while enabled, so a disabled switch combo holding a disallowed item is neither
            // painted nor counted. The nested if also keeps GetComboBoxSelectedItemKeyValuePair
            // from being called for a disabled combo.
            if (this.cbSinglePortST.IsEnabled)
                if (GetComboBoxSelectedItemKeyValuePair(ref this.cbSinglePortST).Value.isEnabled == false)
                {
                    this.cbSinglePortST.Background = Brushes.Red;
                    wrongSettingsComboSelected = true;
                }

            if (this.cbLoadSwitchType.IsEnabled)
                if (GetComboBoxSelectedItemKeyValuePair(ref this.cbLoadSwitchType).Value.isEnabled == false)
                {
                    this.cbLoadSwitchType.Background = Brushes.Red;
                    wrongSettingsComboSelected = true;
                }

            // From here on, combos are checked whether they are enabled or not. For example, a
            // disabled cbLoadWakeup whose selected item has isEnabled false is still painted red
            // and still sets the flag.
            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbLoadWakeup).Value.isEnabled == false)
            {
                this.cbLoadWakeup.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbLoadPrecharge).Value.isEnabled == false)
            {
                this.cbLoadPrecharge.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbLoadPrechargeDuration).Value.isEnabled == false)
            {
                this.cbLoadPrechargeDuration.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbDisplaySpeedSensorInput).Value.isEnabled == false)
            {
                this.cbDisplaySpeedSensorInput.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbDisplayDistanceUnit).Value.isEnabled == false)
            {
                this.cbDisplayDistanceUnit.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbDisplayProtocol).Value.isEnabled == false)
            {
                this.cbDisplayProtocol.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbDisplayBroadcast).Value.isEnabled == false)
            {
                this.cbDisplayBroadcast.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbChargerTypes).Value.isEnabled == false)
            {
                this.cbChargerTypes.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbChargerDetection).Value.isEnabled == false)
            {
                this.cbChargerDetection.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            // This is the third and last enable-gated check and follows the same rule as
            // cbSinglePortST.
            if (this.cbChargerSwitchType.IsEnabled)
                if (GetComboBoxSelectedItemKeyValuePair(ref this.cbChargerSwitchType).Value.isEnabled == false)
                {
                    this.cbChargerSwitchType.Background = Brushes.Red;
                    wrongSettingsComboSelected = true;
                }

            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbTemperatureSensorType).Value.isEnabled == false)
            {
                this.cbTemperatureSensorType.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }

            // This is the last check. The method returns nothing, so the outcome is available only
            // through wrongSettingsComboSelected and the painted backgrounds.
            if (GetComboBoxSelectedItemKeyValuePair(ref this.cbExtCurrentSensorType).Value.isEnabled == false)
            {
                this.cbExtCurrentSensorType.Background = Brushes.Red;
                wrongSettingsComboSelected = true;
            }
        }

        /// <summary>
        /// Runs Is_IO_UsedMultipleTimes once for each of the six ports in a fixed order. Any value
        /// those calls return is discarded here, so this method itself reports no result to its
        /// caller.
        /// </summary>
        public void ReportIOMultipleUsage()
        { 
            Is_IO_UsedMultipleTimes(CommonZALVATIAStuff.bmsIO.AIDO1);
            Is_IO_UsedMultipleTimes(CommonZALVATIAStuff.bmsIO.AIDO2);
            Is_IO_UsedMultipleTimes(CommonZALVATIAStuff.bmsIO.DIDO1);
            Is_IO_UsedMultipleTimes(CommonZALVATIAStuff.bmsIO.DIDO2);
            Is_IO_UsedMultipleTimes(CommonZALVATIAStuff.bmsIO.AIHO1);
            Is_IO_UsedMultipleTimes(CommonZALVATIAStuff.bmsIO.AIHO2);
        }

        /// <summary>
        /// Returns true when no relevant combo currently holds the given port and false when one
        /// does. Which combos count depends on the port: AIDO and AIHO ports are checked against
        /// six combos, and DIDO ports against those six plus cbDisplaySpeedSensorInput.
        /// cbLoadPrecharge is included here, and that is the only difference from
        /// Is_IO_AvailablePrecharge.
        /// </summary>
        public bool Is_IO_Available(CommonZALVATIAStuff.bmsIO io)
        {
            // Each case chains its tests with ||, so evaluation stops at the first combo found
            // holding the port. A combo later in the list is not read at all once an earlier one
            // matches.
            switch (io)
            {
                case CommonZALVATIAStuff.bmsIO.AIDO1:
                    // A port counts as taken as soon as one listed combo holds it. Example:
                    // cbLoadWakeup set to "AIDO1" makes Is_IO_Available(AIDO1) return false.
                    // cbSinglePortST, cbLoadSwitchType and cbChargerSwitchType count only while
                    // enabled, and the && skips reading their selection when they are disabled.
                    // The other combos are read unconditionally. Their SelectedItem must hold a
                    // KeyValuePair<string, ZalvatiaComboBoxItem>, because .Value on the null result of
                    // the 'as' cast throws InvalidOperationException.
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")) ||
                        (((this.cbLoadPrecharge.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")))
                    {
                        return false;
                    }
                    else { return true; }
                // Uses the same six combos and rules as AIDO1, matched against the Key 'AIDO2'.
                case CommonZALVATIAStuff.bmsIO.AIDO2:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")) ||
                        (((this.cbLoadPrecharge.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")))
                    {
                        return false;
                    }
                    else { return true; }

                // DIDO ports add cbDisplaySpeedSensorInput as a seventh combo. That combo is not
                // consulted for the AIDO or AIHO ports, so cbDisplaySpeedSensorInput set to
                // 'AIDO1' leaves Is_IO_Available(AIDO1) true as long as no other listed combo
                // holds it.
                case CommonZALVATIAStuff.bmsIO.DIDO1:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        (((this.cbLoadPrecharge.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        (((this.cbDisplaySpeedSensorInput.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")))
                    {
                        return false;
                    }
                    else { return true; }
                // Mirrors DIDO1, including cbDisplaySpeedSensorInput, with the Key 'DIDO2'.
                case CommonZALVATIAStuff.bmsIO.DIDO2:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        (((this.cbLoadPrecharge.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        (((this.cbDisplaySpeedSensorInput.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")))
                    {
                        return false;
                    }
                    else { return true; }

                // High-side ports are matched by exact Key, and the expected text differs per
                // combo. The three switch combos and cbLoadPrecharge must hold 'AIHO1 Active Low'
                // or 'AIHO1 Active High', while cbLoadWakeup and cbChargerDetection must hold
                // plain 'AIHO1'. So plain 'AIHO1' in cbSinglePortST does not mark the port as
                // taken here, even though IsAnyIO_UsedByControl maps it to AIHO1.
                case CommonZALVATIAStuff.bmsIO.AIHO1:
                    // Each polarity is a separate term that casts and reads SelectedItem again, so
                    // one combo can be read up to twice for this port before the chain moves on.
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active Low")) ||
                        ((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active High")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active Low")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active High")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1")) ||
                        (((this.cbLoadPrecharge.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active Low")) ||
                        (((this.cbLoadPrecharge.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active High")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active Low")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active High")))
                    {
                        return false;
                    }
                    else { return true; }

                // Mirrors AIHO1 with the 'AIHO2' texts and keeps the same per-combo split between
                // polarity-suffixed and plain Keys.
                case CommonZALVATIAStuff.bmsIO.AIHO2:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active Low")) ||
                        ((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active High")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active Low")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active High")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2")) ||
                        (((this.cbLoadPrecharge.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active Low")) ||
                        (((this.cbLoadPrecharge.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active High")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active Low")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active High")))
                    {
                        return false;
                    }
                    else { return true; }

                // UNKNOWN and any other unlisted value report not available, so a port this switch
                // does not recognise reads as taken.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs the same test as Is_IO_Available, but cbLoadPrecharge is left out of every case, so
        /// whatever that combo holds does not make a port unavailable. Example: with
        /// cbLoadPrecharge set to 'AIDO1' and no other combo on AIDO1, this returns true while
        /// Is_IO_Available(AIDO1) returns false. A change to the combo lists or Key texts in one
        /// method has to be mirrored in the other, so the two keep differing by only this combo.
        /// </summary>
        public bool Is_IO_AvailablePrecharge(CommonZALVATIAStuff.bmsIO io)
        {
            // The cast-and-.Value pattern here puts the same requirement on each combo's
            // SelectedItem as the one noted in Is_IO_Available, and the || chains likewise stop at
            // the first match.
            switch (io)
            {
                // Checks five combos: the AIDO1 list of Is_IO_Available without cbLoadPrecharge.
                case CommonZALVATIAStuff.bmsIO.AIDO1:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO1")))
                    {
                        return false;
                    }
                    else { return true; }
                // Checks the same five combos as AIDO1 against the Key 'AIDO2'.
                case CommonZALVATIAStuff.bmsIO.AIDO2:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIDO2")))
                    {
                        return false;
                    }
                    else { return true; }

                // DIDO ports still add cbDisplaySpeedSensorInput, which gives six combos without
                // cbLoadPrecharge.
                case CommonZALVATIAStuff.bmsIO.DIDO1:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")) ||
                        (((this.cbDisplaySpeedSensorInput.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO1")))
                    {
                        return false;
                    }
                    else { return true; }
                case CommonZALVATIAStuff.bmsIO.DIDO2:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")) ||
                        (((this.cbDisplaySpeedSensorInput.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "DIDO2")))
                    {
                        return false;
                    }
                    else { return true; }

                // With cbLoadPrecharge left out, only the three switch combos use the
                // polarity-suffixed Keys. cbLoadWakeup and cbChargerDetection still match plain
                // 'AIHO1'.
                case CommonZALVATIAStuff.bmsIO.AIHO1:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active Low")) ||
                        ((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active High")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active Low")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active High")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active Low")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO1 Active High")))
                    {
                        return false;
                    }
                    else { return true; }

                // Mirrors AIHO1 with the 'AIHO2' texts.
                case CommonZALVATIAStuff.bmsIO.AIHO2:
                    if (((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active Low")) ||
                        ((this.cbSinglePortST.IsEnabled && (this.cbSinglePortST.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active High")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active Low")) ||
                        ((this.cbLoadSwitchType.IsEnabled && (this.cbLoadSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active High")) ||
                        (((this.cbLoadWakeup.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2")) ||
                        (((this.cbChargerDetection.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active Low")) ||
                        ((this.cbChargerSwitchType.IsEnabled && (this.cbChargerSwitchType.SelectedItem as KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>?).Value.Key == "AIHO2 Active High")))
                    {
                        return false;
                    }
                    else { return true; }

                // As in Is_IO_Available, UNKNOWN and any unlisted port report not available.
                default:
                    return false;
            }
        }

        #endregion
    }
}
