/*
 * Keeps the main window's on-screen state in step with the battery interface and sets up its two
 * WinForms grids. On each tick, GUITimer_tick reads bmsInterface's interface and link state and
 * sets the connection label text. It attaches or detaches a Device Manager click handler on that
 * label, with the deviceManagerAdded flag recording whether the handler is attached. It then
 * queues fill or blank calls for the live data, records, events and settings views on the window's
 * Dispatcher, choosing between them by the operating, update, restart and settings-fetch flags.
 * PrepareDgvRecords and PrepareDgvEvents build the records and events grids column by column. The
 * remaining members expose settings combo box items, track which main tab is selected, and stop
 * timers and close the interface when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Management;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using Microsoft.Win32;

using WindowsForm = System.Windows.Forms;
using ChartForm = System.Windows.Forms.DataVisualization.Charting;

namespace Battery_Insider
{
    public partial class MainWindow
    {
        /// <summary>
        /// Timer handler split into three independent try blocks (connection, live data, settings),
        /// so an exception in one section does not stop the others from running on the same tick.
        /// Each catch only sets its own exceptionCaught slot (12, 13, 14) and otherwise swallows
        /// the error, leaving that part of the screen as the previous tick left it.
        /// </summary>
        private void GUITimer_tick(object sender, EventArgs e)
        {
            //********************************* CONNECTIONS TAB **********************************
            #region CONNECTION STATUS

            try
            {
                // At the start of every tick, the Device Manager handler is detached if it is
                // attached. If the state is still NotInitialised, the case below attaches it again
                // in the same tick. Because the -= always runs before the +=, the label never
                // holds more than one subscription to LblComStatus_Click. Leaving the
                // NotInitialised state simply skips the re-attach, so the label goes back to an
                // arrow cursor with the plain tooltip.
                if (deviceManagerAdded)
                {
                    lblComStatus.MouseDown -= LblComStatus_Click;
                    lblComStatus.Cursor = System.Windows.Input.Cursors.Arrow;
                    lblComStatus.ToolTip = "Port Status Indication";
                    deviceManagerAdded = false;
                }

                // Only the states listed here change the label. Any other interfaceState value
                // leaves lblComStatus showing the text from an earlier tick.
                switch (bmsInterface.interfaceState)
                {
                    case(CommunicationInterface.e_intefaceStates.Operating):
                        // When the state is Operating but the link is reported Lost, the label
                        // shows the loss instead of the device and port.
                        if (bmsInterface.linkStatus != CommunicationInterface.e_linkStatus.Lost)
                        {
                            lblComStatus.Content = "Connected to " + bmsID_last6 + " on " + bmsInterface.goodPort;
                        }
                        else
                        {
                            lblComStatus.Content = "Communication lost";
                        }
                    break;

                    case(CommunicationInterface.e_intefaceStates.Searching):
                    case(CommunicationInterface.e_intefaceStates.Opened):
                    case(CommunicationInterface.e_intefaceStates.Closed):
                        // This inner switch only handles SearchingForPeer and Lost. For any other
                        // link status while Searching, Opened or Closed, the label keeps its
                        // previous text.
                        switch (bmsInterface.linkStatus)
                        {
                            case(CommunicationInterface.e_linkStatus.SearchingForPeer):
                                lblComStatus.Content = "Scanning Ports...";
                            break;

                            case(CommunicationInterface.e_linkStatus.Lost):
                                lblComStatus.Content = "Communication lost";
                            break;
                        }
                    break;

                    case (CommunicationInterface.e_intefaceStates.InBootloader):
                        // Only the bootloader case writes lblOnlineStatus here. The other states
                        // leave that label to the live data fill or blank routines queued further
                        // down.
                        lblOnlineStatus.Content = " In Bootloader";
                        lblComStatus.Content = "Connected to " + bmsID_last6 + " on " + bmsInterface.goodPort;
                    break;

                    case (CommunicationInterface.e_intefaceStates.NotInitialised):
                        lblComStatus.Content = "Not Connected";
                        // The flag was cleared at the top of this tick whenever it was set, so
                        // this branch runs on every tick spent in NotInitialised and attaches the
                        // handler once per tick.
                        if (!deviceManagerAdded)
                        {
                            lblComStatus.MouseDown += LblComStatus_Click;
                            lblComStatus.Cursor = System.Windows.Input.Cursors.Hand;
                            lblComStatus.ToolTip = "Open Device Manager";
                            deviceManagerAdded = true;
                        }
                    break;
                }//switch
            }//try
            catch (Exception ex)
            {
                // The exception object is not kept. Only the first failure of this section is
                // recorded, and later failures leave the flag already true.
                if (exceptionCaught[12] == false)
                {
                    exceptionCaught[12] = true;
                }
            }//catch
            #endregion CONNECTION STATUS

            //********************************* GENERAL TAB **********************************
            #region LIVE DATA TAB

            try
            {
                #region cell voltages
                // Dispatcher.Invoke runs synchronously, so the tick waits until the chart is
                // visible. The BeginInvoke calls below instead only queue their work and return at
                // once.
                chartVoltages.Dispatcher.Invoke(new Action(() => chartVoltages.Visibility = Visibility.Visible));
                #endregion cell voltages
                #region BMS online status
                // Enum.GetName returns null when the buffered status value is not a defined member
                // of bmsOnline. In that case the label text becomes " -".
                String onlineStatusLabel = Enum.GetName(typeof(bmsOnline), liveDataWindow_Buf.bmsOnlineStatus);

                if (onlineStatusLabel == null)
                {
                    onlineStatusLabel = " -";
                }

                // The status text comes from liveDataWindow_Buf, while the fill is given
                // liveDataWindow. The lambda captures the local onlineStatusLabel, so the value
                // computed on this tick is the one displayed when the queued call runs.
                if ((bmsInterface.isOperating == true) && (this.updateInProgress == false) && (this.restartInProgress == false))
                {
                    this.Dispatcher.BeginInvoke((Action)(() => FillLiveDataWindow(liveDataWindow, 4, 16, onlineStatusLabel)));
                }

                else
                {
                    // Live data, records and events are all blanked whenever the interface is not
                    // operating or an update or restart is in progress. The three calls are queued
                    // in this order and run on the UI thread after the tick returns, so exceptions
                    // thrown inside them are not caught by this try block.
                    this.Dispatcher.BeginInvoke((Action)(() => FillEmptyLiveDataWindow()));
                    this.Dispatcher.BeginInvoke((Action)(() => FillEmptyRecordsWindow()));
                    this.Dispatcher.BeginInvoke((Action)(() => FillEmptyEvents()));
                }
                #endregion BMS online status
            }//try
            catch (Exception ex)
            {
                if (exceptionCaught[13] == false)
                {
                    exceptionCaught[13] = true;
                }
            }//catch
            #endregion LIVE DATA TAB

            //********************************* SETTINGS TAB **********************************
            #region EDIT SETTINGS TAB
            try
            {
                // The settings view is blanked while the interface is not operating or
                // restartStopSettings is set. Otherwise it is refilled only when the settings
                // state is SettingsFilledIn and fetching has not been stopped. In every other case
                // nothing is queued, and the view keeps whatever it last showed.
                if (bmsInterface.isOperating == false || restartStopSettings == true)
                {
                    this.Dispatcher.BeginInvoke((Action)(() => FillEmptySettingsWindow()));
                }
                else
                {
                    if (settingsState == settingsState_e.SettingsFilledIn && settingsFetchFromBmsStoped == false)
                    {
                        this.Dispatcher.BeginInvoke((Action)(() => FillSettingsWindow(settingsWindow)));
                    }
                }
            }
            catch (Exception ex)
            {
                if (exceptionCaught[14] == false)
                {
                    exceptionCaught[14] = true;
                }
            }
            #endregion
          
        }//GUITimer_tick

        #region RECORDS

        /// <summary>
        /// Creates the two records columns and applies grid styling to dgvRecords. Each call makes
        /// new column objects and appends them with AddRange, so a second call would give the grid
        /// four columns.
        /// </summary>
        public void PrepareDgvRecords()
        {
            this.description = new WindowsForm.DataGridViewTextBoxColumn();
            this.value = new WindowsForm.DataGridViewTextBoxColumn();
            // Style 3 is used for column headers, style 4 for body cells and style 5 only for the
            // Value column.
            WindowsForm.DataGridViewCellStyle dataGridViewCellStyle3 = new WindowsForm.DataGridViewCellStyle();
            WindowsForm.DataGridViewCellStyle dataGridViewCellStyle4 = new WindowsForm.DataGridViewCellStyle();
            WindowsForm.DataGridViewCellStyle dataGridViewCellStyle5 = new WindowsForm.DataGridViewCellStyle();
            // 
            // description
            // 
            this.description.AutoSizeMode = WindowsForm.DataGridViewAutoSizeColumnMode.Fill;
            // The description column is the only one in Fill mode, so it takes whatever width the
            // fixed 200-pixel Value column leaves.
            this.description.HeaderText = "Description";
            this.description.Name = "Description";
            this.description.ReadOnly = true;
            this.description.Resizable = WindowsForm.DataGridViewTriState.False;
            // 
            // value
            // 
            this.value.AutoSizeMode = WindowsForm.DataGridViewAutoSizeColumnMode.None;
            // The value column's own style centres its cells. This overrides the grid-wide
            // MiddleLeft body alignment set further down.
            dataGridViewCellStyle5.Alignment = WindowsForm.DataGridViewContentAlignment.MiddleCenter;
            this.value.DefaultCellStyle = dataGridViewCellStyle5;
            this.value.FillWeight = 200;
            this.value.HeaderText = "Value";
            this.value.MinimumWidth = 200;
            this.value.Name = "Value";
            this.value.ReadOnly = true;
            this.value.Resizable = WindowsForm.DataGridViewTriState.False;
            this.value.Width = 200;
            // 
            // dgvRecords
            // 
            dgvRecords.BorderStyle = WindowsForm.BorderStyle.None;
            this.dgvRecords.AllowUserToAddRows = false;
            this.dgvRecords.AllowUserToDeleteRows = false;
            this.dgvRecords.AllowUserToResizeColumns = false;
            this.dgvRecords.AllowUserToResizeRows = false;
            this.dgvRecords.AutoSizeColumnsMode = WindowsForm.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvRecords.BackgroundColor = System.Drawing.SystemColors.Window;
            // Header cells are centred on the Control background and wrap their text. Column
            // header height then auto-sizes to fit the wrapped text.
            dataGridViewCellStyle3.Alignment = WindowsForm.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = WindowsForm.DataGridViewTriState.True;
            this.dgvRecords.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.dgvRecords.ColumnHeadersVisible = true;
            this.dgvRecords.ColumnHeadersBorderStyle = WindowsForm.DataGridViewHeaderBorderStyle.Single;
            this.dgvRecords.RowHeadersBorderStyle = WindowsForm.DataGridViewHeaderBorderStyle.Single;
            this.dgvRecords.RowHeadersBorderStyle = WindowsForm.DataGridViewHeaderBorderStyle.Single;
            this.dgvRecords.EnableHeadersVisualStyles = false;
            this.dgvRecords.ColumnHeadersHeightSizeMode = WindowsForm.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvRecords.Columns.AddRange(new WindowsForm.DataGridViewColumn[] {
            this.description,
            this.value});
            this.dgvRecords.Cursor = WindowsForm.Cursors.Default;
            // Body cells are left-aligned with 5 pixels of horizontal padding and no wrapping. A
            // selected cell uses HighlightText as its background and InfoText as its foreground,
            // not the Highlight pair used by the headers.
            dataGridViewCellStyle4.Alignment = WindowsForm.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle4.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle4.SelectionBackColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle4.SelectionForeColor = System.Drawing.SystemColors.InfoText;
            dataGridViewCellStyle4.WrapMode = WindowsForm.DataGridViewTriState.False;
            dataGridViewCellStyle4.Padding = new WindowsForm.Padding(5, 0, 5, 0);
            this.dgvRecords.DefaultCellStyle = dataGridViewCellStyle4;
            this.dgvRecords.GridColor = System.Drawing.SystemColors.ControlDark;
            this.dgvRecords.Location = new System.Drawing.Point(0, 0);
            this.dgvRecords.Margin = new WindowsForm.Padding(0);
            this.dgvRecords.Name = "dgvRecords";
            // The grid and both columns are set read-only, and adding, deleting and resizing rows
            // or columns are all disabled.
            this.dgvRecords.ReadOnly = true;
            this.dgvRecords.RowHeadersVisible = false;
            this.dgvRecords.RowHeadersWidthSizeMode = WindowsForm.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dgvRecords.TabIndex = 20;
        }//PrepareDgvRecords

        #endregion RECORDS

        #region EVENTS
        /// <summary>
        /// Builds the four events columns in display order: icon, timestamp, message and event
        /// code. It then applies the same header and body styling as the records grid. As with the
        /// records grid, every call appends a fresh set of columns.
        /// </summary>
        public void PrepareDgvEvents()
        {
            this.picture = new WindowsForm.DataGridViewImageColumn();
            this.dataGridViewTextBoxColumn1 = new WindowsForm.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn2 = new WindowsForm.DataGridViewTextBoxColumn();
            this.eventCode = new WindowsForm.DataGridViewTextBoxColumn();
            WindowsForm.DataGridViewCellStyle dataGridViewCellStyle6 = new WindowsForm.DataGridViewCellStyle();
            WindowsForm.DataGridViewCellStyle dataGridViewCellStyle7 = new WindowsForm.DataGridViewCellStyle();
            WindowsForm.DataGridViewCellStyle dataGridViewCellStyle8 = new WindowsForm.DataGridViewCellStyle();

            // 
            // Picture
            //
            picture.AutoSizeMode = WindowsForm.DataGridViewAutoSizeColumnMode.None;
            // The icon column is fixed at 35 pixels wide with an empty header.
            picture.FillWeight = 25f;
            picture.HeaderText = "";
            picture.MinimumWidth = 35;
            picture.Name = "Picture";
            picture.ReadOnly = true;
            picture.Resizable = WindowsForm.DataGridViewTriState.False;
            picture.Width = 35;
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.AutoSizeMode = WindowsForm.DataGridViewAutoSizeColumnMode.None;
            // The timestamp column is fixed at 150 pixels and the message column at 450. Only the
            // event code column below fills the remaining width.
            this.dataGridViewTextBoxColumn1.HeaderText = "Timestamp";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.ReadOnly = true;
            this.dataGridViewTextBoxColumn1.Resizable = WindowsForm.DataGridViewTriState.False;
            this.dataGridViewTextBoxColumn1.Width = 150;
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.AutoSizeMode = WindowsForm.DataGridViewAutoSizeColumnMode.None;
            this.dataGridViewTextBoxColumn2.HeaderText = "Message";
            this.dataGridViewTextBoxColumn2.MinimumWidth = 50;
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            this.dataGridViewTextBoxColumn2.ReadOnly = true;
            this.dataGridViewTextBoxColumn2.Resizable = WindowsForm.DataGridViewTriState.False;
            this.dataGridViewTextBoxColumn2.Width = 450;
            // 
            // eventCode
            // 
            this.eventCode.AutoSizeMode = WindowsForm.DataGridViewAutoSizeColumnMode.Fill;
            // Style 8 centres only the event code cells. The other columns use the grid's
            // MiddleLeft body style.
            dataGridViewCellStyle8.Alignment = WindowsForm.DataGridViewContentAlignment.MiddleCenter;
            eventCode.DefaultCellStyle = dataGridViewCellStyle8;
            this.eventCode.HeaderText = "Event Code";
            this.eventCode.MinimumWidth = 50;
            this.eventCode.Name = "EventCode";
            this.eventCode.ReadOnly = true;
            this.eventCode.Resizable = WindowsForm.DataGridViewTriState.False;
            // 
            // dgvEvents
            // 
            dgvEvents.BorderStyle = WindowsForm.BorderStyle.None;
            this.dgvEvents.AllowUserToAddRows = false;
            this.dgvEvents.AllowUserToDeleteRows = false;
            this.dgvEvents.AllowUserToResizeColumns = false;
            this.dgvEvents.AllowUserToResizeRows = false;
            this.dgvEvents.AutoSizeColumnsMode = WindowsForm.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvEvents.BackgroundColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle6.Alignment = WindowsForm.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle6.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle6.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle6.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle6.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle6.WrapMode = WindowsForm.DataGridViewTriState.True;
            this.dgvEvents.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle6;
            this.dgvEvents.ColumnHeadersBorderStyle = WindowsForm.DataGridViewHeaderBorderStyle.Single;
            this.dgvEvents.RowHeadersBorderStyle = WindowsForm.DataGridViewHeaderBorderStyle.Single;
            this.dgvEvents.RowHeadersBorderStyle = WindowsForm.DataGridViewHeaderBorderStyle.Single;
            this.dgvEvents.EnableHeadersVisualStyles = false;
            this.dgvEvents.ColumnHeadersHeightSizeMode = WindowsForm.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            // The order of this array sets the left-to-right column order. Code that fills rows by
            // column position depends on it.
            this.dgvEvents.Columns.AddRange(new WindowsForm.DataGridViewColumn[] {picture, this.dataGridViewTextBoxColumn1, this.dataGridViewTextBoxColumn2, this.eventCode});
            dataGridViewCellStyle7.Alignment = WindowsForm.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle7.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle7.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle7.SelectionBackColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle7.SelectionForeColor = System.Drawing.SystemColors.InfoText;
            dataGridViewCellStyle7.WrapMode = WindowsForm.DataGridViewTriState.False;
            dataGridViewCellStyle7.Padding = new WindowsForm.Padding(5, 0, 5, 0);
            this.dgvEvents.DefaultCellStyle = dataGridViewCellStyle7;
            this.dgvEvents.GridColor = System.Drawing.SystemColors.ControlDark;
            this.dgvEvents.Location = new System.Drawing.Point(0, 0);
            this.dgvEvents.Margin = new WindowsForm.Padding(0);
            this.dgvEvents.Name = "dgvEvents";
            // The grid itself is not marked read-only, unlike dgvRecords, but each of its four
            // columns is.
            this.dgvEvents.RowHeadersVisible = false;
            this.dgvEvents.ShowEditingIcon = false;
            this.dgvEvents.TabIndex = 1;
        }

        #endregion EVENTS

        /// <summary>
        /// Each getter looks up settingsFields by its string key on every read, so the key must
        /// match the name under which that field was registered. These properties return the stored
        /// comboBoxItems object itself rather than building a new one.
        /// </summary>
        public ObservableDisableableDictionary bmsModeProperty { get { return settingsFields["cbMode"].comboBoxItems; } }
        public ObservableDisableableDictionary bmsSinglePortSwitchTypeProperty { get { return settingsFields["cbSinglePortST"].comboBoxItems; } }

        //Charger tab:
        public ObservableDisableableDictionary chargerTypeProperty { get { return settingsFields["cbChargerTypes"].comboBoxItems; } }
        public ObservableDisableableDictionary chargerDetectionProperty { get { return settingsFields["cbChargerDetection"].comboBoxItems; } }
        public ObservableDisableableDictionary chargerSwitchTypeProperty { get { return settingsFields["cbChargerSwitchType"].comboBoxItems; } }

        //Load tab:
        public ObservableDisableableDictionary loadSwTypeProperty { get { return settingsFields["cbLoadSwitchType"].comboBoxItems; } }
        public ObservableDisableableDictionary loadWakeupProperty { get { return settingsFields["cbLoadWakeup"].comboBoxItems; } }
        public ObservableDisableableDictionary loadPrechargeProperty { get { return settingsFields["cbLoadPrecharge"].comboBoxItems; } }
        public ObservableDisableableDictionary loadPrechargeDurationProperty { get { return settingsFields["cbLoadPrechargeDuration"].comboBoxItems; } }
        public ObservableDisableableDictionary displaySpeedSensorInputProperty { get { return settingsFields["cbDisplaySpeedSensorInput"].comboBoxItems; } }
        public ObservableDisableableDictionary displayDistanceUnitProperty { get { return settingsFields["cbDisplayDistanceUnit"].comboBoxItems; } }
        public ObservableDisableableDictionary displayProtocolProperty { get { return settingsFields["cbDisplayProtocol"].comboBoxItems; } }
        public ObservableDisableableDictionary displayBroadcastProperty { get { return settingsFields["cbDisplayBroadcast"].comboBoxItems; } }
        public ObservableDisableableDictionary temperatureSensorTypeProperty { get { return settingsFields["cbTemperatureSensorType"].comboBoxItems; } }
        public ObservableDisableableDictionary extCurrentSensorTypeProperty { get { return settingsFields["cbExtCurrentSensorType"].comboBoxItems; } }

        //tooltip and popup messages
        public string customTooltipMessage { get; set; }
        public string customPopupMessage { get; set; }

        private Dictionary<string, PointInfo> totals { get; set; }

        /// <summary>
        /// Tabs 0, 1 and 2 map one-to-one. Indices 3 to 7 all map to mainTabIndex 3. Any other
        /// index, such as -1 when nothing is selected, leaves mainTabIndex unchanged.
        /// </summary>
        private void TConMainNew_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tConMainNew.SelectedIndex == 0)
            {
                mainTabInfo.mainTabIndex = 0;//GENERAL
            }
            else if (tConMainNew.SelectedIndex == 1)
            {
                mainTabInfo.mainTabIndex = 1;//RECORDS
            }

            else if (tConMainNew.SelectedIndex == 2)
            {
                mainTabInfo.mainTabIndex = 2;//SETTINGS
            }
            else if (tConMainNew.SelectedIndex == 3 ||
                    tConMainNew.SelectedIndex == 4 ||
                    tConMainNew.SelectedIndex == 5 ||
                    tConMainNew.SelectedIndex == 6 ||
                    tConMainNew.SelectedIndex == 7)//CONNECTIONS
            {
                mainTabInfo.mainTabIndex = 3;
            }
        }

        //Close Main form
        public void OnMainWindowClosing(object sender, CancelEventArgs e)
        {
            // All three timers are stopped first, so no tick can queue work against an interface
            // that is being closed.
            dTimerDateTime.Stop();
            blinkTimer.Stop();
            dGUITimer.Stop();
            isTaskRunning = false;
            // The interface is closed only if it reports itself open, before the process is ended.
            if (bmsInterface.isOpen)
            {
                bmsInterface.Close();
            }

            // Kill ends the current process at once, without further cleanup.
            Process.GetCurrentProcess().Kill();
            System.Windows.Application.Current.Shutdown();
        }
    }//MainWindow
}//Battery_Insider
