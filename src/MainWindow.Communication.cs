/*
 * Runs the background link to the BMS and the helpers the window uses around it.
 * ModbusCommunication loops while isTaskRunning, holding _interfaceLocker for a whole pass. Each
 * pass finds a port and then acts on interfaceState. In the bootloader state it probes once a
 * second until Modbus answers. In the operating state each pass identifies the device, fetches
 * value ranges, runs pending reset requests, reads the active tab's register block, reads one
 * inactive block every fourth good pass and writes the data log. Another thread borrows the port
 * by raising needInterface and waiting on interfaceCanBeUsed until this loop parks in
 * Monitor.Wait; UI updates are posted through the Dispatcher.
 */
namespace Battery_Insider
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media;
    using CommonZALVATIAStuff;
    using WinForms = System.Windows.Forms;

    /// <summary>
    /// MainWindow class. Responsible for most of settings related actions and UI control
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This method is responsible for modbus com with bms
        /// </summary>
        private void ModbusCommunication()
        {
            // Outer loop: one pass per connection attempt. _interfaceLocker is held for the whole
            // pass, through every inner loop, so another thread can only take it while this thread
            // is parked in Monitor.Wait or between passes.
            while (isTaskRunning)
            {
                lock (_interfaceLocker)
                {
                    // Marks the settings bounds stale on every reconnect, so the settings min/max
                    // fetch in the get_cell_chart_min_max region runs again for the newly found
                    // device.
                    settingsWindow.SetMinMaxInvalid();
                    InitAfterBmsConnected();

                    #region search_for_port
                    try
                    {
                        // SearchingForPeer holds only while the port search runs. The status is
                        // set to Up whenever the search loop exits without an exception, including
                        // an exit through the isTaskRunning check below.
                        bmsInterface.linkStatus = CommunicationInterface.e_linkStatus.SearchingForPeer;
                        // Repeats until a port is open and goodPort names a port other than
                        // "None". Each attempt is made inside SearchForInterface.
                        while (!bmsInterface.isOpen || bmsInterface.goodPort == "None")
                        {
                            if (!isTaskRunning)
                            {
                                break;
                            }
                            // isTaskRunning is passed by ref so the search can see a stop request
                            // made while it runs.
                            bmsInterface.SearchForInterface(ref isTaskRunning);
                        }
                        bmsInterface.linkStatus = CommunicationInterface.e_linkStatus.Up;
                    }
                    catch (Exception)
                    {
                        // Exceptions are only latched in exceptionCaught by index; the loop itself
                        // carries on.
                        if (!exceptionCaught[1])
                        {
                            exceptionCaught[1] = true;
                        }
                    }

                    #endregion search_for_port


                    // Raised on every connection and cleared only after the identification read
                    // succeeds.
                    needUpdateFirmwareLabel = true;



                    // Inner loop: runs while the port stays open. Each pass goes through up to
                    // three phases, chosen by interfaceState: the bootloader wait, the operating
                    // loop and the Opened probe at the end.
                    while (bmsInterface.isOpen && isTaskRunning)
                    {
                        // Receives the reply text of ZalvatiaProbe. Nothing else in this method
                        // reads it.
                        var str = "";


                        #region enter_bootloader

                        // Bootloader phase. It leaves by a break or when the state changes. If
                        // SetReadTimeout reports IOException the break leaves the state at
                        // InBootloader, so the operating loop and the Opened check are skipped and
                        // the inner loop comes straight back here.
                        while (bmsInterface.interfaceState == CommunicationInterface.e_intefaceStates.InBootloader)
                        {
                            if (isTaskRunning)
                            {
                                // Lets a waiting caller use the port. interfaceCanBeUsed wakes
                                // that caller, and Monitor.Wait releases _interfaceLocker and
                                // blocks until the lock is pulsed and regained. The loop then
                                // re-checks the state, which the caller may have changed.
                                if (needInterface)
                                {
                                    interfaceCanBeUsed.Set();
                                    Monitor.Wait(_interfaceLocker);
                                }
                                else
                                {
                                    // A Modbus answer means the device has left the bootloader.
                                    // The read timeout is set to 1000 ms before the state moves to
                                    // Operating.
                                    if (bmsInterface.ModbusProbe())
                                    {
                                        if (bmsInterface.SetReadTimeout(1000) == CommunicationInterface.e_operationStatus.IOException)
                                        {
                                            break;
                                        }
                                        bmsInterface.interfaceState = CommunicationInterface.e_intefaceStates.Operating;
                                        break;
                                    }

                                    // Probes the bootloader address. On success the state is set
                                    // to InBootloader, which it already is here, so the loop keeps
                                    // waiting.
                                    if (bmsInterface.ZalvatiaProbe(CommonConstants.BOOT_SLAVE_ADDR, ref str))
                                    {
                                        bmsInterface.interfaceState = CommunicationInterface.e_intefaceStates.InBootloader;
                                    }

                                    // This event is never set, so WaitOne works as a plain 1000 ms
                                    // delay between probes. It is disposed after each wait.
                                    using (var ev = new AutoResetEvent(false))
                                    {
                                        ev.WaitOne(1000);
                                    }
                                }

                            }
                            else
                            {
                                break;
                            }
                        }
                        #endregion enter_bootloader

                        #region port_opened

                        // Operating loop: one full poll cycle per pass. It also ends when a reset
                        // or probe changes interfaceState away from Operating.
                        while (bmsInterface.interfaceState == CommunicationInterface.e_intefaceStates.Operating && isTaskRunning)
                        {
                            if (needInterface)
                            {
                                interfaceCanBeUsed.Set();
                                Monitor.Wait(_interfaceLocker);
                            }
                            // Selects the register block for the active tab. Tab 0 reads 60
                            // registers from 0, tab 1 reads 100 from 200, tab 2 reads 20 from 100
                            // and tab 3 reads 50 from 300. Tab 1's block is never requested by the
                            // active-tab read, because the events branch handles tab 1 instead.
                            var tab = mainTabInfo.mainTabIndex;
                            switch (tab)
                            {
                                case 0:
                                    {
                                        tabStartAddr = 0;
                                        tabRegs = 60;
                                        break;
                                    }
                                case 1:
                                    {
                                        tabStartAddr = 200;
                                        tabRegs = 100;
                                        break;
                                    }
                                case 2:
                                    {
                                        tabStartAddr = 100;
                                        tabRegs = 20;
                                        break;
                                    }
                                case 3:
                                    {
                                        tabStartAddr = 300;
                                        tabRegs = 50;
                                        break;
                                    }
                                default:
                                    {
                                        // Any other tab index takes its start from tabToRead, the
                                        // inactive-tab cursor, not from tab. For example, with
                                        // tabToRead 2 the start is 200, with 100 registers.
                                        tabStartAddr = (ushort)(tabToRead * 100);
                                        tabRegs = 100;
                                        break;
                                    }
                            }
                            // Starts false on every pass. Only the active-tab read or the events
                            // branch can set it, and it gates both the tab_reading and
                            // data_logging regions.
                            var isOk = false;

                            #region firmwareUpdate

                            if (bmsInterface.isOpen)
                            {
                                try
                                {
                                    // Identification runs on every pass until deviceKnown is set.
                                    // It reads 4 registers at 500 from slave 170. Word 0 holds the
                                    // hardware version, bit 8 of word 1 the power type, bits 9 and
                                    // 10 of word 1 the current sensor, and word 2 the firmware
                                    // version.
                                    if (!IDTab.deviceKnown)
                                    {
                                        isOk = false;
                                        isOk = modbusDriver.SendFc3(170, 500, 4, ref rxBuffer, tBoxTx, tBoxRx);
                                        if (isOk)
                                        {
                                            needUpdateFirmwareLabel = false;
                                            isOk = false;
                                            var ver = rxBuffer[2];
                                            var hwVer = rxBuffer[0];
                                            // Worked example: word 1 = 0x0300 gives (0x0300 >> 8)
                                            // & 1 = 1, so HighPower, and (0x0300 >> 9) & 3 = 1, so
                                            // InternallHall.
                                            var hwType = (ushort)((rxBuffer[1] >> 8) & 0x1);
                                            var bmsRatedCurrentType = (ushort)((rxBuffer[1] >> 9) & 0x3);
                                            // The low byte is the major part and the high byte the
                                            // minor part. For example, hwVer 0x0203 gives main 3
                                            // and sub 2, shown as "3.2".
                                            var main = (byte)(hwVer & 0xFF);
                                            var sub = (byte)(hwVer >> 8);

                                            // bmsTypeCnt counts reads whose firmware, hardware,
                                            // type and sensor values all match the previous read.
                                            // The checks below set it back to 0 on any change, so
                                            // after a change five unchanged reads are needed
                                            // before the count exceeds 4.
                                            bmsTypeCnt++;




                                            if (lastKnownFwVer != ver)
                                            {
                                                lastKnownFwVer = ver;
                                                bmsTypeCnt = 0;
                                            }
                                            if (lastKnownHwVer != hwVer)
                                            {
                                                lastKnownHwVer = hwVer;
                                                bmsTypeCnt = 0;
                                            }
                                            if (lastKnownHwType != hwType)
                                            {
                                                lastKnownHwType = hwType;
                                                // The one-bit mask leaves only 0 or 1, so one of the
                                                // two mapped cases is always taken.
                                                switch (lastKnownHwType)
                                                {
                                                    case 0:
                                                        IDTab.bmsType = CommonZALVATIAStuff.bmsPowerType.LowPower;
                                                        break;

                                                    case 1:
                                                        IDTab.bmsType = CommonZALVATIAStuff.bmsPowerType.HighPower;
                                                        break;
                                                    default:
                                                        break;
                                                }

                                                bmsTypeCnt = 0;
                                            }

                                            if (lastKnownCurrentSensor != bmsRatedCurrentType)
                                            {
                                                lastKnownCurrentSensor = bmsRatedCurrentType;
                                                // Two bits allow the values 0 to 3. The value 3 has
                                                // no case, so IDTab.currentSensor keeps its previous
                                                // value.
                                                switch (lastKnownCurrentSensor)
                                                {
                                                    case 0:
                                                        IDTab.currentSensor = CommonZALVATIAStuff.currentSensorType.InternalShunt;
                                                        break;
                                                    case 1:
                                                        IDTab.currentSensor = CommonZALVATIAStuff.currentSensorType.InternallHall;
                                                        break;
                                                    case 2:
                                                        IDTab.currentSensor = CommonZALVATIAStuff.currentSensorType.ExternalHall;
                                                        break;
                                                    default:
                                                        break;

                                                }

                                                bmsTypeCnt = 0;
                                            }


                                            var verS = ver.ToString();

                                            numberFirmwareVersion = ver;
                                            // Firmware numbers set three feature flags. For
                                            // example, ver 242 gives oldFirmwareFlag false,
                                            // hideSafetyOptionsFlag true and
                                            // hideExtCurrentSensorFlag true. Ver 250 clears all
                                            // three. Ver 50 clears the first two but hides the
                                            // external sensor option, because only 248 to 299 show
                                            // it.
                                            if (ver > 100 && ver < 241)
                                            {
                                                oldFirmwareFlag = true;
                                            }
                                            else
                                            {
                                                oldFirmwareFlag = false;
                                            }

                                            if (ver > 100 && ver < 243)
                                            {
                                                hideSafetyOptionsFlag = true;
                                            }
                                            else
                                            {
                                                hideSafetyOptionsFlag = false;
                                            }

                                            if (ver < 248 || ver > 299)
                                            {
                                                hideExtCurrentSensorFlag = true;
                                            }
                                            else
                                            {
                                                hideExtCurrentSensorFlag = false;
                                            }


                                            labelFirmwareVersion = verS;
                                            labelHardwareVersion = main.ToString() + "." + sub.ToString();
                                        }

                                        // The serial number is read only while the device is still
                                        // unidentified. Once deviceKnown is set, a missing serial
                                        // is not fetched again until MarkToUpdateSettingsMinMax
                                        // clears deviceKnown.
                                        if (!IDTab.serialKnown)
                                        {
                                            isOk = false;
                                            // Reads 12 registers from the same start address 500
                                            // as the 4-register identification read above.
                                            isOk = modbusDriver.SendFc3(170, 500, 12, ref rxBuffer, tBoxTx, tBoxRx);
                                            if (isOk)
                                            {
                                                isOk = false;
                                                var serial = idTab.GetSerialNumber(rxBuffer);
                                                // Only the first 12 encoded bytes are used. A
                                                // shorter string makes strArr[i] throw; the catch
                                                // below then latches exceptionCaught[2] and leaves
                                                // serialKnown false, so the read is tried again on
                                                // the next pass.
                                                var strArr = System.Text.Encoding.UTF8.GetBytes(serial);
                                                serial = "";
                                                bmsID_last6 = "";
                                                for (int i = 0; i < 12; i++)
                                                {
                                                    serial += strArr[i].ToString("X2") + "-";
                                                    // Bytes 9 to 11 form bmsID_last6. For example, bytes
                                                    // 0A, 0B and 0C give "0A0B0C", while the full label
                                                    // reads "..-0A-0B-0C".
                                                    if (i > 8)
                                                    {
                                                        bmsID_last6 += strArr[i].ToString("X2");
                                                    }
                                                }
                                                // Drops the dash left after the last byte.
                                                serial = serial.Remove(serial.Length - 1);
                                                labelHardwareSerial = serial;
                                                IDTab.serialKnown = true;
                                            }
                                        }


                                        // Needs at least five stable reads and non-zero firmware,
                                        // hardware, type and sensor values. Until then each pass
                                        // pauses for 10 ms.
                                        if (bmsTypeCnt > 4 && lastKnownFwVer != 0 && lastKnownHwVer != 0 && IDTab.bmsType != 0 && IDTab.currentSensor != 0)
                                        {
                                            IDTab.deviceKnown = true;
                                        }
                                        else
                                        {
                                            Thread.Sleep(10);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    if (!exceptionCaught[2])
                                    {
                                        exceptionCaught[2] = true;
                                    }

                                }

                            }

                            #endregion firmwareUpdate

                            #region get_cell_chart_min_max

                            // Range fetches run only after the device is identified, so they use
                            // the identification results of this or an earlier pass.
                            if (bmsInterface.isOpen)
                            {
                                try
                                {
                                    if (IDTab.deviceKnown)
                                    {
                                        // Reads the 50-register settings block at 300 once per
                                        // connection to get the voltages that bound the cell
                                        // chart. If both voltages are not yet non-zero, the flag
                                        // stays false and the read repeats on the next pass.
                                        if (!LiveDataTab.cellViewMinMaxKnown)
                                        {
                                            CommonFunctions.DebugPrint("getting livedata minmaxes");
                                            isOk = false;
                                            isOk = modbusDriver.SendFc3(CommonConstants.MODBUS_SLAVE_ADDR, 300, 50, ref rxBuffer, tBoxTx, tBoxRx);

                                            if (isOk)
                                            {
                                                // The block is parsed into settingsWindow only once
                                                // the settings bounds are valid and fetching has not
                                                // been stopped. On earlier passes the voltages below
                                                // still hold their previous values.
                                                if (!settingsFetchFromBmsStoped && settingsWindow.knownMinMax)
                                                {
                                                    settingsWindow.FillData(rxBuffer);
                                                }

                                                if (settingsWindow.fullyDischVolt != 0 && settingsWindow.fullyChVolt != 0)
                                                {
                                                    // Adds a 0.2 margin on each side after scaling by
                                                    // 1/1000. For example, 2800 and 4200 give 2.6 and
                                                    // 4.4. If maxCellVolt is 4250, above 4200, the top
                                                    // becomes 4.45.
                                                    var tempMin = settingsWindow.fullyDischVolt / 1000.0 - 0.2;
                                                    var tempMax = settingsWindow.fullyChVolt / 1000.0 + 0.2;

                                                    if (liveDataWindow.maxCellVolt > settingsWindow.fullyChVolt)
                                                    {
                                                        tempMax = liveDataWindow.maxCellVolt / 1000.0 + 0.2;
                                                    }

                                                    // Stores the computed range before the override
                                                    // below, so chartMinRange and chartMaxRange keep the
                                                    // real range while an update or restart shows the
                                                    // fixed range 1.0 to 4.8.
                                                    chartMinRange = tempMin;
                                                    chartMaxRange = tempMax;

                                                    if (updateInProgress || restartInProgress)
                                                    {
                                                        tempMin = 1.0;
                                                        tempMax = 4.8f;
                                                    }

                                                    Dispatcher.BeginInvoke(new Action(() =>
                                                    {
                                                        SetCellChartRanges(tempMin, tempMax);
                                                    }));
                                                    Thread.Sleep(10);
                                                    LiveDataTab.cellViewMinMaxKnown = true;
                                                }
                                            }
                                        }
                                        // Retried on every pass until valid. The fetched bounds
                                        // are accepted only when entry 7 has min 4 and max 16; any
                                        // other pair leaves knownMinMax false.
                                        if (!settingsWindow.knownMinMax)
                                        {
                                            CommonFunctions.DebugPrint("getting settings minmaxes");
                                            if (GetSettingsMinMaxVals(ener, 50, ref minSettingsValues, ref maxSettingsValues))
                                            {
                                                if (minSettingsValues[7] == 4 && maxSettingsValues[7] == 16)

                                                {

                                                    Dispatcher.BeginInvoke(new Action(() =>
                                                    {
                                                        SetSettingsToolTips();
                                                    }));
                                                    // SetMinMaxValid runs on this thread while
                                                    // SetSettingsToolTips is only queued, so the bounds
                                                    // can become valid before the tooltips are applied.
                                                    Thread.Sleep(20);
                                                    settingsWindow.SetMinMaxValid();
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    if (!exceptionCaught[3])
                                    {
                                        exceptionCaught[3] = true;
                                    }
                                }
                            }
                            #endregion get_cell_chart_min_max

                            #region restart_bms_flag
                            // Runs requests raised elsewhere by setting these flags. Each waits 50
                            // ms, needs ener's port to be open and sends a reset command to slave
                            // 170. The restart flag is cleared whatever ResetBMSField returns. The
                            // events and records flags stay set, and are retried next pass, until
                            // the call returns true.
                            if (bmsInterface.isOpen)
                            {
                                try
                                {
                                    if (needRestartBMS)
                                    {
                                        Thread.Sleep(50);
                                        if (ener.getPortOpenStatus)
                                        {
                                            ener.ResetBMSField(170, (byte)resetType.RESTART_BMS);
                                            Thread.Sleep(50);
                                            needRestartBMS = false;
                                        }
                                    }
                                    if (needCleanEvents)
                                    {
                                        Thread.Sleep(50);
                                        if (ener.getPortOpenStatus)
                                        {
                                            if (ener.ResetBMSField(170, (byte)resetType.RESET_EVENTS))
                                            {
                                                Thread.Sleep(100);
                                                needCleanEvents = false;
                                                // After events are cleared, the events window is
                                                // marked so that it reads the whole event list
                                                // again.
                                                eventsWindow.MakeNoteToFullReadEvents();
                                            }
                                        }
                                    }
                                    if (needCleanRecords)
                                    {
                                        Thread.Sleep(50);
                                        if (ener.getPortOpenStatus)
                                        {
                                            // blockRecordsLCV is raised before the records reset.
                                            // It is cleared again only when a live-data block is
                                            // read, either as the active tab or in the rotation.
                                            blockRecordsLCV = true;
                                            if (ener.ResetBMSField(170, (byte)resetType.RESET_RECORDS))
                                            {
                                                Thread.Sleep(50);
                                                needCleanRecords = false;
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    if (!exceptionCaught[5])
                                    {
                                        exceptionCaught[5] = true;
                                    }
                                }
                            }

                            #endregion restart_bms_flag

                            #region events
                            if (bmsInterface.isOpen)
                            {
                                try
                                {
                                    // Tab 1 reads events instead of registers. GetAndShowEvents
                                    // runs only while the BMS is operating and no update or
                                    // restart is in progress; otherwise the events view is
                                    // emptied.
                                    if (tab == 1)
                                    {
                                        Byte lastEvent = 0;
                                        bool resetNeeded = false;

                                        if (bmsInterface.isOperating)
                                        {
                                            if (!updateInProgress && !restartInProgress)
                                            {
                                                GetAndShowEvents(ref lastEvent, bmsStartedEvent, ref resetNeeded);
                                            }
                                            else
                                            {
                                                Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    FillEmptyEvents();
                                                }));
                                            }
                                        }
                                        else
                                        {
                                            Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                FillEmptyEvents();
                                            }));
                                        }
                                        // lastEvent starts at 0, so it stays 0 on the empty-view
                                        // paths and the label is set to 0. Only when
                                        // GetAndShowEvents leaves Byte.MaxValue is isOk set, and
                                        // only then do tab_reading and data_logging run for tab 1.
                                        if (lastEvent != Byte.MaxValue)
                                        {
                                            lastEventLabelContent = lastEvent;
                                            lblLastEvent.Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                UpdateLastEventLabel(lastEvent);
                                            }));
                                            Thread.Sleep(20);
                                        }
                                        else
                                        {
                                            isOk = true;
                                        }
                                        if (resetNeeded)
                                        {
                                            // When GetAndShowEvents asks for it, the connection
                                            // state is re-initialised while the loop keeps
                                            // running.
                                            InitAfterBmsConnected();
                                        }
                                    }
                                    else
                                    {
                                        isOk = false;
                                        // All other tabs read their block into rxBuffer. The
                                        // result decides whether the rest of the pass runs.
                                        isOk = modbusDriver.SendFc3(CommonConstants.MODBUS_SLAVE_ADDR, tabStartAddr, tabRegs, ref rxBuffer, tBoxTx, tBoxRx);
                                    }
                                }
                                catch (Exception)
                                {
                                    if (!exceptionCaught[4])
                                    {
                                        exceptionCaught[4] = true;
                                    }
                                }
                            }

                            #endregion events

                            #region tab_reading
                            if (isOk)
                            {
                                if (bmsInterface.isOpen)
                                {
                                    try
                                    {
                                        // A good read confirms the link, so the interface state is
                                        // set back to operating.
                                        bmsInterface.SetStateOperating();
                                        // The active tab is only parsed here; tab 1 has no case.
                                        // The live data and records views are repainted only when
                                        // the inactive-tab rotation below reaches their block.
                                        switch (tab)
                                        {
                                            case 0:
                                                {
                                                    liveDataWindow.FillData(rxBuffer);
                                                    blockRecordsLCV = false;
                                                    break;
                                                }
                                            case 2:
                                                {
                                                    recordsWindow.FillData(rxBuffer);
                                                    break;
                                                }
                                            case 3:
                                                {
                                                    // The active-tab fill accepts SettingsViewUpdated or
                                                    // SettingsBufferEmpty. The inactive-tab fill below
                                                    // accepts SettingsChecked or SettingsBufferEmpty.
                                                    if (!settingsFetchFromBmsStoped && settingsWindow.knownMinMax && (settingsState == MainWindow.settingsState_e.SettingsViewUpdated || settingsState == MainWindow.settingsState_e.SettingsBufferEmpty))
                                                    {
                                                        // settingsState shows SettingsInBuffer while
                                                        // FillData parses the block, then SettingsFilledIn
                                                        // when it is done. The guard lets a fill start only
                                                        // from the states it names.
                                                        restartStopSettings = false;
                                                        settingsState = MainWindow.settingsState_e.SettingsInBuffer;
                                                        settingsWindow.FillData(rxBuffer);
                                                        settingsState = MainWindow.settingsState_e.SettingsFilledIn;
                                                    }
                                                    break;
                                                }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        if (!exceptionCaught[7])
                                        {
                                            exceptionCaught[7] = true;
                                        }
                                    }
                                }
                                if (bmsInterface.isOpen)
                                {
                                    try
                                    {
                                        // Rotation counter: one inactive block is read on every
                                        // fourth pass that reaches here. Trace: at 0 it reads and
                                        // resets to 3, then the next passes count 3→2, 2→1 and
                                        // 1→0, and the pass after that reads again.
                                        if (tickToRefreshInactiveTabs > 0)
                                        {
                                            tickToRefreshInactiveTabs--;
                                        }
                                        else
                                        {
                                            tickToRefreshInactiveTabs = 3;
                                            // Cycles through blocks 0, 1, 2 and 3 regardless of
                                            // which tab is active, so the active tab's block is
                                            // also reread in turn.
                                            tabToRead = tabToRead + 1;
                                            if (tabToRead > 3)
                                            {
                                                tabToRead = 0;
                                            }

                                            ushort start;
                                            ushort howMuchRegs;
                                            switch (tabToRead)
                                            {
                                                case 0:
                                                    {
                                                        start = 0;
                                                        howMuchRegs = 60;
                                                        break;
                                                    }
                                                case 1:
                                                    {
                                                        start = 200;
                                                        howMuchRegs = 100;
                                                        break;
                                                    }
                                                case 2:
                                                    {
                                                        start = 100;
                                                        howMuchRegs = 20;
                                                        break;
                                                    }
                                                case 3:
                                                    {
                                                        start = 300;
                                                        howMuchRegs = 50;
                                                        break;
                                                    }
                                                default:
                                                    {
                                                        start = (ushort)(tabToRead * 100);
                                                        howMuchRegs = 100;
                                                        break;
                                                    }

                                            }
                                            // Uses rxBuffer_local, so the rotation read does not
                                            // overwrite the active-tab data held in rxBuffer.
                                            var isOk2 = modbusDriver.SendFc3(CommonConstants.MODBUS_SLAVE_ADDR, start, howMuchRegs, ref rxBuffer_local, tBoxTx, tBoxRx);
                                            if (isOk2)
                                            {
                                                switch (tabToRead)
                                                {
                                                    case 0:
                                                        {
                                                            blockRecordsLCV = false;
                                                            liveDataWindow.FillData(rxBuffer_local);
                                                            liveDataWindow_Buf = liveDataWindow;
                                                            // Enum.GetName returns null when the status value is
                                                            // not a defined bmsOnline member, and " -" is shown
                                                            // then.
                                                            var onlineStatusLabel = Enum.GetName(typeof(bmsOnline), liveDataWindow_Buf.bmsOnlineStatus);
                                                            if (onlineStatusLabel == null)
                                                            {
                                                                onlineStatusLabel = " -";
                                                            }
                                                            if (bmsInterface.isOperating)
                                                            {
                                                                if (!updateInProgress && !restartInProgress)
                                                                {
                                                                    // The lambda reads the liveDataWindow field when the
                                                                    // UI thread runs it, not when it is posted.
                                                                    // onlineStatusLabel is a local and keeps its value
                                                                    // from this pass.
                                                                    Dispatcher.BeginInvoke(new Action(() =>
                                                                    {
                                                                        FillLiveDataWindow(liveDataWindow, 4, 16, onlineStatusLabel);
                                                                    }));
                                                                }
                                                                else
                                                                {
                                                                    Dispatcher.BeginInvoke(new Action(() =>
                                                                    {
                                                                        FillEmptyLiveDataWindow();
                                                                    }));
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Dispatcher.BeginInvoke(new Action(() =>
                                                                {
                                                                    FillEmptyLiveDataWindow();
                                                                }));
                                                            }
                                                            Thread.Sleep(20);
                                                            break;
                                                        }
                                                    case 2:
                                                        {
                                                            recordsWindow.FillData(rxBuffer_local);
                                                            if (bmsInterface.isOperating)
                                                            {
                                                                if (!updateInProgress && !restartInProgress)
                                                                {
                                                                    Dispatcher.BeginInvoke(new Action(() =>
                                                                    {
                                                                        FillRecordsWindow(recordsWindow);
                                                                    }));
                                                                }
                                                                else
                                                                {
                                                                    Dispatcher.BeginInvoke(new Action(() =>
                                                                    {
                                                                        FillEmptyRecordsWindow();
                                                                    }));
                                                                }

                                                            }
                                                            else
                                                            {
                                                                Dispatcher.BeginInvoke(new Action(() =>
                                                                {
                                                                    FillEmptyRecordsWindow();
                                                                }));
                                                            }
                                                            Thread.Sleep(20);
                                                            break;
                                                        }
                                                    // Same event handling as the tab 1 branch above, but
                                                    // without the 20 ms pause after the label update,
                                                    // and without touching isOk.
                                                    case 1:
                                                        {
                                                            Byte lastEvent = 0;
                                                            bool resetNeeded = false;
                                                            if (bmsInterface.isOperating)
                                                            {
                                                                if (!updateInProgress && !restartInProgress)
                                                                {
                                                                    GetAndShowEvents(ref lastEvent, bmsStartedEvent, ref resetNeeded);
                                                                }
                                                                else
                                                                {
                                                                    Dispatcher.BeginInvoke(new Action(() =>
                                                                    {
                                                                        FillEmptyEvents();
                                                                    }));
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Dispatcher.BeginInvoke(new Action(() =>
                                                                {
                                                                    FillEmptyEvents();
                                                                }));
                                                            }
                                                            if (lastEvent != Byte.MaxValue)
                                                            {
                                                                lastEventLabelContent = lastEvent;
                                                                lblLastEvent.Dispatcher.BeginInvoke(new Action(() =>
                                                                {
                                                                    UpdateLastEventLabel(lastEvent);
                                                                }));
                                                            }
                                                            if (resetNeeded)
                                                            {
                                                                InitAfterBmsConnected();
                                                            }
                                                            break;
                                                        }
                                                    case 3:
                                                        {

                                                            // Fills the settings view from the rotation buffer.
                                                            // The accepted states are listed in the comment
                                                            // above the active-tab case.
                                                            if (!settingsFetchFromBmsStoped && settingsWindow.knownMinMax && (settingsState == MainWindow.settingsState_e.SettingsChecked || settingsState == MainWindow.settingsState_e.SettingsBufferEmpty))
                                                            {
                                                                restartStopSettings = false;
                                                                settingsState = MainWindow.settingsState_e.SettingsInBuffer;
                                                                settingsWindow.FillData(rxBuffer_local);
                                                                settingsState = MainWindow.settingsState_e.SettingsFilledIn;
                                                            }

                                                            break;
                                                        }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        if (!exceptionCaught[8])
                                        {
                                            exceptionCaught[8] = true;
                                        }
                                    }
                                }
                                #endregion tab_reading

                                #region data_logging
                                try
                                {

                                    // Logging runs only on passes where isOk is true, so a failed
                                    // active-tab read also delays log rows.
                                    if (dataLog.enableLogging)
                                    {
                                        var curTime = DateTime.Now - startTime;

                                        // The first pass of a new log writes a settings header and
                                        // then the live-data header. Reading the settings block
                                        // here fills settingsWindow without the state and bounds
                                        // checks used by the tab fills. The status box shows
                                        // LimeGreen while writing and DarkGreen after.
                                        if (dataLog.isNewLog)
                                        {
                                            isOk = false;
                                            isOk = modbusDriver.SendFc3(CommonConstants.MODBUS_SLAVE_ADDR, 300, 50, ref logRxBuffer, tBoxTx, tBoxRx);
                                            if (isOk)
                                            {
                                                dataLog.isNewLog = false;
                                                txtLogStatus.Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    txtLogStatus.Background = Brushes.LimeGreen;
                                                }));
                                                settingsWindow.FillData(logRxBuffer);
                                                dataLog.FormSettingsString(settingsWindow, dataLog.firmwareVersion, dataLog.hardwareVersion,
                                                    dataLog.hardwareSerial, dataLog.scadaVersion, ref dataStringToFile);
                                                dataLog.WriteDataLog(dataStringToFile);
                                                // Resets the buffer after the settings header is
                                                // written, so the header text is not written a
                                                // second time as a live row.
                                                dataStringToFile = " ";
                                                dataLog.WriteDataLog(dataLog.liveHeader);
                                                txtLogStatus.Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    txtLogStatus.Background = Brushes.DarkGreen;
                                                }));
                                            }
                                        }

                                        // Writes one live row each time the log period has passed
                                        // since startTime. startTime is reset before the read, so
                                        // a failed read still waits a full period and writes a
                                        // blank " " row instead.
                                        if (curTime.TotalSeconds >= dataLog.GetDataLogTimeout())
                                        {
                                            startTime = DateTime.Now;
                                            isOk = false;
                                            isOk = modbusDriver.SendFc3(CommonConstants.MODBUS_SLAVE_ADDR, 0, 60, ref logRxBuffer, tBoxTx, tBoxRx);

                                            if (isOk)
                                            {
                                                isNewStringNeeded = true;
                                                txtLogStatus.Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    txtLogStatus.Background = Brushes.LimeGreen;
                                                }));
                                                Thread.Sleep(30);
                                                liveDataWindow.FillData(logRxBuffer);
                                                liveDataWindow_Buf = liveDataWindow;
                                                // Writes whatever dataStringToFile holds at this
                                                // point. Within this method the buffer is set only
                                                // when the settings header is written.
                                                dataLog.WriteDataLog(dataStringToFile);
                                                txtLogStatus.Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    txtLogStatus.Background = Brushes.DarkGreen;
                                                }));
                                                Thread.Sleep(10);
                                            }
                                            else
                                            {
                                                dataLog.WriteDataLog(" ");
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any error while logging, a row that could not be
                                    // written included, turns logging off until it is enabled
                                    // again.
                                    dataLog.enableLogging = false;
                                    if (!exceptionCaught[10])
                                    {
                                        exceptionCaught[10] = true;
                                    }
                                }

                                #endregion data_logging
                            }

                            #region portStatusFlags
                            // After each operating pass, the connection state is re-initialised if
                            // the port closed because of a timeout or if the link is reported
                            // lost.
                            if (!bmsInterface.isOpen && bmsInterface.portTimeouted)
                                InitAfterBmsConnected();
                            else if (bmsInterface.linkStatus == CommunicationInterface.e_linkStatus.Lost)
                                InitAfterBmsConnected();
                            #endregion portStatusFlags

                            // On stop the port is closed and the operating loop ends. The inner
                            // and outer loops then end as well, because both check isTaskRunning.
                            if (!isTaskRunning)
                            {
                                bmsInterface.Close();
                                break;
                            }
                        }


                        #endregion port_opened

                        // Opened state: the port is open but the device's mode is not yet known. A
                        // Modbus answer goes to Operating and restarts the inner loop. A
                        // bootloader answer clears the labels and goes to the bootloader phase.
                        // With neither, the inner loop repeats at once.
                        if (isTaskRunning && bmsInterface.interfaceState == CommunicationInterface.e_intefaceStates.Opened)
                        {
                            if (bmsInterface.ModbusProbe())
                            {
                                bmsInterface.interfaceState = CommunicationInterface.e_intefaceStates.Operating;
                                continue;
                            }

                            if (bmsInterface.ZalvatiaProbe(CommonConstants.BOOT_SLAVE_ADDR, ref str))
                            {
                                // Invoke blocks this thread until the UI thread has cleared the
                                // labels, and _interfaceLocker is still held while it waits.
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    lblHardwareVersion.Text = "-- --";
                                    lblFirmwareVersion.Text = "-- --";
                                    lblProductNumber.Text = "-- -- -- --";
                                }));
                                bmsInterface.interfaceState = CommunicationInterface.e_intefaceStates.InBootloader;
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// returns current status string
        /// </summary>
        /// <returns></returns>
        public string GetStatusString()
        {
            // Reads a WPF control, so this has to be called on the UI thread. A null Content
            // throws NullReferenceException.
            return lblComStatus.Content.ToString();
        }

        /// <summary>
        /// Requests register values with a modbus fc3 request. Depends by settingsVersion value. 
        /// </summary>
        /// <param name="EN"></param>
        /// <param name="regQuantity"></param>
        /// <param name="minValues"></param>
        /// <param name="maxValues"></param>
        /// <returns></returns>
        private bool GetSettingsMinMaxVals(EnerBus EN, byte regQuantity, ref short[] minValues, ref short[] maxValues)
        {
            // Reads min values and then max values from slave 170 through the same buffer. It
            // returns false on the first failed read, so minValues may already be updated when the
            // max read fails. Array.Copy copies minValues.Length and maxValues.Length elements and
            // throws ArgumentException if vBuf is shorter than that.
            short[] vBuf = new short[regQuantity];
            if (EN.GetSettingsValues(170, regQuantity, (byte)settingsType.MIN_VALUES, ref vBuf))
            {
                Array.Copy(vBuf, minValues, minValues.Length);
            }
            else
            {
                return false;
            }

            if (EN.GetSettingsValues(170, regQuantity, (byte)settingsType.MAX_VALUES, ref vBuf))
            {
                Array.Copy(vBuf, maxValues, maxValues.Length);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Identifies that Settings tab boundary values needs to be checked.
        /// </summary>
        public void MarkToUpdateSettingsMinMax()
        {
            // Both flags are read by the polling loop. On its next passes it repeats
            // identification and the settings min/max fetch; serialKnown and the cell chart range
            // are not reset here.
            settingsWindow.SetMinMaxInvalid();
            IDTab.deviceKnown = false;
        }
        #region MATH_FUNCTIONS

        /// <summary>
        /// Rounds half up at the hundredths place for positive values. For example, 2.346 gives
        /// 234.6, which truncates to 234 with residual 0.6 and becomes 235, returning 2.35. For
        /// negative values the residual is negative, so the result is truncated toward zero: -2.346
        /// gives -2.34.
        /// </summary>
        private double RoundToHundredth(double value)
        {
            var buf = Math.Truncate(value * 100);
            var residual = value * 100 - buf;
            if (residual >= 0.5)
            {
                buf = buf + 1;
            }
            return buf / 100;
        }

        /// <summary>
        /// Rounds to tenths half up, then moves to an even tenth. "MIN" goes down and "MAX" goes
        /// up. For example, 3.46 gives 35, which is odd, so "MIN" returns 3.4 and "MAX" returns
        /// 3.6. For 3.41, which gives 34 (even), "MIN" still subtracts 2 and returns 3.2, while
        /// "MAX" returns 3.4. Any other string leaves an odd tenth unchanged.
        /// </summary>
        private double RoundToTwoTenths(double value, string minMax)
        {
            var buf = Math.Truncate(value * 10);
            var residual = value * 10 - buf;
            if (residual >= 0.5)
            {
                buf = buf + 1;
            }

            if (buf % 2 != 0)
            {
                if (minMax == "MIN")
                {
                    buf = buf - 1;
                }
                else if (minMax == "MAX")
                {
                    buf = buf + 1;
                }
            }
            else
            {
                if (buf % 2 == 0 && minMax == "MIN")
                {
                    buf = buf - 2;
                }
            }
            return buf / 10;

        }

        /// <summary>
        /// Math.Round with two arguments uses the default midpoint rule, rounding halves to even.
        /// This differs from the half-up rule of the two helpers above.
        /// </summary>
        private double RoundToThousadth(double value)
        {
            return Math.Round(value, 3);
        }

        /// <summary>
        /// Appends to list, without clearing it first, each direct child of gridLiveData whose
        /// runtime type is exactly TextBox. Calling it twice adds the same boxes twice.
        /// </summary>
        private void GetAllTextboxes(Control control, List<TextBox> list)
        {
            var c = gridLiveData.Children.OfType<TextBox>();

            foreach (Control c2 in c)
            {
                if (c2.GetType() == typeof(TextBox))
                    list.Add((TextBox)c2);
                if (c2.GetType() == typeof(Panel) | c2.GetType() == typeof(TabItem)
                    | c2.GetType() == typeof(GroupBox))
                    GetAllTextboxes(c2, list);
            }
        }
        /// <summary>
        /// returns input output type by its name
        /// </summary>
        /// <param name="ioName"></param>
        /// <returns></returns>
        public bmsIO Get_IO_ByName(string ioName)
        {
            // Matching is exact and case-sensitive. The polarity-suffixed names returned by
            // Get_IO_Name map back to the same output, and null or any other text gives UNKNOWN.
            switch (ioName)
            {
                case "AIDO1":
                    {
                        return bmsIO.AIDO1;
                    }
                case "AIDO2":
                    {
                        return bmsIO.AIDO2;
                    }
                case "DIDO1":
                    {
                        return bmsIO.DIDO1;
                    }
                case "DIDO2":
                    {
                        return bmsIO.DIDO2;
                    }

                case "AIHO1":
                case "AIHO1 Active Low":
                case "AIHO1 Active High":
                    {
                        return bmsIO.AIHO1;
                    }
                case "AIHO2":
                case "AIHO2 Active Low":
                case "AIHO2 Active High":
                    {
                        return bmsIO.AIHO2;
                    }
                default:
                    {
                        return bmsIO.UNKNOWN;
                    }
            }
        }
        /// <summary>
        /// Fetches selected combobox items from display
        /// </summary>
        /// <param name="box">box </param>
        /// <returns></returns>
        private KeyValuePair<string, ZalvatiaComboBoxItem> GetComboBoxSelectedItemKeyValuePair(ref ComboBox box)
        {
            // A null selection returns a "-" key with an UNKNOWN item. A non-null selection that
            // is not this pair type makes the unboxing cast throw InvalidCastException.
            if (box.SelectedItem != null)
            {
                return (KeyValuePair<string, ZalvatiaComboBoxItem>)box.SelectedItem;
            }
            else
            {
                return new KeyValuePair<string, ZalvatiaComboBoxItem>("-", new ZalvatiaComboBoxItem(1, true, CommonZALVATIAStuff.bmsIO.UNKNOWN));
            }
        }
        /// <summary>
        /// return KeyValuePair<string, ZalvatiaComboBoxItem> Key value
        /// </summary>
        /// <param name="box"> ComboBox </param>
        /// <returns></returns>
        private string GetComboBoxSelectedItemName(ref ComboBox box)
        {
            // Returns the same "-" placeholder key as the pair fallback above when nothing is
            // selected.
            if (box.SelectedItem != null)
            {
                return ((KeyValuePair<string, ZalvatiaComboBoxItem>)box.SelectedItem).Key;
            }
            else
            {
                return "-";
            }
        }

        /// <summary>
        /// return possible values for ComboBox items. Depends by selected box. 
        /// </summary>
        /// <param name="io">which ComboBox name is related</param>
        /// <param name="boxName">combobox name</param>
        /// <returns></returns>
        private string[] Get_IO_Name(CommonZALVATIAStuff.bmsIO io, string boxName)
        {
            // Returns the item keys used in settingsFields comboBoxItems for one output. For
            // example, (AIHO2, "cbLoadPrecharge") gives "AIHO2 Active Low" and "AIHO2 Active
            // High", which Get_IO_ByName maps back to AIHO2. Every path returns a non-empty array,
            // and UNKNOWN falls to the "AIDO1" default.
            switch (io)
            {
                case CommonZALVATIAStuff.bmsIO.AIDO1:
                    {
                        return new string[] { "AIDO1" };
                    }
                case CommonZALVATIAStuff.bmsIO.AIDO2:
                    {
                        return new string[] { "AIDO2" };
                    }
                case CommonZALVATIAStuff.bmsIO.DIDO1:
                    {
                        return new string[] { "DIDO1" };
                    }
                case CommonZALVATIAStuff.bmsIO.DIDO2:
                    {
                        return new string[] { "DIDO2" };
                    }
                case CommonZALVATIAStuff.bmsIO.AIHO1:
                    {
                        // Only the four switch-type boxes get two polarity entries. Every other
                        // box, the named wakeup and detection boxes included, gets the bare
                        // "AIHO1".
                        switch (boxName)
                        {
                            case "cbSinglePortST":
                            case "cbLoadSwitchType":
                            case "cbLoadPrecharge":
                            case "cbChargerSwitchType":
                                {

                                    return new string[] { "AIHO1 Active Low", "AIHO1 Active High" };
                                }
                            case "cbLoadWakeup":
                            case "cbChargerDetection":
                                {
                                    return new string[] { "AIHO1" };
                                }
                            default:
                                {
                                    return new string[] { "AIHO1" };
                                }
                        }
                    }

                case CommonZALVATIAStuff.bmsIO.AIHO2:
                    {
                        switch (boxName)
                        {
                            case "cbSinglePortST":
                            case "cbLoadSwitchType":
                            case "cbLoadPrecharge":
                            case "cbChargerSwitchType":
                                {
                                    return new string[] { "AIHO2 Active Low", "AIHO2 Active High" };
                                }
                            case "cbLoadWakeup":
                            case "cbChargerDetection":
                                {
                                    return new string[] { "AIHO2" };
                                }
                            default:
                                {
                                    return new string[] { "AIHO2" };
                                }
                        }

                    }
                default:
                    {
                        return new string[] { "AIDO1" };
                    }
            }
        }


        /// <summary>
        /// Sets or clears IsEnabled property if ComboBox item
        /// </summary>
        /// <param name="box">reference to related ComboBox item</param>
        /// <param name="io">which input/output is selected</param>
        /// <returns></returns>
        private bool CbEnableIO(ComboBox box, CommonZALVATIAStuff.bmsIO io)
        {
            // Enables the items for io in the given box. The analog and AIHO outputs are skipped
            // for cbDisplaySpeedSensorInput, while DIDO outputs apply to every box. The method
            // always returns true, including for UNKNOWN.
            switch (io)
            {
                case CommonZALVATIAStuff.bmsIO.AIDO1:
                case CommonZALVATIAStuff.bmsIO.AIDO2:
                case CommonZALVATIAStuff.bmsIO.AIHO1:
                case CommonZALVATIAStuff.bmsIO.AIHO2:
                    {
                        if (box.Name.Equals("cbDisplaySpeedSensorInput") == false)
                        {
                            if (Get_IO_Name(io, box.Name) != null)
                            {
                                foreach (var item in Get_IO_Name(io, box.Name))
                                {
                                    settingsFields[box.Name].comboBoxItems[item].isEnabled = true;
                                }
                            }
                        }
                        break;
                    }
                case CommonZALVATIAStuff.bmsIO.DIDO1:
                case CommonZALVATIAStuff.bmsIO.DIDO2:
                    {
                        if (Get_IO_Name(io, box.Name) != null)
                        {
                            foreach (var item in Get_IO_Name(io, box.Name))
                            {
                                settingsFields[box.Name].comboBoxItems[item].isEnabled = true;
                            }
                        }
                        break;
                    }
                case CommonZALVATIAStuff.bmsIO.UNKNOWN:
                    {
                        break;
                    }
            }
            return true;
        }


        /// <summary>
        /// Sets or clears IsEnabled property if ComboBox item
        /// </summary>
        /// <param name="box">reference to related ComboBox item</param>
        /// <param name="io">which input/output is selected</param>
        /// <returns></returns>
        private bool CbDisableIO(ComboBox box, CommonZALVATIAStuff.bmsIO io)
        {
            // Mirror of CbEnableIO that clears isEnabled on the same items. It returns false only
            // for UNKNOWN, which changes nothing, and true for every other case handled here.
            switch (io)
            {
                case CommonZALVATIAStuff.bmsIO.AIDO1:
                case CommonZALVATIAStuff.bmsIO.AIDO2:
                case CommonZALVATIAStuff.bmsIO.AIHO1:
                case CommonZALVATIAStuff.bmsIO.AIHO2:
                    {
                        if (box.Name.Equals("cbDisplaySpeedSensorInput") == false)
                        {
                            if (Get_IO_Name(io, box.Name) != null)
                            {
                                foreach (var item in Get_IO_Name(io, box.Name))
                                {
                                    settingsFields[box.Name].comboBoxItems[item].isEnabled = false;
                                }
                            }
                        }
                        break;
                    }
                case CommonZALVATIAStuff.bmsIO.DIDO1:
                case CommonZALVATIAStuff.bmsIO.DIDO2:
                    {
                        if (Get_IO_Name(io, box.Name) != null)
                        {
                            foreach (var item in Get_IO_Name(io, box.Name))
                            {
                                settingsFields[box.Name].comboBoxItems[item].isEnabled = false;
                            }
                        }
                        break;
                    }
                case CommonZALVATIAStuff.bmsIO.UNKNOWN:
                    {
                        return false;
                    }
            }
            return true;
        }

        #endregion


    }


}
