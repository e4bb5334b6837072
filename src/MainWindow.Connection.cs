/*
 * Handles the connection side of the main window. It packs edited settings into a Modbus transmit
 * buffer as address/value pairs. It reads the device's event log and passes it to the events
 * window. It also resets, enables or disables UI controls and cached state when communication
 * starts or stops. Methods that may run off the UI thread change controls only through
 * Dispatcher.BeginInvoke, so those changes happen later, in queue order. InitAfterBmsConnected
 * resets buffers and settings state, calls ControlSettingsOnCommunicationChanges(false), then
 * calls DisableLogingOnCommunicationLost, which now sees firstSettingsRead as false and stops any
 * running log.
 */
using CommonZALVATIAStuff;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace Battery_Insider
{
   public partial class MainWindow : Window
   {
      /// <summary>
      /// Depth-first search of the visual tree under parent for the first element of type T. With a
      /// non-empty childName the element must also carry that Name; with a null or empty childName
      /// the first T met is returned. Returns null when parent is null or nothing matches. A child
      /// that is a T but has another name is not searched further down, so a matching element
      /// nested inside another T is not found.
      /// </summary>
      public static T FindChild<T>(DependencyObject parent, string childName)
      where T : DependencyObject
      {

         // Confirm parent and childName are valid.
         if (parent == null) return null;

         // The recursive call below overwrites this on every non-T child, so a miss in one subtree
         // leaves it null before the next sibling is tried.
         T foundChild = null;

         int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
         for (int i = 0; i < childrenCount; i++)
         {
            var child = VisualTreeHelper.GetChild(parent, i);
            // If the child is not of the request child type child
            var childType = child as T;
            // Only children that are not a T are descended into. For example, a search for a
            // TextBox under Grid → StackPanel → TextBox visits the Grid, then the StackPanel, then
            // its children.
            if (childType == null)
            {
               // recursively drill down the tree
               foundChild = FindChild<T>(child, childName);

               // If the child is found, break so we do not overwrite the found child. 
               if (foundChild != null) break;
            }
            else if (!string.IsNullOrEmpty(childName))
            {
               // A T child that is not a FrameworkElement has no Name to compare and is skipped,
               // like a T with a different name.
               var frameworkElement = child as FrameworkElement;
               // If the child's name is set for search
               if (frameworkElement != null && frameworkElement.Name == childName)
               {
                  // if the child's name is of the request name
                  foundChild = (T)child;
                  // Stopping here makes the first match in child order win over later siblings.
                  break;
               }
            }
            else
            {
               // child element found.
               foundChild = (T)child;
               // With no name to match, the first T child found at this level is returned without
               // looking deeper.
               break;
            }
         }

         return foundChild;
      }

      /// <summary>
      /// Builds a settings write in txBuffer as alternating entries: register address, then value.
      /// regsToBeSent is set to the number of ushorts written, which is twice the number of
      /// registers. Only usedTab 3 writes anything; the other tabs leave txBuffer, regsToBeSent and
      /// activeFields untouched. It reads control properties, so it must run on the thread that
      /// owns those controls. txBuffer needs two entries for each register written.
      /// </summary>
      private void FillSmartModbusTransmitBuf13(int usedTab, ref ushort[] txBuffer, 
         List<string> activeFields, ref int regsToBeSent)
      {
         // Each address is 300 plus the field's startRegister, so a startRegister of 12 is sent as
         // register 312.
         const int startRegisterAddress = 300;
         int quattroRegister = 0;
         int quantity = 0;
         // Counts ushort entries in txBuffer, not registers.
         int buffPointer = 0;

         switch (usedTab)
         {
            case 0:  //Pack Data
            case 1:  //Cell Data
            case 2:  //ID Data
               break;
            case 3:  //Settings
               {
                  foreach (var key in activeFields)
                  {
                     // FindName returns null for a name outside the grid's name scope. Neither
                     // type check then matches, so nothing is written for that key. Keys missing
                     // from settingsFields are skipped the same way.
                     var comp = gridLiveData.FindName(key);

                     if (settingsFields.ContainsKey(key))
                     {
                        if (comp is TextBox)
                        {
                           quattroRegister = startRegisterAddress
                              + settingsFields[key].startRegister;
                           quantity = settingsFields[key].registerQuantity;
                           if (quantity == 1)
                           {
                              // The comma is turned into a dot, so "3,65" and "3.65" both parse
                              // with the invariant culture. These styles allow no thousands
                              // separator or exponent, so "1,000" is read as 1. Text that does not
                              // parse makes Double.Parse throw FormatException out of this method.
                              Double txtBoxValue = Double.Parse(((TextBox)comp).Text.Replace(",", "."), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign |
                                                                              NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                              // The scaled value is rounded to the nearest whole number before the
                              // cast to ushort. For example, "4.02" with factor 1000 gives 4020.
                              txtBoxValue *= settingsFields[key].registerFactor;
                              // Address entry first; the value entry follows at the next position.
                              txBuffer[buffPointer++] = (ushort)quattroRegister;
                              txBuffer[buffPointer++] = (ushort)Math.Round(txtBoxValue);
                           }
                           else if (quantity == 2)
                           {
                              // The factor is applied before the value is rounded to a whole
                              // number, as for one register. For example, "12.7" with factor 10
                              // becomes 127.
                              UInt32 txtBoxValue = (UInt32)Math.Round(Double.Parse(((TextBox)comp).Text.Replace(",", "."), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign |
                                                                              NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture)
                                                                 * settingsFields[key].registerFactor);
                              // For the pulses-per-unit field, the scaled value is replaced by
                              // what settingsWindow.GetPulsesPerKilometer returns. It is given
                              // this field's entry, maxSettingsValues, the selected distance unit
                              // name and the scaled value.
                              if (key == "txtDisplayPulsesPerUnit")
                              {
                                 txtBoxValue = settingsWindow.GetPulsesPerKilometer(settingsFields.SingleOrDefault(p => p.Key == txtDisplayPulsesPerUnit.Name),
                                    ref maxSettingsValues, GetComboBoxSelectedItemName(ref cbDisplayDistanceUnit), txtBoxValue);
                              }
                              txBuffer[buffPointer++] = (ushort)quattroRegister;
                              // The 32-bit value is split with the low word at the field's address
                              // and the high word at the next address. For example, 70000 =
                              // 0x00011170 sends 0x1170 (4464) and then 1.
                              txBuffer[buffPointer++] = (ushort)(txtBoxValue & 0x0000FFFF);

                              txBuffer[buffPointer++] = (ushort)(quattroRegister + 1);
                              txBuffer[buffPointer++] = (ushort)((txtBoxValue & 0xFFFF0000) >> 16);
                           }
                        }
                        else if (comp is ComboBox)
                        {
                           quattroRegister = startRegisterAddress
                              + settingsFields[key].startRegister;

                           quantity = settingsFields[key].registerQuantity;
                           // Quantity 0 marks a bit field inside one register. Its position and
                           // width come from zeroSettingsFields under the combo's name, and the
                           // combo's SelectedIndex is the bit value.
                           if (quantity == 0)
                           {
                              int bitPositionStart = zeroSettingsFields[(comp as ComboBox).Name].bitStartPosition;
                              int bitsCount = zeroSettingsFields[(comp as ComboBox).Name].numberOfBits;
                              int selectedValue = (comp as ComboBox).SelectedIndex;
                              // Gives a mask with the low bitsCount bits set; bitsCount 3 gives (2
                              // << 2) - 1 = 7.
                              int bitMask = (0x2 << (bitsCount - 1)) - 1;

                              txBuffer[buffPointer++] = (ushort)quattroRegister;


                              // Only the field's own bits are set in the sent value and all other
                              // bits are zero. For example, start 4, 2 bits and index 3 give 3 <<
                              // 4 = 48. With no selection the index is -1, which masks to all ones
                              // in the field.
                              txBuffer[buffPointer++] = (ushort)((selectedValue & bitMask) << bitPositionStart);
                           }
                           else if (quantity == 1)
                           {
                              txBuffer[buffPointer++] = (ushort)quattroRegister;
                              // SelectedItem must be a KeyValuePair<string, ZalvatiaComboBoxItem>.
                              // A null selection or another item type throws at this cast.
                              var selectedComboBoxPair = (KeyValuePair<string, ZalvatiaComboBoxItem>)((ComboBox)comp).SelectedItem;
                              // The register value is the itemCode of the selected pair's
                              // ZalvatiaComboBoxItem.
                              txBuffer[buffPointer++] = (ushort)(selectedComboBoxPair.Value).itemCode;
                           }

                           // After the combo is handled, its registerComboBoxState goes back to
                           // ValueNotSet. This also happens for quantities other than 0 or 1,
                           // which write nothing.
                           var curQuattroFields = settingsFields[(comp as ComboBox).Name];
                           curQuattroFields.registerComboBoxState = comboBoxState_e.ValueNotSet;
                           settingsFields[(comp as ComboBox).Name] = curQuattroFields;
                        }
                     }
                  }

                  // The safety register is built outside the loop from two check boxes: bit 0 is
                  // cBoxExtCurrSensInvert and bit 1 is cBoxDisableSwDiagnostics, so both checked
                  // sends 3. An IsChecked of null counts as unchecked. settingsFields must hold
                  // "chBoxSafetyOptions", or the lookup throws KeyNotFoundException.
                  if(activeFields.Contains("chBoxSafetyOptions"))
                  {
                     quattroRegister = startRegisterAddress +
                        settingsFields["chBoxSafetyOptions"].startRegister;

                     short safetyRegister = 0;

                     if (cBoxExtCurrSensInvert.IsChecked == true)
                     {
                        safetyRegister |= 1;
                     }

                     if(cBoxDisableSwDiagnostics.IsChecked == true)
                     {
                        safetyRegister |= 2;
                     }

                     txBuffer[buffPointer++] = (ushort)quattroRegister;
                     txBuffer[buffPointer++] = (ushort)safetyRegister;
                  }

                  // For example, two single-register fields plus the safety register give 6
                  // entries.
                  regsToBeSent = buffPointer;

                  // Emptied after building, so the same fields are not sent again unless they are
                  // added back.
                  activeFields.Clear();
               }
               break;
            case 4:  //Peripherals
               break;
         }
      }

      /// <summary>
      /// Attaches PeripheralsSettingsChanged to SelectionChanged of the peripheral, display,
      /// temperature sensor and current sensor combo boxes. Each call adds one more subscription,
      /// so calling it twice makes the handler run twice per change. The pulses-per-unit text box
      /// is not hooked here.
      /// </summary>
      public void EnableEventsTxtCb()
      {
         cbMode.SelectionChanged += PeripheralsSettingsChanged;
         cbSinglePortST.SelectionChanged += PeripheralsSettingsChanged;
         cbLoadSwitchType.SelectionChanged += PeripheralsSettingsChanged;
         cbLoadWakeup.SelectionChanged += PeripheralsSettingsChanged;
         cbLoadPrecharge.SelectionChanged += PeripheralsSettingsChanged;
         cbLoadPrechargeDuration.SelectionChanged += PeripheralsSettingsChanged;
         cbChargerTypes.SelectionChanged += PeripheralsSettingsChanged;
         cbChargerDetection.SelectionChanged += PeripheralsSettingsChanged;
         cbChargerSwitchType.SelectionChanged += PeripheralsSettingsChanged;

         cbDisplaySpeedSensorInput.SelectionChanged += PeripheralsSettingsChanged;
         cbDisplayDistanceUnit.SelectionChanged += PeripheralsSettingsChanged;
         cbDisplayProtocol.SelectionChanged += PeripheralsSettingsChanged;
         cbDisplayBroadcast.SelectionChanged += PeripheralsSettingsChanged;

         cbTemperatureSensorType.SelectionChanged += PeripheralsSettingsChanged;

         cbExtCurrentSensorType.SelectionChanged += PeripheralsSettingsChanged;
      }

      /// <summary>
      /// Until the full read has been noted as done, reads the whole event log with ALL_EVENTS and
      /// hands it to the events window. After that, each call reads the new events with NEW_EVENTS.
      /// lastEventCode gets the code at byte 7, or 0xFF when no event was read. hotEventFound is
      /// set when any new event code equals hotEvent. The method sleeps on the calling thread, so
      /// it should not run on the UI thread.
      /// </summary>
      public bool GetAndShowEvents(ref byte lastEventCode, byte hotEvent, ref bool hotEventFound)
      {
         // This is what lastEventCode receives when no event code was read, including when
         // ReadEvents fails.
         byte lastEventCodeLocal = 0xFF;
         bool success = false;
         hotEventFound = false;

         if (eventsWindow.eventsFullReadCompleted == false)
         {
            success = false;

            // Prints events.Length / 4 - 1; a 12-byte buffer prints 2.
            CommonZALVATIAStuff.CommonFunctions
               .DebugPrint(((events.Length / 4) - 1).ToString());

            // events is passed by ref, so after the call its length is that of the reply, and the
            // checks below use that length.
            success = ener.ReadEvents(1, (byte)eventsType.ALL_EVENTS, ref events, tBoxTx, tBoxRx);
            if (success)
            {
               if (events.Length > 7)
               {
                  // Byte 7 needs at least 8 bytes; a shorter reply keeps 0xFF.
                  lastEventCodeLocal = events[7];
               }

               // FillData runs on this thread with the full array. Only the window refresh is
               // queued to the UI thread, and this method does not wait for it.
               eventsWindow.FillData(events);
               CommonZALVATIAStuff.CommonFunctions
                  .DebugPrint("Fill Full Events: " + ((events.Length / 4) - 1).ToString());

               this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                    {
                       FillFullEventsWindow(eventsWindow);
                    })
                    );

               // After this, later calls take the NEW_EVENTS branch. A failed ReadEvents notes
               // nothing, so the next call tries the full read again.
               eventsWindow.NoteEventsFullReadPerformed();

               Thread.Sleep(10);

               // Array.Resize allocates a new one-byte array, so the next request starts from a
               // single zero byte.
               Array.Resize(ref events, 1);
               for (int i = 0; i < events.Length; i++)
               {
                  events[i] = 0;
               }
            }
         }
         else
         {
            // Each incremental request is preceded by a 10 ms pause on the calling thread.
            Thread.Sleep(10);

            success = false;
            success = ener.ReadEvents(1, (byte)eventsType.NEW_EVENTS, ref events, tBoxTx, tBoxRx);
            if (success)
            {
               CommonZALVATIAStuff.CommonFunctions.DebugPrint("New events, bytecount: " + events.Length);
               // Replies of 4 bytes or fewer hold no event. They are not shown and are left in
               // events unchanged, without the reset to one byte.
               if (eventsWindow.eventsFullReadCompleted && events.Length > 4)
               {
                  if (events.Length > 7)
                  {
                     lastEventCodeLocal = events[7];

                     // The new data goes to the events window here; AddNewEvents is queued to
                     // redraw it on the UI thread.
                     eventsWindow.FillNewData(events);

                     this.Dispatcher.BeginInvoke(
                       DispatcherPriority.Normal,
                       new Action(() =>
                       {
                          AddNewEvents(eventsWindow);
                       })
                       );

                     // Event codes sit every 4 bytes starting at byte 7, so a 16-byte reply checks
                     // indices 7, 11 and 15. Once any code matches hotEvent, hotEventFound stays
                     // true.
                     for (int i = 7; i < events.Length; i += 4)
                     {
                        if (events[i] == hotEvent)
                        {
                           hotEventFound = true;
                           CommonZALVATIAStuff.CommonFunctions.DebugPrint("Time to Update All Events");
                        }
                     }
                  }

                  // The buffer is then zeroed and shrunk to one byte, as after the full read.
                  Thread.Sleep(20);

                  for (int i = 0; i < events.Length; i++)
                  {
                     events[i] = 0;
                  }
                  Array.Resize(ref events, 1);
               }
            }
         }
         // Assigned on every path, so a failed read still reports 0xFF.
         lastEventCode = lastEventCodeLocal;
         return success;
      }

      /// <summary>
      /// Returns window and cached device state to the not-yet-read state after a connection is
      /// made. Field resets happen at once on the calling thread. Control changes are queued to the
      /// dispatcher and run later.
      /// </summary>
      public void InitAfterBmsConnected()
      {
         Array.Clear(rxBuffer, 0, rxBuffer.Length);
         Array.Clear(rxBuffer_local, 0, rxBuffer_local.Length);
         Array.Clear(logRxBuffer, 0, logRxBuffer.Length);
         Array.Clear(txBuffer, 0, txBuffer.Length);

         // rxBuffer was just zeroed, so the live data view shows zeros until the next read fills
         // it.
         liveDataWindow.FillData(rxBuffer);

         // Disables the settings controls and also sets firstSettingsRead to false.
         ControlSettingsOnCommunicationChanges(false);

         settingsWindow.SetMinMaxInvalid();

         eventsWindow.MakeNoteToFullReadEvents();

         //RESET SETTINGS ---------------
         foreach(var item in settingsFields)
         {
            // Matches what FillSmartModbusTransmitBuf13 does per combo after sending: every
            // field's combo state goes back to ValueNotSet.
            settingsFields[item.Key].registerComboBoxState = comboBoxState_e.ValueNotSet;
         }
         currentSettingsChecked = false;
         oldPeripheralsComboBoxValue = "";
         settingsFetchFromBmsStoped = false;

         this.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                   DehighlightFields();
                })
                );

         // Drops any setting changes that were queued but not yet sent.
         activeSettingsFields.Clear();

         needUpdateFirmwareLabel = true;

         // Because this is false, the DisableLogingOnCommunicationLost call below stops a log that
         // is still running.
         firstSettingsRead = false;
         lastEventLabelContent = 0;

         settingsState = settingsState_e.SettingsBufferEmpty;
         settingsWindow.SetMinMaxInvalid();

         LiveDataTab.cellViewMinMaxKnown = false;





         lastKnownFwVer = 0;
         lastKnownHwVer = 0;
         // The hardware type and current sensor reset to 0xffff, while the firmware and hardware
         // versions reset to 0.
         lastKnownHwType = 0xffff;
         lastKnownCurrentSensor = 0xffff;

         IDTab.serialKnown = false;
         IDTab.bmsType = bmsPowerType.Unknown;
         IDTab.currentSensor = currentSensorType.Unknown; 

         bmsTypeCnt = 5;

         IDTab.deviceKnown = false;



         liveDataWindow.ResetSocUpdateStatus();

         // The flags were reset above, so the shown logging state is cleared before the interface
         // is marked Opened.
         DisableLogingOnCommunicationLost();

         // Set after all resets, so code that checks for an Opened interface sees the cleared
         // state.
         bmsInterface.interfaceState = CommunicationInterface.e_intefaceStates.Opened;

         wrongSettingsComboSelected = false;
         configLoadFromFile = false;
         configTxBoxLoadFromFile = false;
         wrongSettingsComboSelected = false;
         wrongSettingsTxBoxSelected = false;

         // All six yellow lists start empty for the new connection.
         aido1YellowList.Clear();
         aido2YellowList.Clear();
         dido1YellowList.Clear();
         dido2YellowList.Clear();
         aiho1YellowList.Clear();
         aiho2YellowList.Clear();

         // ClearValue removes any locally set Background on the same combo boxes that
         // EnableEventsTxtCb hooks. Their style or default background then shows again. If
         // FindName finds no control, the cast yields null and ClearValue throws.
         this.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                   ((ComboBox)gridLiveData.FindName(cbMode.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbSinglePortST.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbLoadSwitchType.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbLoadWakeup.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbLoadPrecharge.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbLoadPrechargeDuration.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbDisplaySpeedSensorInput.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbDisplayDistanceUnit.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbDisplayProtocol.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbDisplayBroadcast.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbChargerTypes.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbChargerDetection.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbChargerSwitchType.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbTemperatureSensorType.Name)).ClearValue(ComboBox.BackgroundProperty);
                   ((ComboBox)gridLiveData.FindName(cbExtCurrentSensorType.Name)).ClearValue(ComboBox.BackgroundProperty);
                }
                ));
      }

      /// <summary>
      /// Enables every settings text box, check box and combo box when status is true, and disables
      /// them when it is false. Each change is queued with BeginInvoke, so the method can be called
      /// from any thread and returns before the controls change.
      /// </summary>
      public void ControlSettingsOnCommunicationChanges(bool status)
      {
         txtFullCharVolt.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtFullCharVolt.IsEnabled = status;
                     })
                     );

         txtFastChargingCur.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtFastChargingCur.IsEnabled = status;
                     })
                     );

         txtChargeFinCur.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtChargeFinCur.IsEnabled = status;
                     })
                     );

         txtFullDischVolt.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtFullDischVolt.IsEnabled = status;
                     })
                     );

         txtEarlyBalanThresh.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtEarlyBalanThresh.IsEnabled = status;
                     })
                     );

         txtAllowDisbalace.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtAllowDisbalace.IsEnabled = status;
                     })
                     );

         txtNumSeriesCells.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtNumSeriesCells.IsEnabled = status;
                     })
                     );

         txtBattCapacity.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtBattCapacity.IsEnabled = status;
                     })
                     );

         txtNewSOC.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtNewSOC.IsEnabled = status;
                     })
                     );

         txtOverVoltCutOff.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtOverVoltCutOff.IsEnabled = status;
                     })
                     );

         txtUnderVoltCutOff.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtUnderVoltCutOff.IsEnabled = status;
                     })
                     );

         txtDischOverCurCutOff.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtDischOverCurCutOff.IsEnabled = status;
                     })
                     );

         txtCharOverCurCutOff.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtCharOverCurCutOff.IsEnabled = status;
                     })
                     );

         txtOverHeatCutOff.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtOverHeatCutOff.IsEnabled = status;
                     })
                     );

         txtLowTempCutOff.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtLowTempCutOff.IsEnabled = status;
                     })
                     );

         txtAutoRecovery.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtAutoRecovery.IsEnabled = status;
                     })
                     );

         // The two check boxes are switched through their Activate_ methods with the same status
         // instead of setting IsEnabled directly.
         cBoxExtCurrSensInvert.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        Activate_External_CurrSens_Invert_Settings(status);
                     })
                     );

         cBoxDisableSwDiagnostics.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        Activate_Disable_Switch_Diagnostics_Settings(status);
                     })
                     );

         cbMode.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbMode.IsEnabled = status;
                     })
                     );
         // cbMode.SelectedIndex is read when the queued action runs, not at call time. At index 1,
         // cbSinglePortST follows status and cbLoadSwitchType is disabled. At index 0 the block
         // below does the reverse. At any other index neither control is changed.
         cbSinglePortST.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        if (cbMode.SelectedIndex == 1)
                        {
                           cbSinglePortST.IsEnabled = status;
                           cbLoadSwitchType.IsEnabled = false;
                        }
                     })
                     );
         cbLoadSwitchType.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        // For example, mode 0 with status true enables cbLoadSwitchType and
                        // disables cbSinglePortST.
                        if (cbMode.SelectedIndex == 0)
                        {
                           cbLoadSwitchType.IsEnabled = status;
                           cbSinglePortST.IsEnabled = false;
                        }
                     })
                     );
         cbLoadWakeup.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbLoadWakeup.IsEnabled = status;
                     })
                     );
         cbLoadPrecharge.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbLoadPrecharge.IsEnabled = status;
                     })
                     );
         cbLoadPrechargeDuration.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbLoadPrechargeDuration.IsEnabled = status;
                     })
                     );
         cbChargerTypes.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbChargerTypes.IsEnabled = status;
                     })
                     );
         cbChargerDetection.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbChargerDetection.IsEnabled = status;
                     })
                     );
         cbChargerSwitchType.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        // Changed only in mode 0; in other modes it keeps its current IsEnabled.
                        if (cbMode.SelectedIndex == 0)
                        {
                           cbChargerSwitchType.IsEnabled = status;
                        }
                     })
                     );
         cbDisplaySpeedSensorInput.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbDisplaySpeedSensorInput.IsEnabled = status;
                     })
                     );
         cbDisplayDistanceUnit.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbDisplayDistanceUnit.IsEnabled = status;
                     })
                     );
         txtDisplayPulsesPerUnit.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        txtDisplayPulsesPerUnit.IsEnabled = status;
                     })
                     );
         cbDisplayProtocol.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbDisplayProtocol.IsEnabled = status;
                     })
                     );
         cbDisplayBroadcast.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbDisplayBroadcast.IsEnabled = status;
                     })
                     );
         cbTemperatureSensorType.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        cbTemperatureSensorType.IsEnabled = status;
                     })
                     );
         cbExtCurrentSensorType.Dispatcher.BeginInvoke(
                     DispatcherPriority.Normal,
                     new Action(() =>
                     {
                        // The external current sensor combo is also switched through its own
                        // Activate_ method with status.
                        Activate_External_Current_Sensor_Settings(status);
                     })
                     );

         // This takes effect immediately, unlike the queued control changes above.
         if (status == false)
         {
            firstSettingsRead = false;
         }
      }

   /// <summary>
   /// Stops logging when it is on and either the interface is not open or the first settings read
   /// has not happened. When logging is already off, nothing changes. enableLogging is cleared at
   /// once on the calling thread. The status background, button text, filename label and option
   /// controls are updated later through the dispatcher.
   /// </summary>
   public void DisableLogingOnCommunicationLost()
   {
         if(dataLog.enableLogging == true)
         {
            if((bmsInterface.isOpen == false) || (firstSettingsRead == false))
            {
               dataLog.enableLogging = false;

               // The status field goes back to a white background, and the button below reads
               // "Start Logging" again.
               txtLogStatus.Dispatcher.BeginInvoke(
                           DispatcherPriority.Normal,
                           new Action(() =>
                           {
                              txtLogStatus.Background = Brushes.White;
                           })
                           );

            tbStartLogBtn.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           tbStartLogBtn.Text = "Start Logging";

                        })
                        );

            lblDataLogFilename.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           // Hidden rather than collapsed, so the label keeps its space in the
                           // layout.
                           lblDataLogFilename.Visibility = Visibility.Hidden;
                         })
                        );

               // The log option check boxes, timeout and size limit are enabled again so they can
               // be edited while no log is running.
               cBoxLogCellVoltage.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogCellVoltage.IsEnabled = true;
                        })
                        );

               cBoxLogPackVoltage.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogPackVoltage.IsEnabled = true;
                        })
                        );

               cBoxLogPackCurrent.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogPackCurrent.IsEnabled = true;
                        })
                        );

               cBoxLogSOC.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogSOC.IsEnabled = true;
                        })
                        );

               cBoxLogOnlineStatus.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogOnlineStatus.IsEnabled = true;
                        })
                        );

               cBoxLogRealBalancingSt.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogRealBalancingSt.IsEnabled = true;
                        })
                        );

               cBoxLogMinCellVolt.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogMinCellVolt.IsEnabled = true;
                        })
                        );

               cBoxLogMaxCellVolt.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogMaxCellVolt.IsEnabled = true;
                        })
                        );

               cBoxLogIntTemp.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogIntTemp.IsEnabled = true;
                        })
                        );

               cBoxLogExt1Temp.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogExt1Temp.IsEnabled = true;
                        })
                        );

               cBoxLogExt2Temp.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogExt2Temp.IsEnabled = true;
                        })
                        );

               cBoxLogLimitFile.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           cBoxLogLimitFile.IsEnabled = true;
                        })
                        );

               txtLogTimeout.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           txtLogTimeout.IsEnabled = true;
                        })
                        );

               txtLogMaxSize.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                           txtLogMaxSize.IsEnabled = true;
                        })
                        );
            }
         }
   }
}


}
