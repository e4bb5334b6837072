/*
 * Finds which settings on the window have a given BMS I/O selected in their combo boxes, and
 * records the ones that clash over it. IoUsedByElement compares the selected item name of a fixed
 * set of combo boxes with the I/O's name. For each match it looks up that box's entry in
 * settingsFields by the box's Name and returns the entries in the order checked. The same entries
 * go into the per-I/O yellow list field, which is emptied at the start and again at the end unless
 * two or more settings share the I/O. All of this runs while holding _locker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using System.Management;
using System.IO.Ports;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using CommonZALVATIAStuff;
using System.Security.AccessControl;
using System.Windows.Media.Animation;
using System.Collections.Concurrent;

namespace Battery_Insider
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns all version supported settings those uses specific I/Os.
        /// </summary>
        private List<KeyValuePair<string, RegisterQuattro>> IoUsedByElement(bmsIO io)
        {
            // Built fresh on every call and owned by the caller. Unlike the yellow lists it keeps
            // a lone match, so one setting using the I/O gives a one-entry result.
            List<KeyValuePair<string, RegisterQuattro>> io_used_elements = new List<KeyValuePair<string, RegisterQuattro>>();

            // The yellow lists are fields shared with the rest of the class, so the clear, fill
            // and trim steps run as one unit with respect to any other code that locks _locker.
            lock (_locker)
            {
                // Only the six cases below are handled; any other bmsIO value falls through the
                // switch, leaves every yellow list untouched and returns an empty list.
                switch (io)
                {
                    // AIDO1 is offered by the single-port, load switch, load wakeup, precharge,
                    // charger detection and charger switch combo boxes, each matched on the exact
                    // name "AIDO1".
                    case bmsIO.AIDO1:
                        // Emptied first so entries left from an earlier call for this I/O cannot
                        // survive when the selections have since changed.
                        aido1YellowList.Clear();                       

                        // The switch-type style boxes count only while enabled, so a disabled box
                        // still showing "AIDO1" is not treated as using the I/O.
                        if (cbSinglePortST.IsEnabled && GetComboBoxSelectedItemName(ref cbSinglePortST) == "AIDO1")
                        {
                            // Settings are found by the combo box's Name used as the key.
                            // SingleOrDefault throws if settingsFields holds that key more than
                            // once, and yields a default pair with a null Key if it holds none.
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                            // The same lookup is repeated so that the result and the yellow list
                            // hold equal pairs for this setting.
                            aido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                        }
                        if (cbLoadSwitchType.IsEnabled && GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "AIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                            aido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                        }
                        // Load wakeup, precharge and charger detection have no IsEnabled test
                        // here, so their current selection counts whether or not the box is
                        // enabled.
                        if (GetComboBoxSelectedItemName(ref cbLoadWakeup) == "AIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                            aido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbLoadPrecharge) == "AIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                            aido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbChargerDetection) == "AIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                            aido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                        }
                        // Charger switch type is the last AIDO1 check, so a clash between it and
                        // any earlier box puts it last in both lists.
                        if (cbChargerSwitchType.IsEnabled && GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "AIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                            aido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                        }

                        // Unnecessary to add yellow rows
                        if (aido1YellowList.Count < 2)
                        {
                            // A single user is not a clash. For example, with only load wakeup on
                            // "AIDO1" the result has one entry and this list ends empty. With load
                            // wakeup and charger detection both on "AIDO1", both entries stay
                            // here, in that order.
                            aido1YellowList.Clear();
                        }

                        // Only the list for the requested I/O is rebuilt; the other five yellow
                        // lists keep whatever an earlier call left in them.
                        break;
                    // AIDO2 checks the same six boxes under the same enable rules as AIDO1,
                    // matching the exact name "AIDO2".
                    case bmsIO.AIDO2:
                        // Cleared before filling for the same reason as the AIDO1 list, so only
                        // the current selections decide its contents.
                        aido2YellowList.Clear();

                        if (cbSinglePortST.IsEnabled && GetComboBoxSelectedItemName(ref cbSinglePortST) == "AIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                            aido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                        }
                        if (cbLoadSwitchType.IsEnabled && GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "AIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                            aido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbLoadWakeup) == "AIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                            aido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbLoadPrecharge) == "AIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                            aido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbChargerDetection) == "AIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                            aido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                        }
                        if (cbChargerSwitchType.IsEnabled && GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "AIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                            aido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                        }

                        // Unnecessary to add yellow rows
                        if (aido2YellowList.Count < 2)
                        {
                            // Fewer than two users of AIDO2 leaves nothing to flag, so a single
                            // entry is dropped here while the returned list still keeps it.
                            aido2YellowList.Clear();
                        }

                        break;
                    // DIDO1 checks the six boxes used for the analog I/Os plus the display speed
                    // sensor input box, which is only considered for DIDO1 and DIDO2.
                    case bmsIO.DIDO1:
                        dido1YellowList.Clear();

                        if (cbSinglePortST.IsEnabled && GetComboBoxSelectedItemName(ref cbSinglePortST) == "DIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                            dido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                        }
                        if (cbLoadSwitchType.IsEnabled && GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "DIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                            dido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbLoadWakeup) == "DIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                            dido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbLoadPrecharge) == "DIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                            dido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbChargerDetection) == "DIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                            dido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                        }
                        if (cbChargerSwitchType.IsEnabled && GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "DIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                            dido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                        }
                        // Speed sensor input has no IsEnabled test. Being checked last, it adds a
                        // seventh possible user; for example it and load precharge both on "DIDO1"
                        // give two entries and keep the yellow list.
                        if (GetComboBoxSelectedItemName(ref cbDisplaySpeedSensorInput) == "DIDO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbDisplaySpeedSensorInput.Name));
                            dido1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbDisplaySpeedSensorInput.Name));
                        }

                        // Unnecessary to add yellow rows
                        if (dido1YellowList.Count < 2)
                        {
                            // As with the other I/Os, the yellow list survives only when two or
                            // more of the seven boxes select "DIDO1".
                            dido1YellowList.Clear();
                        }

                        break;
                    // DIDO2 repeats the DIDO1 checks, including the speed sensor input, matching
                    // the exact name "DIDO2".
                    case bmsIO.DIDO2:
                        dido2YellowList.Clear();

                        if (cbSinglePortST.IsEnabled && GetComboBoxSelectedItemName(ref cbSinglePortST) == "DIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                            dido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                        }
                        if (cbLoadSwitchType.IsEnabled && GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "DIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                            dido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbLoadWakeup) == "DIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                            dido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbLoadPrecharge) == "DIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                            dido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbChargerDetection) == "DIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                            dido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                        }
                        if (cbChargerSwitchType.IsEnabled && GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "DIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                            dido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                        }
                        // Checked last for DIDO2 as well, so a speed sensor clash always appears
                        // at the end of both lists.
                        if (GetComboBoxSelectedItemName(ref cbDisplaySpeedSensorInput) == "DIDO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbDisplaySpeedSensorInput.Name));
                            dido2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbDisplaySpeedSensorInput.Name));
                        }

                        // Unnecessary to add yellow rows
                        if (dido2YellowList.Count < 2)
                        {
                            // One or zero DIDO2 users leaves this list empty after the call.
                            dido2YellowList.Clear();
                        }

                        break;
                    // AIHO1 items carry a polarity. Single-port, load switch, precharge and
                    // charger switch boxes match "AIHO1 Active Low" or "AIHO1 Active High", while
                    // wakeup and charger detection match the bare "AIHO1".
                    case bmsIO.AIHO1:
                        aiho1YellowList.Clear();

                        // The nested test has the same effect as the combined IsEnabled check used
                        // for the digital and analog I/Os: a disabled box is skipped.
                        if (cbSinglePortST.IsEnabled)
                        {
                            // The selected name is fetched twice, once per polarity. Either
                            // polarity counts as using AIHO1, so a box on "AIHO1 Active Low" and
                            // another on "AIHO1 Active High" still clash.
                            if (GetComboBoxSelectedItemName(ref cbSinglePortST) == "AIHO1 Active Low" || GetComboBoxSelectedItemName(ref cbSinglePortST) == "AIHO1 Active High")
                            {
                                io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                                aiho1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                            }
                        }
                        if(cbLoadSwitchType.IsEnabled)
                        {
                            if (GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "AIHO1 Active Low" || GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "AIHO1 Active High")
                            {
                                io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                                aiho1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                            }
                        }
                        // Load wakeup is compared with the bare name, so a polarity-suffixed
                        // wakeup item would not be found by this case.
                        if (GetComboBoxSelectedItemName(ref cbLoadWakeup) == "AIHO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                            aiho1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                        }
                        // Precharge accepts both polarities and, like the other precharge checks,
                        // is taken whether or not its box is enabled.
                        if (GetComboBoxSelectedItemName(ref cbLoadPrecharge) == "AIHO1 Active Low" || GetComboBoxSelectedItemName(ref cbLoadPrecharge) == "AIHO1 Active High")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                            aiho1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                        }
                        // Charger detection also matches the bare "AIHO1" with no enable test.
                        if (GetComboBoxSelectedItemName(ref cbChargerDetection) == "AIHO1")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                            aiho1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                        }
                        if (cbChargerSwitchType.IsEnabled)
                        {
                            if (GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "AIHO1 Active Low" || GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "AIHO1 Active High")
                            {
                                io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                                aiho1YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                            }
                        }

                        // Unnecessary to add yellow rows
                        if (aiho1YellowList.Count < 2)
                        {
                            // For example, load switch on "AIHO1 Active High" and precharge on
                            // "AIHO1 Active Low" give two entries, so both stay flagged here.
                            aiho1YellowList.Clear();
                        }

                        break;
                    // AIHO2 mirrors AIHO1: the same boxes, the same bare-name and polarity rules,
                    // and the same enable tests, with "AIHO2" in place of "AIHO1".
                    case bmsIO.AIHO2:
                        aiho2YellowList.Clear();

                        if (cbSinglePortST.IsEnabled)
                        {
                            if (GetComboBoxSelectedItemName(ref cbSinglePortST) == "AIHO2 Active Low" || GetComboBoxSelectedItemName(ref cbSinglePortST) == "AIHO2 Active High")
                            {
                                io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                                aiho2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbSinglePortST.Name));
                            }
                        }
                        if (cbLoadSwitchType.IsEnabled)
                        {
                            if (GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "AIHO2 Active Low" || GetComboBoxSelectedItemName(ref cbLoadSwitchType) == "AIHO2 Active High")
                            {
                                io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                                aiho2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadSwitchType.Name));
                            }
                        }
                        // As for AIHO1, wakeup matches only the bare "AIHO2".
                        if (GetComboBoxSelectedItemName(ref cbLoadWakeup) == "AIHO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                            aiho2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadWakeup.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbLoadPrecharge) == "AIHO2 Active Low" || GetComboBoxSelectedItemName(ref cbLoadPrecharge) == "AIHO2 Active High")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                            aiho2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbLoadPrecharge.Name));
                        }
                        if (GetComboBoxSelectedItemName(ref cbChargerDetection) == "AIHO2")
                        {
                            io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                            aiho2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerDetection.Name));
                        }
                        if (cbChargerSwitchType.IsEnabled)
                        {
                            if (GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "AIHO2 Active Low" || GetComboBoxSelectedItemName(ref cbChargerSwitchType) == "AIHO2 Active High")
                            {
                                io_used_elements.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                                aiho2YellowList.Add(settingsFields.SingleOrDefault(p => p.Key == cbChargerSwitchType.Name));
                            }
                        }

                        // Unnecessary to add yellow rows
                        if (aiho2YellowList.Count < 2)
                        {
                            // Trimmed to empty unless at least two boxes select AIHO2 in any
                            // polarity.
                            aiho2YellowList.Clear();
                        }

                        break;
                }
            }

            // Returned after the lock is released. Entries are ordered by the fixed check order
            // and may include a default pair when a combo box's Name has no entry in
            // settingsFields.
            return io_used_elements;
        }
    }
}
