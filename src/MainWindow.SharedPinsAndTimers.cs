/*
 * Keeps the IO pin choices of several settings combo boxes from clashing, and runs the window's
 * periodic timers. Each OwnSharedPin_ method remembers in its own lastSelected_ field which item
 * its selection last claimed. On a new selection it first hands the old pin back to the other
 * boxes through CbEnableIO, then takes the new pin away from them through CbDisableIO and stores
 * the new name. FET entries are switched through settingsFields flags rather than through the
 * boxes. The timer part sets up a 200 ms clock tick that refreshes the date label and builds a log
 * string when asked, a 200 ms countdown that ends a TextBox blink armed by SetTextBoxBlink, and a
 * 500 ms Windows Forms timer driving GUITimer_tick.
 */
using System;
using System.IO.Ports;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Battery_Insider
{
    public partial class MainWindow : Window
    {
        #region MethodsForSharedPins
        /// <summary>
        /// Method for determination of LPC1_OwnSharedPin.
        /// </summary>
        /// <param name="itemName"></param>
        private void OwnSharedPin_LPC(string itemName)
        {
            #region Check last_selected
            // The release step must run before the claim step, because both write the same
            // Discharge FET and Internal FET flags and the later write wins. Example: going from
            // AIDO1 to DIDO1, the restore sets both flags true, then the DIDO1 case below sets
            // them false again. In the reverse order they would end up true while DIDO1 holds the
            // pin. Choosing the item already stored skips the release and only repeats the
            // disabling.
            if (lastSelected_LPC_Item != itemName)
            {
                // lastSelected_LPC_Item holds the name stored by the claim step, or an empty
                // string once a restore has run. An empty or unknown name falls to default and
                // restores nothing.
                switch (lastSelected_LPC_Item)
                {
                    // Leaving Disabled turns off again the two FET entries that the Disabled
                    // selection case below turns on.
                    case "Disabled":
                        settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = false;
                        settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = false;
                        break;

                    // Discharge FET is the only item here that also blocks Charge FET in the
                    // charger switch box, so only its restore turns that entry back on.
                    case "Discharge FET":
                        settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = true;
                        settingsFields["cbChargerSwitchType"].comboBoxItems["Charge FET"].isEnabled = true;
                        settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = true;
                        this.lastSelected_LPC_Item = string.Empty; // Discardable
                        break;

                    case "AIDO1":
                        // The pin is handed back only when Is_IO_Available reports it free.
                        // Otherwise nothing is re-enabled and lastSelected_LPC_Item keeps the old
                        // name, so the release is tried again on a later change unless the claim
                        // step below overwrites the name.
                        if (this.Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO1))
                        {
                            // The three switch-type boxes get the pin back only if the hardware
                            // supports it as an output. Wakeup and charger detection get it back
                            // either way for the AIDO and DIDO pins.
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIDO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO1);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO1);
                            this.lastSelected_LPC_Item = string.Empty; // Discardable
                        }

                        // These two flags are set true even when the pin was not available, since
                        // every pin case in the claim step sets them false.
                        settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = true;
                        settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = true;
                        break;

                    // Same handling as AIDO1, for the AIDO2 pin.
                    case "AIDO2":
                        if (this.Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIDO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO2);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO2);
                            this.lastSelected_LPC_Item = string.Empty; // Discardable
                        }

                        settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = true;
                        settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = true;
                        break;

                    // DIDO pins are also handed back to the display speed sensor box, the only
                    // extra box compared with the AIDO cases.
                    case "DIDO1":
                        if (this.Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO1))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO1);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO1);
                            // cbDisplaySpeedSensorInput appears only in the DIDO cases, matching
                            // the DIDO claim cases that remove the pin from it.
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO1);
                            this.lastSelected_LPC_Item = string.Empty; // Discardable
                        }

                        settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = true;
                        settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = true;
                        break;

                    case "DIDO2":
                        if (this.Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO2);
                            this.lastSelected_LPC_Item = string.Empty; // Discardable
                        }

                        settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = true;
                        settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = true;
                        break;

                    // Both polarity names stand for the same AIHO1 pin, so leaving either one
                    // releases it in the same way.
                    case "AIHO1 Active Low":
                    case "AIHO1 Active High":
                        if (this.Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO1))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIHO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                            }
                            // For AIHO pins the wakeup and charger detection boxes are gated on
                            // input support, unlike the AIDO and DIDO cases where they are always
                            // restored.
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Input))
                            {
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO1);
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO1);
                            }
                            this.lastSelected_LPC_Item = string.Empty; // Discardable
                        }

                        settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = true;
                        settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = true;
                        break;

                    // Same handling as AIHO1, for either polarity name of AIHO2.
                    case "AIHO2 Active Low":
                    case "AIHO2 Active High":
                        if (this.Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIHO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                            }
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Input))
                            {
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO2);
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO2);
                            }

                            this.lastSelected_LPC_Item = string.Empty; // Discardable
                        }

                        settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = true;
                        settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = true;
                        break;

                    // Items that claimed no pin, and the empty string left after a restore, need
                    // no release.
                    default:
                        break;
                }
            }
            #endregion

            // Claim step: removes the new pin from every other box that could pick it and stores
            // the name, so the next call knows what to release.
            switch (itemName)
            {
                // Disabled claims no pin. It turns the two FET entries on and does not store its
                // name, so lastSelected_LPC_Item stays as the release step left it.
                case "Disabled":
                    settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = true;
                    settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = true;
                    break;

                // Discharge FET claims FET entries instead of a pin, blocking the matching entry
                // in each of the three switch boxes.
                case "Discharge FET":
                    settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = false;
                    settingsFields["cbChargerSwitchType"].comboBoxItems["Charge FET"].isEnabled = false;
                    settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = false;
                    lastSelected_LPC_Item = itemName;
                    break;

                case "AIDO1":
                    // Any pin choice blocks the two internal FET entries. Each later release sets
                    // them true again.
                    settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = false;
                    settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = false;
                    // Get_IO_ByName turns the item text into the pin passed to CbDisableIO. It is
                    // called once per box with the same name.
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    lastSelected_LPC_Item = itemName;
                    break;

                case "AIDO2":
                    settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = false;
                    settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = false;
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    lastSelected_LPC_Item = itemName;
                    break;

                case "DIDO1":
                    settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = false;
                    settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = false;
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    // Only DIDO pins are removed from the display speed sensor box, mirroring the
                    // release cases above.
                    CbDisableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(itemName));
                    lastSelected_LPC_Item = itemName;
                    break;

                case "DIDO2":
                    settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = false;
                    settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = false;
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(itemName));
                    lastSelected_LPC_Item = itemName;
                    break;

                // The stored name keeps its polarity suffix, so the release step lists both
                // spellings to match it.
                case "AIHO1 Active Low":
                case "AIHO1 Active High":
                    settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = false;
                    settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = false;
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    lastSelected_LPC_Item = itemName;
                    break;

                case "AIHO2 Active Low":
                case "AIHO2 Active High":
                    settingsFields["cbLoadSwitchType"].comboBoxItems["Discharge FET"].isEnabled = false;
                    settingsFields["cbSinglePortST"].comboBoxItems["Internal FET"].isEnabled = false;
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    lastSelected_LPC_Item = itemName;
                    break;

                // Unknown names change nothing and are not stored, so the previous release state
                // stays as it is.
                default:
                    break;
            }
        }

        /// <summary>
        /// Method for determination of ChargerDetectOwnSharedPin.
        /// </summary>
        /// <param name="itemName"></param>
        private void OwnSharedPin_CD(string itemName)
        {
            #region Check last_selected
            // Same release-then-claim order as OwnSharedPin_LPC, kept in lastSelected_CD_Item.
            // This method touches no settingsFields flags and never enables or disables
            // cbChargerDetection itself.
            if (lastSelected_CD_Item != itemName)
            {
                // Empty or unknown stored names fall to default and release nothing.
                switch (lastSelected_CD_Item)
                {
                    case "AIDO1":
                        // If the pin is not available, nothing is re-enabled and the old name
                        // stays stored.
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO1))
                        {
                            // Output boxes get the pin back only with hardware output support.
                            // cbLoadWakeup gets it back regardless.
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIDO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO1);
                            this.lastSelected_CD_Item = string.Empty; // Discardable
                        }
                        break;

                    case "AIDO2":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIDO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO2);
                            this.lastSelected_CD_Item = string.Empty; // Discardable
                        }
                        break;

                    // DIDO releases also return the pin to the display speed sensor box.
                    case "DIDO1":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO1))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO1);
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO1);
                            this.lastSelected_CD_Item = string.Empty; // Discardable
                        }
                        break;

                    case "DIDO2":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO2);
                            this.lastSelected_CD_Item = string.Empty; // Discardable
                        }
                        break;

                    // Here the AIHO names carry no polarity suffix, unlike in the LPC and CST
                    // methods. The stored name and these labels both use the plain form.
                    case "AIHO1":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO1))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIHO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                            }
                            // For AIHO the wakeup box is gated on input support.
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Input))
                            {
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO1);
                            }
                            this.lastSelected_CD_Item = string.Empty; // Discardable
                        }
                        break;

                    case "AIHO2":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.AIHO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                            }
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Input))
                            {
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO2);
                            }
                            this.lastSelected_CD_Item = string.Empty; // Discardable
                        }
                        break;

                    default:
                        break;
                }
            }
            #endregion

            // AIDO and AIHO claims disable the same four boxes. The DIDO claim also removes the
            // pin from the display speed sensor box.
            switch (itemName)
            {
                case "AIDO1":
                case "AIDO2":
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    lastSelected_CD_Item = itemName;
                    break;

                case "DIDO1":
                case "DIDO2":
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(itemName));
                    lastSelected_CD_Item = itemName;
                    break;

                case "AIHO1":
                case "AIHO2":
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    lastSelected_CD_Item = itemName;
                    break;

                // Names not listed are neither claimed nor stored.
                default:
                    break;
            }
        }
        /// <summary>
        /// Method for determination of ChargerSwitchTypeOwnSharedPin.
        /// </summary>
        /// <param name="itemName"></param>
        private void OwnSharedPin_CST(string itemName)
        {
            #region Check last_selected
            // Release-then-claim for lastSelected_CST_Item. Neither cbSinglePortST nor
            // cbChargerSwitchType is touched here. The pin is shared only with the load switch,
            // wakeup, charger detection and, for DIDO, display speed sensor boxes.
            if (lastSelected_CST_Item != itemName)
            {
                // An empty string or an unlisted name releases nothing.
                switch (lastSelected_CST_Item)
                {
                    case "AIDO1":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO1))
                        {
                            // Of the output-driving boxes only cbLoadSwitchType is handed back,
                            // and only with hardware output support.
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO1);
                            }
                            // Wakeup and charger detection get AIDO and DIDO pins back without a
                            // direction check.
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO1);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO1);
                            this.lastSelected_CST_Item = string.Empty; // Discardable
                        }
                        break;

                    case "AIDO2":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIDO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIDO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIDO2);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIDO2);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIDO2);
                            this.lastSelected_CST_Item = string.Empty; // Discardable
                        }
                        break;

                    // DIDO1 is also returned to the display speed sensor box.
                    case "DIDO1":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO1))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO1);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO1);
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO1);
                            this.lastSelected_CST_Item = string.Empty; // Discardable
                        }
                        break;

                    case "DIDO2":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbDisplaySpeedSensorInput, CommonZALVATIAStuff.bmsIO.DIDO2);
                            this.lastSelected_CST_Item = string.Empty; // Discardable
                        }
                        break;

                    // Both polarity spellings release the same AIHO1 pin.
                    case "AIHO1 Active Low":
                    case "AIHO1 Active High":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO1))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO1);
                            }
                            // For AIHO the two input-side boxes are gated on input support.
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO1, CommonZALVATIAStuff.ioDirection.Input))
                            {
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO1);
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO1);
                            }
                            this.lastSelected_CST_Item = string.Empty; // Discardable
                        }
                        break;

                    case "AIHO2 Active Low":
                    case "AIHO2 Active High":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.AIHO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.AIHO2);
                            }
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.AIHO2, CommonZALVATIAStuff.ioDirection.Input))
                            {
                                CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.AIHO2);
                                CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.AIHO2);
                            }
                            this.lastSelected_CST_Item = string.Empty; // Discardable
                        }
                        break;

                    default:
                        break;
                }
            }
            #endregion

            // Claim step: each case removes the pin from exactly the boxes its release case above
            // gives it back to.
            switch (itemName)
            {
                case "AIDO1":
                case "AIDO2":
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    lastSelected_CST_Item = itemName;
                    break;

                case "DIDO1":
                case "DIDO2":
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbDisplaySpeedSensorInput, Get_IO_ByName(itemName));
                    lastSelected_CST_Item = itemName;
                    break;

                // All four AIHO spellings share one case. Get_IO_ByName receives the full name,
                // suffix included.
                case "AIHO1 Active Low":
                case "AIHO1 Active High":
                case "AIHO2 Active Low":
                case "AIHO2 Active High":
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    lastSelected_CST_Item = itemName;
                    break;

                // Unlisted names are not stored, so an earlier claim stays recorded until a listed
                // name replaces it or a release clears it.
                default:
                    break;
            }
        }
        /// <summary>
        /// Method for determination of DisplaySpeedInputOwnSharedPin.
        /// </summary>
        /// <param name="itemName"></param>
        private void OwnSharedPin_DSI(string itemName)
        {
            #region Check last_selected
            // Only DIDO1 and DIDO2 are handled, so any other stored or new name neither releases
            // nor claims anything.
            if (lastSelected_DSI_Item != itemName)
            {
                switch (lastSelected_DSI_Item)
                {
                    case "DIDO1":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO1))
                        {
                            // Output boxes get the pin back only with hardware output support.
                            // Wakeup and charger detection get it back either way.
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO1, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO1);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO1);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO1);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO1);
                            // The name is cleared only after a successful release. If the pin is
                            // not available, the old name stays.
                            this.lastSelected_DSI_Item = string.Empty; // Discardable
                        }
                        break;

                    case "DIDO2":
                        if (Is_IO_Available(CommonZALVATIAStuff.bmsIO.DIDO2))
                        {
                            if (this.IsIoSupportedByHw(CommonZALVATIAStuff.bmsIO.DIDO2, CommonZALVATIAStuff.ioDirection.Output))
                            {
                                CbEnableIO(cbSinglePortST, CommonZALVATIAStuff.bmsIO.DIDO2);
                                CbEnableIO(cbLoadSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                                CbEnableIO(cbChargerSwitchType, CommonZALVATIAStuff.bmsIO.DIDO2);
                            }
                            CbEnableIO(cbLoadWakeup, CommonZALVATIAStuff.bmsIO.DIDO2);
                            CbEnableIO(cbChargerDetection, CommonZALVATIAStuff.bmsIO.DIDO2);
                            this.lastSelected_DSI_Item = string.Empty; // Discardable
                        }
                        break;

                    default:
                        break;
                }
            }
            #endregion

            // The claim removes the DIDO pin from the five other boxes that can take it and stores
            // the name for the next release.
            switch (itemName)
            {
                case "DIDO1":
                case "DIDO2":
                    CbDisableIO(cbSinglePortST, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadSwitchType, Get_IO_ByName(itemName));
                    CbDisableIO(cbLoadWakeup, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerDetection, Get_IO_ByName(itemName));
                    CbDisableIO(cbChargerSwitchType, Get_IO_ByName(itemName));
                    lastSelected_DSI_Item = itemName;
                    break;

                default:
                    break;
            }
        }
        #endregion

        #region Method for timer callback function and some supporting methods
        /// <summary>
        /// Init method for clock Ticking
        /// </summary>
        /// <param name="tim">DispatcherTimer</param>
        private void InitClockTimer(System.Windows.Threading.DispatcherTimer tim)
        {
            // Each call adds another handler, so setting up the same timer twice makes
            // DateTimer_tick run twice per tick.
            tim.Tick += new System.EventHandler(DateTimer_tick);
            // TimeSpan(days, hours, minutes, seconds, milliseconds) here gives 200 ms.
            tim.Interval = new TimeSpan(0, 0, 0, 0, 200);
            tim.Start();
        }
        /// <summary>
        /// Callback of DateTimer (200 ms)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DateTimer_tick(object sender, System.EventArgs e)
        {
            // DispatcherTimer ticks run on its dispatcher thread, so the handler can set the label
            // and read the log grid directly.
            System.DateTime date = System.DateTime.Now;
            // Formatted with cultInfo, not the thread's culture. At 200 ms the shown time is
            // refreshed five times a second.
            lblDateAndTime.Content = date.ToString(cultInfo);

            if (isNewStringNeeded) // NEW STRING FOR LOG
            {
                // The flag is cleared before the string is built, so one request yields one log
                // string even though the tick repeats every 200 ms.
                isNewStringNeeded = false;
                // The target string is reset to a single space before FormLiveDataString fills it
                // through the ref parameter.
                dataStringToFile = " ";
                dataLog.FormLiveDataString(gridLogParameters, liveDataWindow, 16, ref dataStringToFile);
            }
        }
        /// <summary>
        /// Init method for blink indicator
        /// </summary>
        /// <param name="tim">DispatcherTimer</param>
        private void InitBlinkTimer(System.Windows.Threading.DispatcherTimer tim)
        {
            // As with the clock timer, each call adds another BlinkTimer_tick handler to the
            // passed timer.
            tim.Tick += new System.EventHandler(BlinkTimer_tick);
            // 200 ms, the same step the countdown below subtracts per tick.
            tim.Interval = new TimeSpan(0, 0, 0, 0, 200);
            tim.Start();
        }
        /// <summary>
        /// CallBack blink function
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BlinkTimer_tick(object sender, System.EventArgs e)
        {
            // blinkDelay is a countdown in milliseconds. Zero or less means no blink is pending,
            // and the tick does nothing.
            if (blinkDelay > 0)
            {
                // Subtracts the Milliseconds component of the blinkTimer field's interval, which
                // equals the whole interval for 200 ms. Example: SetTextBoxBlink(box, 1000, 3.5)
                // counts 800, 600, 400, 200, 0 and restores on the fifth tick. With 500 it counts
                // 300, 100, -100, so the blink lasts about 600 ms, rounded up to a multiple of
                // 200.
                blinkDelay -= blinkTimer.Interval.Milliseconds;
                // Restoring happens once, on the tick that first reaches zero or below. Later
                // ticks skip the block because blinkDelay is no longer positive.
                if (blinkDelay <= 0)
                {
                    // Restores a white background and shows the saved number as text.
                    // double.ToString uses the current culture here.
                    blinkTextBox.Background = System.Windows.Media.Brushes.White;
                    blinkTextBox.Text = oldBoxValue.ToString();
                }
            }
        }
        /// <summary>
        /// Method for setting a TextBox to blink
        /// </summary>
        /// <param name="txtBox">TextBox for changement</param>
        /// <param name="interval">Duration of blinking in ms</param>
        /// <param name="oldBoxValue">Resorted value of blinked TextBox</param>
        public void SetTextBoxBlink(TextBox txtBox, int interval, double oldBoxValue)
        {
            // Only arms the countdown and stores the target. A second call before it ends replaces
            // box, value and delay, so only the latest box is restored. A delay of zero or less is
            // never acted on.
            this.blinkDelay = interval;
            this.blinkTextBox = txtBox;
            this.oldBoxValue = oldBoxValue;
        }

        /// <summary>
        /// A Windows Forms Timer takes its Interval as an int in milliseconds, here 500. Each call
        /// adds another GUITimer_tick handler before starting the timer.
        /// </summary>
        private void InitGUITimer(System.Windows.Forms.Timer tim)
        {
            tim.Tick += new System.EventHandler(GUITimer_tick);
            tim.Interval = 500;
            tim.Start();
        }
        #endregion
    }
}
