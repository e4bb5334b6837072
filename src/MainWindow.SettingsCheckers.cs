/*
 * Keeps the BMS settings combo boxes consistent with each other by enabling or disabling their
 * choices and their IO pins. It reacts to the port mode, the precharge inputs, the charger type
 * and the display protocol. The checks share state kept on the window: the activeSettingsFields
 * list, the per-IO yellow lists, the reg* flags and IO fields, and the isEnabled flags of items in
 * settingsFields. A switch type that the current port mode hides has its IO handed back to the
 * wakeup, charger detection and speed sensor boxes, and the visible control's IO is taken from
 * them. The Dual Port branch of SwitchPortMode reuses regLoad_IO, regCharger_IO and their Used
 * flags as last stored, such as by its Single Port branch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CommonZALVATIAStuff;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;

namespace Battery_Insider
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Moves IO ownership between the single-port switch control and the two dual-port switch
        /// controls, then always returns true. Any mode string other than the two handled ones only
        /// clears the yellow lists.
        /// </summary>
        public bool SwitchPortMode(String newMode)
        {
            bool IO_Available = false;
            bmsIO singlePort_IO = bmsIO.UNKNOWN;
            // The six per-IO yellow lists are emptied before any IO is re-enabled or disabled, so
            // every mode switch rebuilds them from scratch.
            aido1YellowList.Clear();
            aido2YellowList.Clear();
            dido1YellowList.Clear();
            dido2YellowList.Clear();
            aiho1YellowList.Clear();
            aiho2YellowList.Clear();
            switch (newMode)
            {

                case "Single Port":
                    cbLoadSwitchType.IsEnabled = false;
                    // A disabled switch box is taken out of activeSettingsFields, and regLoadSTTBS
                    // remembers that it was there so the Dual Port branch can put it back.
                    if (activeSettingsFields.Contains(cbLoadSwitchType.Name))
                    {
                        regLoadSTTBS = true;
                        activeSettingsFields.Remove(cbLoadSwitchType.Name);
                    }
                    // The unboxing cast needs SelectedItem to be set; the item's key is the IO
                    // name that Get_IO_ByName maps to a bmsIO value.
                    regLoad_IO = Get_IO_ByName(((KeyValuePair<string, ZalvatiaComboBoxItem>)cbLoadSwitchType.SelectedItem).Key);
                    // regLoad_IO is passed by ref, so after this call it holds whatever IO
                    // IsAnyIO_UsedByControl leaves in it.
                    if (regLoad_IO != bmsIO.UNKNOWN && IsAnyIO_UsedByControl(cbLoadSwitchType, ref regLoad_IO))
                    {
                        regLoad_IO_Used = true;
                        // The load switch is now hidden, so its IO is offered back to the three
                        // input boxes, but only if that IO is free and the hardware supports it as
                        // an input.
                        if (Is_IO_Available(regLoad_IO) && IsIoSupportedByHw(regLoad_IO, ioDirection.Input))
                        {
                            CbEnableIO(cbLoadWakeup, regLoad_IO);
                            CbEnableIO(cbChargerDetection, regLoad_IO);
                            CbEnableIO(cbDisplaySpeedSensorInput, regLoad_IO);
                        }
                    }
                    else { regLoad_IO_Used = false; }
                    cbChargerSwitchType.IsEnabled = false;
                    if (activeSettingsFields.Contains(cbChargerSwitchType.Name))
                    {
                        regChargerSTTBS = true;
                        activeSettingsFields.Remove(cbChargerSwitchType.Name);
                    }
                    regCharger_IO = Get_IO_ByName(((KeyValuePair<string, ZalvatiaComboBoxItem>)cbChargerSwitchType.SelectedItem).Key);
                    if (regCharger_IO != bmsIO.UNKNOWN && IsAnyIO_UsedByControl(cbChargerSwitchType, ref regCharger_IO))
                    {
                        regCharger_IO_Used = true;
                        if (Is_IO_Available(regCharger_IO))
                        {
                            CbEnableIO(cbLoadWakeup, regCharger_IO);
                            CbEnableIO(cbChargerDetection, regCharger_IO);
                            CbEnableIO(cbDisplaySpeedSensorInput, regCharger_IO);
                        }
                    }
                    else { regCharger_IO_Used = false; }
                    // This is the reverse of the stash above: if the single-port box was removed
                    // from the active fields by an earlier Dual Port switch, it is re-added and
                    // its flag is cleared.
                    if (regSPST && !activeSettingsFields.Contains(cbSinglePortST.Name))
                    {
                        regSPST = false;
                        activeSettingsFields.Add(cbSinglePortST.Name);
                    }
                    // singlePort_IO starts as UNKNOWN and takes the IO found on cbSinglePortST
                    // through the ref argument.
                    regSinglePort_IO_Used = IsAnyIO_UsedByControl(cbSinglePortST, ref singlePort_IO);
                    IO_Available = Is_IO_Available(singlePort_IO);
                    cbSinglePortST.IsEnabled = true;
                    // When the single-port control really uses a free, known IO, that IO is
                    // withdrawn from the three input boxes. Otherwise the IO is made selectable on
                    // the single-port box again, and duplicate use is rechecked.
                    if (regSinglePort_IO_Used && singlePort_IO != bmsIO.UNKNOWN && IO_Available)
                    {
                        CbDisableIO(cbLoadWakeup, singlePort_IO);
                        CbDisableIO(cbChargerDetection, singlePort_IO);
                        CbDisableIO(cbDisplaySpeedSensorInput, singlePort_IO);
                    }
                    else
                    {
                        // With UNKNOWN or an unavailable IO this branch still runs, so CbEnableIO
                        // and Is_IO_UsedMultipleTimes must cope with those values.
                        CbEnableIO(cbSinglePortST, singlePort_IO);
                        Is_IO_UsedMultipleTimes(singlePort_IO);
                    }
                    break;

                // This mirrors Single Port: it hides the single-port box and releases its IO, then
                // shows the load and charger boxes and claims their stored IOs.
                case "Dual Port":
                    cbSinglePortST.IsEnabled = false;
                    // For example, if cbSinglePortST is active, regSPST becomes true and the name
                    // is removed; a later Single Port switch sees regSPST true with the name
                    // absent and restores it.
                    if (activeSettingsFields.Contains(cbSinglePortST.Name))
                    {
                        regSPST = true;
                        activeSettingsFields.Remove(cbSinglePortST.Name);
                    }
                    regSinglePort_IO_Used = IsAnyIO_UsedByControl(cbSinglePortST, ref singlePort_IO);
                    // The input-support check applies only when releasing the single-port IO to
                    // the input boxes; the claims below check availability alone.
                    if (regSinglePort_IO_Used && Is_IO_Available(singlePort_IO) && IsIoSupportedByHw(singlePort_IO, ioDirection.Input))
                    {
                        CbEnableIO(cbLoadWakeup, singlePort_IO);
                        CbEnableIO(cbChargerDetection, singlePort_IO);
                        CbEnableIO(cbDisplaySpeedSensorInput, singlePort_IO);
                    }
                    // regLoad_IO is not read again from the combo box here; the field value stored
                    // earlier is used.
                    IO_Available = Is_IO_Available(regLoad_IO);
                    cbLoadSwitchType.IsEnabled = true;
                    if (regLoad_IO != bmsIO.UNKNOWN && IO_Available)
                    {
                        // An available IO is removed from the input boxes only if the load box was
                        // marked as using it; if not, nothing changes for this IO.
                        if (regLoad_IO_Used)
                        {
                            CbDisableIO(cbLoadWakeup, regLoad_IO);
                            CbDisableIO(cbChargerDetection, regLoad_IO);
                            CbDisableIO(cbDisplaySpeedSensorInput, regLoad_IO);
                        }
                    }
                    else
                    {
                        // This runs when the stored IO is UNKNOWN or not available, making it
                        // selectable on the load box again and rechecking for duplicate use.
                        CbEnableIO(cbLoadSwitchType, regLoad_IO);
                        Is_IO_UsedMultipleTimes(regLoad_IO);
                    }
                    // The load box is re-added to activeSettingsFields only if it was stashed by a
                    // Single Port switch and is not already in the list.
                    if (regLoadSTTBS && !activeSettingsFields.Contains(cbLoadSwitchType.Name))
                    {
                        regLoadSTTBS = false;
                        activeSettingsFields.Add(cbLoadSwitchType.Name);
                    }
                    // The charger IO follows the same claim-or-re-enable rule as the load IO,
                    // using regCharger_IO and regCharger_IO_Used.
                    IO_Available = Is_IO_Available(regCharger_IO);
                    cbChargerSwitchType.IsEnabled = true;
                    if (regCharger_IO != bmsIO.UNKNOWN && IO_Available)
                    {
                        if (regCharger_IO_Used)
                        {
                            CbDisableIO(cbLoadWakeup, regCharger_IO);
                            CbDisableIO(cbChargerDetection, regCharger_IO);
                            CbDisableIO(cbDisplaySpeedSensorInput, regCharger_IO);
                        }
                    }
                    else
                    {
                        CbEnableIO(cbChargerSwitchType, regCharger_IO);
                        Is_IO_UsedMultipleTimes(regCharger_IO);
                    }
                    // This restores the charger box stashed by a Single Port switch, as is done
                    // for the load box above.
                    if (regChargerSTTBS && !activeSettingsFields.Contains(cbChargerSwitchType.Name))
                    {
                        regChargerSTTBS = false;
                        activeSettingsFields.Add(cbChargerSwitchType.Name);
                    }
                    break;

                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the IO has no users. It returns false when it has more than one user,
        /// and with exactly one user it returns whether that user's key equals boxName. For
        /// example, a single entry keyed "cbLoadPrecharge" gives true only for boxName
        /// "cbLoadPrecharge".
        /// </summary>
        private bool IsIoUsedByMe(bmsIO io, String boxName)
        {
            List<KeyValuePair<string, RegisterQuattro>> list = IoUsedByElement(io);
            if (list.Count == 0)
                return true;
            else if (list.Count > 1)
                return false;
            else
            {
                return list[0].Key.Equals(boxName);
            }
        }

        /// <summary>
        /// Sets which outputs cbLoadPrecharge may offer, based on the port mode and switch types.
        /// It does nothing until a mode is selected.
        /// </summary>
        private void PrechargeChecker()
        {
            if (cbMode.SelectedItem != null)
            {
                switch (GetComboBoxSelectedItemName(ref cbMode))
                {
                    case "Single Port":
                        // With the internal FET as the single-port switch, every precharge output
                        // and the Discharge FET choice are disabled.
                        if (GetComboBoxSelectedItemName(ref cbSinglePortST) == "Internal FET")
                        {
                            settingsFields["cbLoadPrecharge"].comboBoxItems["Discharge FET"].isEnabled = false;
                            CbDisableIO(cbLoadPrecharge, bmsIO.AIDO1);
                            CbDisableIO(cbLoadPrecharge, bmsIO.AIDO2);
                            CbDisableIO(cbLoadPrecharge, bmsIO.DIDO1);
                            CbDisableIO(cbLoadPrecharge, bmsIO.DIDO2);
                            CbDisableIO(cbLoadPrecharge, bmsIO.AIHO1);
                            CbDisableIO(cbLoadPrecharge, bmsIO.AIHO2);
                        }
                        else
                        {
                            // In Single Port mode the Discharge FET precharge choice stays
                            // disabled in both branches. Each of the six outputs is enabled only
                            // if it is free for precharge and the hardware can drive it as an
                            // output.
                            settingsFields["cbLoadPrecharge"].comboBoxItems["Discharge FET"].isEnabled = false;
                            if (Is_IO_AvailablePrecharge(bmsIO.AIDO1) && IsIoSupportedByHw(bmsIO.AIDO1, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.AIDO1); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.AIDO1); }

                            if (Is_IO_AvailablePrecharge(bmsIO.AIDO2) && IsIoSupportedByHw(bmsIO.AIDO2, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.AIDO2); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.AIDO2); }

                            if (Is_IO_AvailablePrecharge(bmsIO.DIDO1) && IsIoSupportedByHw(bmsIO.DIDO1, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.DIDO1); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.DIDO1); }

                            if (Is_IO_AvailablePrecharge(bmsIO.DIDO2) && IsIoSupportedByHw(bmsIO.DIDO2, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.DIDO2); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.DIDO2); }

                            if (Is_IO_AvailablePrecharge(bmsIO.AIHO1) && IsIoSupportedByHw(bmsIO.AIHO1, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.AIHO1); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.AIHO1); }

                            if (Is_IO_AvailablePrecharge(bmsIO.AIHO2) && IsIoSupportedByHw(bmsIO.AIHO2, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.AIHO2); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.AIHO2); }

                        }
                        break;

                    case "Dual Port":
                        // A Discharge FET load switch makes the precharge box offer nothing:
                        // neither the Discharge FET choice nor any output.
                        if (GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "Discharge FET")
                        {
                            settingsFields["cbLoadPrecharge"].comboBoxItems["Discharge FET"].isEnabled = false;
                            CbDisableIO(cbLoadPrecharge, bmsIO.AIDO1);
                            CbDisableIO(cbLoadPrecharge, bmsIO.AIDO2);
                            CbDisableIO(cbLoadPrecharge, bmsIO.DIDO1);
                            CbDisableIO(cbLoadPrecharge, bmsIO.DIDO2);
                            CbDisableIO(cbLoadPrecharge, bmsIO.AIHO1);
                            CbDisableIO(cbLoadPrecharge, bmsIO.AIHO2);
                        }
                        else
                        {
                            // Discharge FET precharge is allowed only when the charger switch is
                            // not the Charge FET and the BMS is the HighPower type. For example, a
                            // low-power BMS with any other charger switch gets false.
                            if (GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "Charge FET") { settingsFields["cbLoadPrecharge"].comboBoxItems["Discharge FET"].isEnabled = false; }
                            else if (IDTab.bmsType == bmsPowerType.HighPower) { settingsFields["cbLoadPrecharge"].comboBoxItems["Discharge FET"].isEnabled = true; }
                            else { settingsFields["cbLoadPrecharge"].comboBoxItems["Discharge FET"].isEnabled = false; }

                            // The outputs then follow the same free-and-output-capable rule as in
                            // Single Port mode.
                            if (Is_IO_AvailablePrecharge(bmsIO.AIDO1) && IsIoSupportedByHw(bmsIO.AIDO1, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.AIDO1); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.AIDO1); }

                            if (Is_IO_AvailablePrecharge(bmsIO.AIDO2) && IsIoSupportedByHw(bmsIO.AIDO2, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.AIDO2); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.AIDO2); }

                            if (Is_IO_AvailablePrecharge(bmsIO.DIDO1) && IsIoSupportedByHw(bmsIO.DIDO1, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.DIDO1); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.DIDO1); }

                            if (Is_IO_AvailablePrecharge(bmsIO.DIDO2) && IsIoSupportedByHw(bmsIO.DIDO2, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.DIDO2); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.DIDO2); }

                            if (Is_IO_AvailablePrecharge(bmsIO.AIHO1) && IsIoSupportedByHw(bmsIO.AIHO1, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.AIHO1); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.AIHO1); }

                            if (Is_IO_AvailablePrecharge(bmsIO.AIHO2) && IsIoSupportedByHw(bmsIO.AIHO2, ioDirection.Output)) { CbEnableIO(cbLoadPrecharge, bmsIO.AIHO2); }
                            else { CbDisableIO(cbLoadPrecharge, bmsIO.AIHO2); }
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Only "Generic CC/CV" changes anything. It turns on charger detection and the Charge FET
        /// and Internal FET choices, and no branch here turns them off again.
        /// </summary>
        public void ChargerTypeSettingsChecker()
        {
            if (cbChargerTypes.SelectedItem != null)
            {
                switch (((KeyValuePair<string, ZalvatiaComboBoxItem>)cbChargerTypes.SelectedItem).Key)
                {
                    case "Generic CC/CV":
                        cbChargerDetection.IsEnabled = true;
                        settingsFields["cbChargerSwitchType"].comboBoxItems["Charge FET"].isEnabled = true;
                        settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = true;
                        break;
                    // The Variable and CAN cases leave the current enable states as they are.
                    case "Variable":

                        break;
                    case "CAN":

                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Limits the display broadcast interval choices to the selected protocol and flags a
        /// now-invalid selection in red through wrongSettingsBroadcast.
        /// </summary>
        public void CommunicationSettingsChecker()
        {
            if (cbDisplayProtocol.SelectedItem != null)
            {
                switch (((KeyValuePair<string, ZalvatiaComboBoxItem>)cbDisplayProtocol.SelectedItem).Key)
                {
                    // CA V3 and ASCII allow all three short intervals, so any earlier error flag
                    // is cleared.
                    case "CA V3":
                        settingsFields["cbDisplayBroadcast"].comboBoxItems["0.1 s"].isEnabled = true;
                        settingsFields["cbDisplayBroadcast"].comboBoxItems["0.2 s"].isEnabled = true;
                        settingsFields["cbDisplayBroadcast"].comboBoxItems["0.5 s"].isEnabled = true;
                        wrongSettingsBroadcast = false;
                        if (settingsBroadcastSelected)
                        {
                            // This compares against the Brushes.Red object that the SOC BAR branch
                            // assigns: a box flagged red turns green if a broadcast value was
                            // selected. Otherwise the background is reset to its default style.
                            if (cbDisplayBroadcast.Background == System.Windows.Media.Brushes.Red)
                                cbDisplayBroadcast.Background = System.Windows.Media.Brushes.Green;
                        }
                        else cbDisplayBroadcast.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                        break;
                    case "ASCII":
                        settingsFields["cbDisplayBroadcast"].comboBoxItems["0.1 s"].isEnabled = true;
                        settingsFields["cbDisplayBroadcast"].comboBoxItems["0.2 s"].isEnabled = true;
                        settingsFields["cbDisplayBroadcast"].comboBoxItems["0.5 s"].isEnabled = true;
                        wrongSettingsBroadcast = false;
                        if (settingsBroadcastSelected)
                        {
                            if (cbDisplayBroadcast.Background == System.Windows.Media.Brushes.Red)
                                cbDisplayBroadcast.Background = System.Windows.Media.Brushes.Green;
                        }
                        else cbDisplayBroadcast.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                        break;
                    // SOC BAR disallows the 0.1 s, 0.2 s and 0.5 s intervals.
                    case "SOC BAR":
                        settingsFields["cbDisplayBroadcast"].comboBoxItems["0.1 s"].isEnabled = false;
                        settingsFields["cbDisplayBroadcast"].comboBoxItems["0.2 s"].isEnabled = false;
                        settingsFields["cbDisplayBroadcast"].comboBoxItems["0.5 s"].isEnabled = false;
                        // Disabling the items does not change an interval that is already chosen,
                        // so a current choice of one of these three is marked red and recorded as
                        // wrong.
                        if (GetComboBoxSelectedItemName(ref cbDisplayBroadcast) == "0.1 s" || GetComboBoxSelectedItemName(ref cbDisplayBroadcast) == "0.2 s" || GetComboBoxSelectedItemName(ref cbDisplayBroadcast) == "0.5 s")
                        {
                            cbDisplayBroadcast.Background = System.Windows.Media.Brushes.Red;
                            wrongSettingsBroadcast = true;
                        }
                        else
                        {
                            // Any other interval is valid under SOC BAR, so the flag is cleared
                            // and the background is restored as in the other protocols.
                            wrongSettingsBroadcast = false;
                            if (settingsBroadcastSelected)
                            {
                                if (cbDisplayBroadcast.Background == System.Windows.Media.Brushes.Red)
                                    cbDisplayBroadcast.Background = System.Windows.Media.Brushes.Green;
                            }
                            else cbDisplayBroadcast.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                        }
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
