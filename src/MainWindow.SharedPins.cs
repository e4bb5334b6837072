/*
 * Offers each shared IO pin (the bmsIO values AIDO1, AIDO2, DIDO1, DIDO2, AIHO1, AIHO2) to one
 * configuration combo box at a time. When one box claims a pin, that pin is disabled in the other
 * boxes that could use it, and it is enabled again when the box lets it go. OwnSharedPin_SPST,
 * OwnSharedPin_LST and OwnSharedPin_LI each serve one claiming box. Each remembers its claim in
 * its own lastSelected field, so every call first releases the pin named there and then reserves
 * the new one. RemoveFromYellowList works on six per-pin lists of boxes that hold the same pin. It
 * drops a box that moved to another pin and, once a single box is left, hands the pin back to that
 * box and empties the list.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Windows;
using System.Windows.Controls;

namespace Battery_Insider
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //
        // Shared GPIO methods
        //

        #region metodo RemoveFromYellowList

        private void RemoveFromYellowList(KeyValuePair<string, RegisterQuattro> contolElement, string newItemName)
        {
            // All six yellow lists are checked and changed under _locker, so two calls of this
            // method cannot interleave their Remove, Count and Clear steps. contolElement pairs a
            // combo box name with its RegisterQuattro; that name is matched by FindName and the
            // switch keys below. newItemName is the entry the box now shows.
            lock (_locker)
            {
                //remove from combobox message from yellow system lists
                if (aido1YellowList.Contains(contolElement))
                {
                    // The element keeps its place only while its box still shows AIDO1. Any other
                    // choice drops it from the list and marks the AIDO1 entry in its own
                    // comboBoxItems as not enabled.
                    if (newItemName != "AIDO1")
                    {
                        aido1YellowList.Remove(contolElement);
                        contolElement.Value.comboBoxItems["AIDO1"].isEnabled = false;
                    }
                    // With one box left the pin has a single user, so that box gets AIDO1 enabled
                    // again and the list is emptied. Example: the list holds cbLoadWakeup and
                    // cbChargerDetection, and cbLoadWakeup changes to DIDO2. cbLoadWakeup is
                    // removed and Count becomes 1, so cbChargerDetection gets AIDO1 back and the
                    // list is cleared. If the element kept AIDO1 and was alone, it is itself the
                    // last item.
                    if (aido1YellowList.Count == 1)
                    {
                        KeyValuePair<string, RegisterQuattro> lastItem = aido1YellowList[0];

                        // The key selects the matching named combo box field. A key outside these
                        // cases enables nothing, yet the list is still cleared below.
                        switch (lastItem.Key)
                        {
                            case "cbSinglePortST":
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIDO1);
                                break;

                            case "cbLoadSwitchType":
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                                break;

                            case "cbLoadWakeup":
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO1);
                                break;

                            case "cbLoadPrecharge":
                                CbEnableIO(cbLoadPrecharge, CommonZALVATIAStuff.bmsIO.AIDO1);
                                break;

                            case "cbChargerDetection":
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO1);
                                break;

                            case "cbChargerSwitchType":
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                                break;
                        }
                        // After clearing, the remaining box is no longer tracked here, so a later
                        // call for it finds it in no AIDO1 list.
                        aido1YellowList.Clear();
                    }
                }
                else if (aido2YellowList.Contains(contolElement))
                {
                    // Reached only when the element is not in the AIDO1 list, because of the
                    // else-if above. The steps mirror the AIDO1 block for AIDO2.
                    if (newItemName != "AIDO2")
                    {
                        aido2YellowList.Remove(contolElement);
                        contolElement.Value.comboBoxItems["AIDO2"].isEnabled = false;

                    }
                    // Same one-left hand-back as for AIDO1, with AIDO2 enabled on the remaining
                    // box.
                    if (aido2YellowList.Count == 1)
                    {
                        KeyValuePair<string, RegisterQuattro> lastItem = aido2YellowList[0];

                        switch (lastItem.Key)
                        {
                            case "cbSinglePortST":
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIDO2);
                                break;

                            case "cbLoadSwitchType":
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                                break;

                            case "cbLoadWakeup":
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO2);
                                break;

                            case "cbLoadPrecharge":
                                CbEnableIO(cbLoadPrecharge, CommonZALVATIAStuff.bmsIO.AIDO2);
                                break;

                            case "cbChargerDetection":
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO2);
                                break;

                            case "cbChargerSwitchType":
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                                break;
                        }
                        aido2YellowList.Clear();
                    }

                }
                // Unlike the AIDO pair, the DIDO and AIHO checks are separate ifs, so one element
                // can be dropped from several of these lists in a single call.
                if (dido1YellowList.Contains(contolElement))
                {
                    if (newItemName != "DIDO1")
                    {
                        dido1YellowList.Remove(contolElement);
                        contolElement.Value.comboBoxItems["DIDO1"].isEnabled = false;
                    }
                    if (dido1YellowList.Count == 1)
                    {
                        KeyValuePair<string, RegisterQuattro> lastItem = dido1YellowList[0];

                        // The DIDO switches also handle cbDisplaySpeedSensorInput, which the AIDO
                        // and AIHO switches lack, so only on DIDO pins can that box get the pin
                        // back here.
                        switch (lastItem.Key)
                        {
                            case "cbSinglePortST":
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO1);
                                break;

                            case "cbLoadSwitchType":
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                                break;

                            case "cbLoadWakeup":
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO1);
                                break;

                            case "cbLoadPrecharge":
                                CbEnableIO(cbLoadPrecharge, CommonZALVATIAStuff.bmsIO.DIDO1);
                                break;

                            case "cbChargerDetection":
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO1);
                                break;

                            case "cbChargerSwitchType":
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                                break;

                            case "cbDisplaySpeedSensorInput":
                                CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO1);
                                break;
                        }
                        dido1YellowList.Clear();
                    }

                }
                // Mirrors the DIDO1 block for DIDO2, including the cbDisplaySpeedSensorInput case.
                if (dido2YellowList.Contains(contolElement))
                {
                    if (newItemName != "DIDO2")
                    {
                        dido2YellowList.Remove(contolElement);
                        contolElement.Value.comboBoxItems["DIDO2"].isEnabled = false;
                    }
                    if (dido2YellowList.Count == 1)
                    {
                        KeyValuePair<string, RegisterQuattro> lastItem = dido2YellowList[0];

                        switch (lastItem.Key)
                        {
                            case "cbSinglePortST":
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO2);
                                break;

                            case "cbLoadSwitchType":
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                                break;

                            case "cbLoadWakeup":
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO2);
                                break;

                            case "cbLoadPrecharge":
                                CbEnableIO(cbLoadPrecharge, CommonZALVATIAStuff.bmsIO.DIDO2);
                                break;

                            case "cbChargerDetection":
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO2);
                                break;

                            case "cbChargerSwitchType":
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                                break;

                            case "cbDisplaySpeedSensorInput":
                                CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO2);
                                break;
                        }
                        dido2YellowList.Clear();
                    }
                }
                if (aiho1YellowList.Contains(contolElement))
                {
                    // For AIHO1 the box may show the bare name or its Active Low or Active High
                    // form. All three count as still holding the pin.
                    if (newItemName != "AIHO1" && newItemName != "AIHO1 Active Low" && newItemName != "AIHO1 Active High")
                    {
                        aiho1YellowList.Remove(contolElement);
                        // Here the pin is switched off through CbDisableIO on the combo box found
                        // in gridLiveData by the element's key. The AIDO and DIDO blocks instead
                        // clear isEnabled on the comboBoxItems entry.
                        CbDisableIO((ComboBox)gridLiveData.FindName(contolElement.Key), CommonZALVATIAStuff.bmsIO.AIHO1);
                    }
                    if (aiho1YellowList.Count == 1)
                    {
                        KeyValuePair<string, RegisterQuattro> lastItem = aiho1YellowList[0];

                        // Same hand-back as the other pins. The AIHO switch has no
                        // cbDisplaySpeedSensorInput case, so that key would get nothing enabled.
                        switch (lastItem.Key)
                        {
                            case "cbSinglePortST":
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIHO1);
                                break;

                            case "cbLoadSwitchType":
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                                break;

                            case "cbLoadWakeup":
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO1);
                                break;

                            case "cbLoadPrecharge":
                                CbEnableIO(cbLoadPrecharge, CommonZALVATIAStuff.bmsIO.AIHO1);
                                break;

                            case "cbChargerDetection":
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO1);
                                break;

                            case "cbChargerSwitchType":
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                                break;
                        }
                        aiho1YellowList.Clear();
                    }
                }
                // Mirrors the AIHO1 block for AIHO2, with the same three accepted names and the
                // same CbDisableIO path.
                if (aiho2YellowList.Contains(contolElement))
                {
                    if (newItemName != "AIHO2" && newItemName != "AIHO2 Active Low" && newItemName != "AIHO2 Active High")
                    {
                        aiho2YellowList.Remove(contolElement);
                        CbDisableIO((ComboBox)gridLiveData.FindName(contolElement.Key), CommonZALVATIAStuff.bmsIO.AIHO2);
                    }
                    if (aiho2YellowList.Count == 1)
                    {
                        KeyValuePair<string, RegisterQuattro> lastItem = aiho2YellowList[0];

                        switch (lastItem.Key)
                        {
                            case "cbSinglePortST":
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIHO2);
                                break;

                            case "cbLoadSwitchType":
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                                break;

                            case "cbLoadWakeup":
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO2);
                                break;

                            case "cbLoadPrecharge":
                                CbEnableIO(cbLoadPrecharge, CommonZALVATIAStuff.bmsIO.AIHO2);
                                break;

                            case "cbChargerDetection":
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO2);
                                break;

                            case "cbChargerSwitchType":
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                                break;
                        }
                        aiho2YellowList.Clear();
                    }
                }
            }
        }

        #endregion metodo RemoveFromYellowList

        #region method ColorComboBoxYellow

        /// <summary>
        /// Finds the control named by the entry's key in gridLiveData and gives it the red brush.
        /// The is check turns a missing name (null) or a control of another type into a no-op. The
        /// entry's RegisterQuattro value is not used.
        /// </summary>
        public void ColorComboBoxYellow(KeyValuePair<String, RegisterQuattro> combobox)
        {
            //Lookup the UI object for that combox and set its background to red

            var control = gridLiveData.FindName(combobox.Key);
            if (control is ComboBox)
            {
                (control as ComboBox).Background = System.Windows.Media.Brushes.Red;
            }
        }

        #endregion method ColorComboBoxYellow

        #region OwnSharedPin_SPST method

        /// <summary>
        /// Moves the claim of cbSinglePortST from the pin in lastSelected_SPST_Item to itemName,
        /// the displayed text such as AIDO1 or AIHO2 Active Low. The affected pins are offered in
        /// cbLoadWakeup and cbChargerDetection, plus cbDisplaySpeedSensorInput for the DIDO pins.
        /// </summary>
        private void OwnSharedPin_SPST(string itemName)
        {
            // When cbSinglePortST is disabled the call does nothing: no release, no reserve, and
            // lastSelected_SPST_Item keeps its value.
            if (cbSinglePortST.IsEnabled)
            {
                // Release previously selected item
                if (lastSelected_SPST_Item != itemName)
                {
                    // A release runs only when Is_IO_Available reports the old pin free. Otherwise
                    // the field keeps the old name, the pin stays disabled in the other boxes, and
                    // the next call tries the release again. An empty or unknown previous name
                    // matches no case, so nothing is released.
                    switch (lastSelected_SPST_Item)
                    {
                        case nameof(CommonZALVATIAStuff.bmsIO.AIDO1):
                            if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO1))
                            {
                                // The old pin returns to the same boxes that the reserve step
                                // below disabled it in.
                                CbEnableIO(cbLoadWakeup, Get_IO_ByName(lastSelected_SPST_Item));
                                CbEnableIO(cbChargerDetection, Get_IO_ByName(lastSelected_SPST_Item));
                                // Clearing the field records that cbSinglePortST holds no pin
                                // until the reserve step stores a new one.
                                lastSelected_SPST_Item = "";
                            }
                            break;
                        case nameof(CommonZALVATIAStuff.bmsIO.AIDO2):
                            if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO2))
                            {
                                CbEnableIO(cbLoadWakeup, Get_IO_ByName(lastSelected_SPST_Item));
                                CbEnableIO(cbChargerDetection, Get_IO_ByName(lastSelected_SPST_Item));
                                lastSelected_SPST_Item = "";
                            }
                            break;
                        // DIDO pins are also handed back to cbDisplaySpeedSensorInput, the one
                        // extra box these pins are reserved from below.
                        case nameof(CommonZALVATIAStuff.bmsIO.DIDO1):
                            if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO1))
                            {
                                CbEnableIO(cbLoadWakeup, Get_IO_ByName(lastSelected_SPST_Item));
                                CbEnableIO(cbChargerDetection, Get_IO_ByName(lastSelected_SPST_Item));
                                CbEnableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(lastSelected_SPST_Item));
                                lastSelected_SPST_Item = "";
                            }
                            break;
                        case nameof(CommonZALVATIAStuff.bmsIO.DIDO2):
                            if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO2))
                            {
                                CbEnableIO(cbLoadWakeup, Get_IO_ByName(lastSelected_SPST_Item));
                                CbEnableIO(cbChargerDetection, Get_IO_ByName(lastSelected_SPST_Item));
                                CbEnableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(lastSelected_SPST_Item));
                                lastSelected_SPST_Item = "";
                            }
                            break;
                        // AIHO names are stored with their Active Low or Active High suffix, so
                        // both spellings lead to the same release.
                        case nameof(CommonZALVATIAStuff.bmsIO.AIHO1) + " Active Low":
                        case nameof(CommonZALVATIAStuff.bmsIO.AIHO1) + " Active High":
                            if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO1))
                            {
                                // Wakeup and charger detection get an AIHO pin back only when the
                                // hardware supports it as an input. The field is cleared either
                                // way, so an unsupported pin is simply dropped from tracking.
                                if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Input))
                                {
                                    CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO1);
                                    CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO1);
                                }
                                lastSelected_SPST_Item = "";
                            }
                            break;
                        case nameof(CommonZALVATIAStuff.bmsIO.AIHO2) + " Active Low":
                        case nameof(CommonZALVATIAStuff.bmsIO.AIHO2) + " Active High":
                            if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO2))
                            {
                                if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Input))
                                {
                                    CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO2);
                                    CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO2);
                                }
                                lastSelected_SPST_Item = "";
                            }
                            break;
                    }
                }
                // reserve selected item, so only one config can use one GPIO
                switch (itemName)
                {
                    // Reserve step: the new pin is disabled in the other boxes and remembered, so
                    // the next call can release it. Example: with the field at DIDO1 and itemName
                    // AIDO2, the release enables DIDO1 in cbLoadWakeup, cbChargerDetection and
                    // cbDisplaySpeedSensorInput and clears the field. Then AIDO2 is disabled in
                    // cbLoadWakeup and cbChargerDetection, and the field becomes AIDO2.
                    case nameof(CommonZALVATIAStuff.bmsIO.AIDO1):
                        CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                        CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                        // If itemName equals the field, the release was skipped and these disables
                        // repeat for the same pin. A name matching no case leaves the field as the
                        // release left it, which is empty after a successful release.
                        lastSelected_SPST_Item = itemName;
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.AIDO2):
                        CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                        CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                        lastSelected_SPST_Item = itemName;
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.DIDO1):
                        CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                        CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                        CbDisableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(itemName));
                        lastSelected_SPST_Item = itemName;
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.DIDO2):
                        CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                        CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                        CbDisableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(itemName));
                        lastSelected_SPST_Item = itemName;
                        break;

                    // For AIHO names the full text, suffix included, is passed to Get_IO_ByName
                    // and stored in the field. This is the form the release cases above match.
                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO1) + " Active Low":
                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO1) + " Active High":
                        CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                        CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                        lastSelected_SPST_Item = itemName;
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO2) + " Active Low":
                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO2) + " Active High":
                        CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                        CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                        lastSelected_SPST_Item = itemName;
                        break;
                }
            }
        }

        #endregion OwnSharedPin_SPST method

        #region OwnSharedPin_LST method

        /// <summary>
        /// Same release-then-reserve scheme for the claim tracked in lastSelected_LST_Item. It
        /// covers cbChargerSwitchType, cbLoadWakeup, cbChargerDetection and, for DIDO pins,
        /// cbDisplaySpeedSensorInput. Unlike the SPST method it has no IsEnabled check, so it runs
        /// regardless of any box state.
        /// </summary>
        private void OwnSharedPin_LST(string itemName)
        {
            // Release previously selected item
            if (lastSelected_LST_Item != itemName)
            {
                // A pin is released only if Is_IO_Available says it is free. If not, the field
                // keeps the old name and the pin stays disabled in the other boxes.
                switch (lastSelected_LST_Item)
                {
                    case nameof(CommonZALVATIAStuff.bmsIO.AIDO1):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO1))
                        {
                            // cbChargerSwitchType gets the pin back only when IsIoSupportedByHw
                            // allows Output for it, and this braceless if governs just the next
                            // line. Wakeup and detection get the pin back without any hardware
                            // check.
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO1, CommonZALVATIAStuff.ioDirection.Output))
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO1);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO1);
                            lastSelected_LST_Item = "";
                        }

                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.AIDO2):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO2))
                        {
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO2, CommonZALVATIAStuff.ioDirection.Output))
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO2);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO2);
                            lastSelected_LST_Item = "";
                        }
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.DIDO1):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO1))
                        {
                            // For DIDO1 the release also reaches cbDisplaySpeedSensorInput,
                            // matching the DIDO reserve case below.
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO1, CommonZALVATIAStuff.ioDirection.Output))
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO1);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO1);
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO1);
                            lastSelected_LST_Item = "";
                        }
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.DIDO2):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO2))
                        {
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO2, CommonZALVATIAStuff.ioDirection.Output))
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO2);
                            lastSelected_LST_Item = "";
                        }
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO1) + " Active Low":
                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO1) + " Active High":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO1))
                        {
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Output))
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                            // For AIHO pins each group of boxes has its own gate: Output for
                            // cbChargerSwitchType, and Input for wakeup and detection. The field
                            // is cleared even when neither direction is supported.
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Input))
                            {
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO1);
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO1);
                            }
                            lastSelected_LST_Item = "";
                        }
                        break;
                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO2) + " Active Low":
                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO2) + " Active High":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO2))
                        {
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Output))
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Input))
                            {
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO2);
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO2);
                            }
                            lastSelected_LST_Item = "";
                        }
                        break;
                }
            }
            // reserve new selected item, so only one config can use one GPIO
            switch (itemName)
            {
                // Reserve step: AIDO1 and AIDO2 share a case because the pin passed on comes from
                // Get_IO_ByName(itemName). The new name is stored for the next release.
                case nameof(CommonZALVATIAStuff.bmsIO.AIDO1):
                case nameof(CommonZALVATIAStuff.bmsIO.AIDO2):
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    lastSelected_LST_Item = itemName;
                    break;

                // DIDO pins are also removed from cbDisplaySpeedSensorInput, matching the extra
                // enable in the DIDO release cases.
                case nameof(CommonZALVATIAStuff.bmsIO.DIDO1):
                case nameof(CommonZALVATIAStuff.bmsIO.DIDO2):
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(itemName));
                    lastSelected_LST_Item = itemName;
                    break;

                // All four AIHO spellings share one case, and the suffixed name is stored, as the
                // release cases expect. A name matching no case leaves the field as the release
                // left it.
                case nameof(CommonZALVATIAStuff.bmsIO.AIHO1) + " Active Low":
                case nameof(CommonZALVATIAStuff.bmsIO.AIHO1) + " Active High":
                case nameof(CommonZALVATIAStuff.bmsIO.AIHO2) + " Active Low":
                case nameof(CommonZALVATIAStuff.bmsIO.AIHO2) + " Active High":
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    lastSelected_LST_Item = itemName;
                    break;
            }
        }

        #endregion OwnSharedPin_LST method

        #region OwnSharedPin_LI method

        /// <summary>
        /// Same release-then-reserve scheme for the claim tracked in lastSelected_LI_Item. It
        /// covers cbSinglePortST, cbLoadSwitchType, cbChargerSwitchType, cbChargerDetection and,
        /// for DIDO pins, cbDisplaySpeedSensorInput. Like the LST method it has no IsEnabled check.
        /// </summary>
        private void OwnSharedPin_LI(string itemName)
        {
            // Release previously selected item
            if (lastSelected_LI_Item != itemName)
            {
                // The AIHO cases here match the bare names AIHO1 and AIHO2, with no Active Low or
                // Active High suffix, unlike the SPST and LST methods. A suffixed name in this
                // field matches no case and is not released.
                switch (lastSelected_LI_Item)
                {
                    case nameof(CommonZALVATIAStuff.bmsIO.AIDO1):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO1))
                        {
                            // The three switch-type boxes get the pin back only when the hardware
                            // supports it as an output. cbChargerDetection gets it back without a
                            // check for AIDO and DIDO pins.
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIDO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                            }
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO1);
                            lastSelected_LI_Item = "";
                        }
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.AIDO2):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO2))
                        {
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIDO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                            }
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO2);
                            lastSelected_LI_Item = "";
                        }
                        break;

                    // DIDO1 also returns to cbDisplaySpeedSensorInput, matching the DIDO reserve
                    // case.
                    case nameof(CommonZALVATIAStuff.bmsIO.DIDO1):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO1))
                        {
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                            }
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO1);
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO1);
                            lastSelected_LI_Item = "";
                        }
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.DIDO2):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO2))
                        {
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                            }
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO2);
                            lastSelected_LI_Item = "";
                        }
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO1):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO1))
                        {
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIHO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                            }
                            // For AIHO1 even cbChargerDetection is gated, on the Input direction.
                            // The field is cleared whatever the hardware supports.
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Input))
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO1);
                            lastSelected_LI_Item = "";
                        }
                        break;

                    case nameof(CommonZALVATIAStuff.bmsIO.AIHO2):
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO2))
                        {
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIHO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                            }
                            if (IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Input))
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO2);
                            lastSelected_LI_Item = "";
                        }
                        break;
                }
            }
            // reserve new selected item, so only one config can use one GPIO
            switch (itemName)
            {
                // Reserve step: the new pin is disabled in four boxes, five for DIDO, and
                // remembered in lastSelected_LI_Item. Example: the field holds AIHO1, itemName is
                // DIDO2, and AIHO1 is available and supports only Output. The release enables
                // AIHO1 in cbSinglePortST, cbLoadSwitchType and cbChargerSwitchType, skips
                // cbChargerDetection and clears the field. Then DIDO2 is disabled in five boxes
                // and stored.
                case nameof(CommonZALVATIAStuff.bmsIO.AIDO1):
                case nameof(CommonZALVATIAStuff.bmsIO.AIDO2):
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    lastSelected_LI_Item = itemName;
                    break;

                case nameof(CommonZALVATIAStuff.bmsIO.DIDO1):
                case nameof(CommonZALVATIAStuff.bmsIO.DIDO2):
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(itemName));
                    lastSelected_LI_Item = itemName;
                    break;

                // The AIHO reserve case uses bare names, consistent with this method's release
                // cases. A suffixed name reserves nothing and leaves the field as the release left
                // it.
                case nameof(CommonZALVATIAStuff.bmsIO.AIHO1):
                case nameof(CommonZALVATIAStuff.bmsIO.AIHO2):
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    lastSelected_LI_Item = itemName;
                    break;
            }
        }

        #endregion OwnSharedPin_LI method
    }
}
