/*
 * Adjusts which choices the settings combo boxes offer, and answers hardware capability questions
 * for the connected BMS, based on its power type. CheckLowPowerSettings writes the isEnabled flag
 * of individual entries in settingsFields, looked up first by control name and then by item text,
 * so the selectable options follow the LowPower or HighPower variant. IsIoSupportedByHw takes the
 * power type from IDTab.bmsType rather than from a parameter, so its answers are meaningful only
 * once that value is set; while it is Unknown it warns once and reports nothing as supported.
 * Is_IO_UsedMultipleTimes uses IoUsedByElement to collect the entries assigned to an IO and
 * highlights them when more than one share it.
 */
namespace Battery_Insider {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Management;
    using System.Windows;
    using System.Windows.Controls;
    using C = System.Drawing.Color;
    using MouseEventArgs = System.Windows.Input.MouseEventArgs;
    using thisApp = System.Windows.Forms.Application;
    public partial class MainWindow : Window {
        /// <summary>
        /// Returns true exactly when deviceKnown is true. When it is false, no flags are touched
        /// and every combo box item keeps whatever state it had. For a known device, each of the
        /// two handled power types assigns every listed item explicitly, and both branches assign
        /// the same set of keys. Calling it again with the other type therefore fully overwrites
        /// the earlier result rather than layering on top of it. A type other than LowPower or
        /// HighPower, such as Unknown, matches no case: nothing changes, yet the method still
        /// returns true.
        /// </summary>
        public bool CheckLowPowerSettings (bool deviceKnown, 
            CommonZALVATIAStuff.bmsPowerType type) {
            // Every lookup below indexes by exact string, so each control name and item text must
            // match the stored keys, including spacing and suffixes such as " Active Low". A
            // renamed item has to be renamed here in both branches.
            if (deviceKnown) {
                // Only LowPower and HighPower have cases and there is no default, so any other
                // value reaches the return below with no items changed.
                switch (type) {
                    // The low-power variant keeps the internal FETs as the only switch choices and
                    // narrows the external current sensor list. Groups that are identical in both
                    // branches (mode, precharge duration, speed input, distance unit, protocol,
                    // broadcast, charger type, temperature sensor) are still written here, so the
                    // result does not depend on which branch ran before.
                    case CommonZALVATIAStuff.bmsPowerType.LowPower: {
                        // cbMode
                        this.settingsFields["cbMode"].comboBoxItems
                            ["Dual Port"].isEnabled = true;
                        // Both port modes stay selectable on either hardware type.
                        this.settingsFields["cbMode"].comboBoxItems
                            ["Single Port"].isEnabled = true;

                        // cbSinglePortST
                        this.settingsFields["cbSinglePortST"].comboBoxItems
                            ["Internal FET"].isEnabled = true;
                        // Only "Internal FET" remains selectable for the single-port switch. All
                        // eight external output choices (AIDO, DIDO and both polarities of AIHO)
                        // are turned off here and turned back on by the HighPower branch.
                        this.settingsFields["cbSinglePortST"].comboBoxItems
                            ["AIDO1"].isEnabled = false;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIDO2"].isEnabled = false;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["DIDO1"].isEnabled = false;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["DIDO2"].isEnabled = false;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIHO1 Active Low"].isEnabled = false;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIHO2 Active Low"].isEnabled = false;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIHO1 Active High"].isEnabled = false;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIHO2 Active High"].isEnabled = false;

                        // cbLoadSwitchType
                        this.settingsFields["cbLoadSwitchType"].comboBoxItems
                            ["Discharge FET"].isEnabled = true;
                       // Same pattern as the single-port switch: the discharge FET is the one
                       // allowed load switch, and the eight external outputs are disabled.
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIDO1"].isEnabled = false;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIDO2"].isEnabled = false;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["DIDO1"].isEnabled = false;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["DIDO2"].isEnabled = false;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIHO1 Active Low"].isEnabled = false;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIHO2 Active Low"].isEnabled = false;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIHO1 Active High"].isEnabled = false;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIHO2 Active High"].isEnabled = false;

                        // cbLoadPrecharge
                        this.settingsFields["cbLoadPrecharge"].comboBoxItems
                            ["Disabled"].isEnabled = true;
                       // Precharge can only be "Disabled" here. Unlike the load switch list, this
                       // list also switches off "Discharge FET", so all nine non-disabled choices
                       // become unavailable.
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["Discharge FET"].isEnabled = false;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIDO1"].isEnabled = false;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIDO2"].isEnabled = false;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["DIDO1"].isEnabled = false;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["DIDO2"].isEnabled = false;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIHO1 Active Low"].isEnabled = false;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIHO2 Active Low"].isEnabled = false;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIHO1 Active High"].isEnabled = false;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIHO2 Active High"].isEnabled = false;

                       // cbLoadPrechargeDuration
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems


                           ["0.1 s"].isEnabled = true;
                       // All eight durations from 0.1 s to 5.0 s are enabled, matching the
                       // HighPower branch. The duration list is not narrowed by power type, even
                       // though precharge itself is limited to "Disabled" in this branch.
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["0.2 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["0.5 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["1.0 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["2.0 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["3.0 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["4.0 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["5.0 s"].isEnabled = true;

                       // cbLoadWakeup
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["Disabled"].isEnabled = true;
                       // Wake-up keeps "Disabled", AIDO1, AIDO2, DIDO1 and DIDO2 available and
                       // turns off only AIHO1 and AIHO2. These keys carry no polarity suffix,
                       // unlike the switch lists above.
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["AIDO1"].isEnabled = true;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["AIDO2"].isEnabled = true;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["DIDO2"].isEnabled = true;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["AIHO1"].isEnabled = false;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["AIHO2"].isEnabled = false;

                       // cbDisplaySpeedSensorInput
                       this.settingsFields["cbDisplaySpeedSensorInput"]
                           .comboBoxItems
                           ["Disabled"].isEnabled = true;
                       // The speed sensor input offers "Disabled", DIDO1 and DIDO2 in both
                       // branches.
                       this.settingsFields["cbDisplaySpeedSensorInput"]
                           .comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbDisplaySpeedSensorInput"]
                           .comboBoxItems
                           ["DIDO2"].isEnabled = true;

                       // cbDisplayDistanceUnit
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Meters"].isEnabled = true;
                       // All five distance units are enabled for both power types.
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Kilometers"].isEnabled = true;
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Feet"].isEnabled = true;
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Miles"].isEnabled = true;
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Yards"].isEnabled = true;

                       // cbDisplayProtocol
                       this.settingsFields["cbDisplayProtocol"]
                           .comboBoxItems
                           ["CA V3"].isEnabled = true;
                       // The three display protocols are enabled for both power types.
                       this.settingsFields["cbDisplayProtocol"]
                           .comboBoxItems
                           ["ASCII"].isEnabled = true;
                       this.settingsFields["cbDisplayProtocol"]
                           .comboBoxItems
                           ["SOC BAR"].isEnabled = true;

                       // cbDisplayBroadcast
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["Disabled"].isEnabled = true;
                       // All eight broadcast choices, "Disabled" plus 0.1 s through 10.0 s, are
                       // enabled. This list has no 3.0 s or 4.0 s entry, unlike the precharge
                       // duration list, so keys cannot be copied between the two.
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["0.1 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["0.2 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["0.5 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["1.0 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["2.0 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["5.0 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["10.0 s"].isEnabled = true;

                       // cbChargerTypes
                       this.settingsFields["cbChargerTypes"]
                           .comboBoxItems
                           ["Generic CC/CV"].isEnabled = true;
                       // "Generic CC/CV" is the only charger type enabled. "Variable" and "CAN"
                       // are disabled here and also in the HighPower branch, so power type never
                       // makes them selectable through this method.
                       this.settingsFields["cbChargerTypes"]
                           .comboBoxItems
                           ["Variable"].isEnabled = false;
                       this.settingsFields["cbChargerTypes"]
                           .comboBoxItems
                           ["CAN"].isEnabled = false;

                       // cbChargerDetection
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["Internal"].isEnabled = true;
                       // Charger detection follows the same split as wake-up: "Internal", AIDO1,
                       // AIDO2, DIDO1 and DIDO2 stay available, while AIHO1 and AIHO2 are turned
                       // off.
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["AIDO1"].isEnabled = true;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["AIDO2"].isEnabled = true;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["DIDO2"].isEnabled = true;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["AIHO1"].isEnabled = false;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["AIHO2"].isEnabled = false;

                       // cbChargerSwitchType
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["Charge FET"].isEnabled = true;
                       // Only "Charge FET" remains for the charger switch. The eight external
                       // output choices are disabled, as for the single-port and load switches.
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIDO1"].isEnabled = false;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIDO2"].isEnabled = false;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["DIDO1"].isEnabled = false;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["DIDO2"].isEnabled = false;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIHO1 Active Low"].isEnabled = false;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIHO2 Active Low"].isEnabled = false;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIHO1 Active High"].isEnabled = false;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIHO2 Active High"].isEnabled = false;
                        
                        // cbTemperatureSensorType
                        this.settingsFields["cbTemperatureSensorType"]
                            .comboBoxItems
                            ["Dual 10K NTC Sensor"].isEnabled = true;
                       // Both temperature sensor types are enabled for both power types.
                       this.settingsFields["cbTemperatureSensorType"]
                            .comboBoxItems
                            ["Multipoint Active Sensor"].isEnabled = true;

                       // cbExtCurrentSensorType
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["DHAB S/133 (75A/750A)"].isEnabled = true;
                       // Only the "DHAB S/133 (75A/750A)" current sensor stays selectable. The six
                       // ECS entries, 125A through 625A, are disabled here and enabled in the
                       // HighPower branch.
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-50 (125A)"].isEnabled = false;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-100 (250A)"].isEnabled = false;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-150 (375A)"].isEnabled = false;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-200 (500A)"].isEnabled = false;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-240 (600A)"].isEnabled = false;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-250 (625A)"].isEnabled = false;

                        // Leaves the switch so that control reaches the return of true below.
                        break;
                    }
                    // The high-power variant enables every item in every list except "Variable"
                    // and "CAN" among the charger types. All external outputs, all precharge
                    // sources and all current sensors become selectable.
                    case CommonZALVATIAStuff.bmsPowerType.HighPower: {
                       // cbMode
                       this.settingsFields["cbMode"].comboBoxItems
                           ["Dual Port"].isEnabled = true;
                       // Each group here mirrors the LowPower groups key for key. Keeping the two
                       // branches in step matters: a key written in only one branch would keep its
                       // value from the previous call after a change of type.
                       this.settingsFields["cbMode"].comboBoxItems
                           ["Single Port"].isEnabled = true;

                       // cbSinglePortST
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["Internal FET"].isEnabled = true;
                       // All nine single-port switch choices become selectable, reversing the
                       // eight that LowPower disabled.
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIDO1"].isEnabled = true;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIDO2"].isEnabled = true;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["DIDO2"].isEnabled = true;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIHO1 Active Low"].isEnabled = true;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIHO2 Active Low"].isEnabled = true;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIHO1 Active High"].isEnabled = true;
                       this.settingsFields["cbSinglePortST"].comboBoxItems
                           ["AIHO2 Active High"].isEnabled = true;

                       // cbLoadSwitchType
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["Discharge FET"].isEnabled = true;
                       // The discharge FET and all eight external outputs, both AIHO polarities
                       // included, are enabled as load switches.
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIDO1"].isEnabled = true;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIDO2"].isEnabled = true;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["DIDO2"].isEnabled = true;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIHO1 Active Low"].isEnabled = true;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIHO2 Active Low"].isEnabled = true;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIHO1 Active High"].isEnabled = true;
                       this.settingsFields["cbLoadSwitchType"].comboBoxItems
                           ["AIHO2 Active High"].isEnabled = true;

                       // cbLoadPrecharge
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["Disabled"].isEnabled = true;
                       // Precharge gains all nine sources beyond "Disabled", including "Discharge
                       // FET", which LowPower turns off.
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["Discharge FET"].isEnabled = true;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIDO1"].isEnabled = true;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIDO2"].isEnabled = true;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["DIDO2"].isEnabled = true;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIHO1 Active Low"].isEnabled = true;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIHO2 Active Low"].isEnabled = true;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIHO1 Active High"].isEnabled = true;
                       this.settingsFields["cbLoadPrecharge"].comboBoxItems
                           ["AIHO2 Active High"].isEnabled = true;

                        // cbLoadPrechargeDuration
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["0.1 s"].isEnabled = true;
                       // Durations are written identically to the LowPower branch.
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["0.2 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["0.5 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["1.0 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["2.0 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["3.0 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["4.0 s"].isEnabled = true;
                       this.settingsFields["cbLoadPrechargeDuration"]
                           .comboBoxItems
                           ["5.0 s"].isEnabled = true;

                        // cbLoadWakeup
                        this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["Disabled"].isEnabled = true;
                       // AIHO1 and AIHO2 become available for wake-up, so all seven entries are
                       // enabled.
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["AIDO1"].isEnabled = true;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["AIDO2"].isEnabled = true;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["DIDO2"].isEnabled = true;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["AIHO1"].isEnabled = true;
                       this.settingsFields["cbLoadWakeup"]
                           .comboBoxItems
                           ["AIHO2"].isEnabled = true;

                       // cbDisplaySpeedSensorInput
                       this.settingsFields["cbDisplaySpeedSensorInput"]
                           .comboBoxItems
                           ["Disabled"].isEnabled = true;
                       // The speed sensor, distance unit, protocol and broadcast groups from here
                       // on match the LowPower branch exactly.
                       this.settingsFields["cbDisplaySpeedSensorInput"]
                           .comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbDisplaySpeedSensorInput"]
                           .comboBoxItems
                           ["DIDO2"].isEnabled = true;

                       // cbDisplayDistanceUnit
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Meters"].isEnabled = true;
                       // All five units remain enabled, as in the low-power case.
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Kilometers"].isEnabled = true;
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Feet"].isEnabled = true;
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Miles"].isEnabled = true;
                       this.settingsFields["cbDisplayDistanceUnit"]
                           .comboBoxItems
                           ["Yards"].isEnabled = true;

                       // cbDisplayProtocol
                       this.settingsFields["cbDisplayProtocol"]
                           .comboBoxItems
                           ["CA V3"].isEnabled = true;
                       // Same three protocols as in the low-power case.
                       this.settingsFields["cbDisplayProtocol"]
                           .comboBoxItems
                           ["ASCII"].isEnabled = true;
                       this.settingsFields["cbDisplayProtocol"]
                           .comboBoxItems
                           ["SOC BAR"].isEnabled = true;

                       // cbDisplayBroadcast
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["Disabled"].isEnabled = true;
                       // Eight broadcast entries enabled, the same list as for low power.
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["0.1 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["0.2 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["0.5 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["1.0 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["2.0 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["5.0 s"].isEnabled = true;
                       this.settingsFields["cbDisplayBroadcast"]
                           .comboBoxItems
                           ["10.0 s"].isEnabled = true;

                       // cbChargerTypes
                       this.settingsFields["cbChargerTypes"]
                           .comboBoxItems
                           ["Generic CC/CV"].isEnabled = true;
                       // Even on high-power hardware, these two charger types remain disabled.
                       this.settingsFields["cbChargerTypes"]
                           .comboBoxItems
                           ["Variable"].isEnabled = false;
                       this.settingsFields["cbChargerTypes"]
                           .comboBoxItems
                           ["CAN"].isEnabled = false;

                       // cbChargerDetection
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["Internal"].isEnabled = true;
                       // All seven detection sources are enabled, AIHO1 and AIHO2 included.
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["AIDO1"].isEnabled = true;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["AIDO2"].isEnabled = true;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["DIDO2"].isEnabled = true;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["AIHO1"].isEnabled = true;
                       this.settingsFields["cbChargerDetection"]
                           .comboBoxItems
                           ["AIHO2"].isEnabled = true;

                       // cbChargerSwitchType
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["Charge FET"].isEnabled = true;
                       // All nine charger switch choices are enabled, reversing LowPower's
                       // restriction to the charge FET.
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIDO1"].isEnabled = true;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIDO2"].isEnabled = true;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["DIDO1"].isEnabled = true;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["DIDO2"].isEnabled = true;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIHO1 Active Low"].isEnabled = true;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIHO2 Active Low"].isEnabled = true;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIHO1 Active High"].isEnabled = true;
                       this.settingsFields["cbChargerSwitchType"]
                           .comboBoxItems
                           ["AIHO2 Active High"].isEnabled = true;

                        // cbTemperatureSensorType
                        this.settingsFields["cbTemperatureSensorType"]
                            .comboBoxItems
                            ["Dual 10K NTC Sensor"].isEnabled = true;
                       // Both temperature sensor types, unchanged from the LowPower branch.
                       this.settingsFields["cbTemperatureSensorType"]
                            .comboBoxItems
                            ["Multipoint Active Sensor"].isEnabled = true;

                       // cbExtCurrentSensorType
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["DHAB S/133 (75A/750A)"].isEnabled = true;
                       // All seven current sensor entries are enabled, so the ECS range up to 625A
                       // becomes available.
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-50 (125A)"].isEnabled = true;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-100 (250A)"].isEnabled = true;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-150 (375A)"].isEnabled = true;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-200 (500A)"].isEnabled = true;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-240 (600A)"].isEnabled = true;
                       this.settingsFields["cbExtCurrentSensorType"]
                           .comboBoxItems
                           ["ECS-250 (625A)"].isEnabled = true;
                       
                        // Leaves the switch for the shared return of true.
                        break;
                    }
                }

                // Reached for LowPower, HighPower and any unmatched type alike, so true signals
                // only that the device was known, not that flags were written.
                return true;
            } else {
                // An unknown device leaves every isEnabled flag as it was.
                return false;
            }
        }

        /// <summary>
        /// Decides whether IO can be used in direction dir on the current hardware. Traces:
        /// LowPower with AIHO1 and Output gives false; LowPower with DIDO2 and Input gives true;
        /// HighPower with AIDO1 in either direction gives true. Any bmsIO value not listed in the
        /// switch returns false whatever the hardware. While the type is Unknown, the result is
        /// false, and a dialog appears only while hwTypeUnknownWarned is false.
        /// </summary>
        public bool IsIoSupportedByHw (CommonZALVATIAStuff.bmsIO IO, 
            CommonZALVATIAStuff.ioDirection dir) {
            // Unknown is handled first because the per-IO rules below only tell LowPower apart
            // from everything else. Without this check, an Unknown type would be treated like
            // HighPower and every listed IO would be accepted.
            if (IDTab.bmsType != CommonZALVATIAStuff.bmsPowerType.Unknown) {
                switch (IO) {
                    // AIHO and DIDO pins are treated alike: supported as inputs on every known
                    // type, and as outputs on every known type except LowPower.
                    case CommonZALVATIAStuff.bmsIO.AIHO1:
                    case CommonZALVATIAStuff.bmsIO.AIHO2:
                    case CommonZALVATIAStuff.bmsIO.DIDO1:
                    case CommonZALVATIAStuff.bmsIO.DIDO2: {
                        // Only the combination of LowPower and Output is rejected. Input on
                        // LowPower, and either direction on any other known type, return true.
                        if (IDTab.bmsType == 
                            CommonZALVATIAStuff.bmsPowerType.LowPower && 
                            dir == CommonZALVATIAStuff.ioDirection.Output) {
                            return false;
                        } else {
                            return true;
                        }
                    }
                    // AIDO pins ignore dir entirely: LowPower rejects them in both directions, and
                    // every other known type accepts both.
                    case CommonZALVATIAStuff.bmsIO.AIDO1:
                    case CommonZALVATIAStuff.bmsIO.AIDO2: {
                        if (IDTab.bmsType ==
                            CommonZALVATIAStuff.bmsPowerType.LowPower) {
                            return false;
                        } else {
                            return true;
                        }
                    }
                    // Any other bmsIO value is reported as unsupported, so a new enum member
                    // returns false until it gets a case here.
                    default: {
                        return false;
                    }
                }
            } else {
                // The flag limits the dialog to the first call that finds the type Unknown. Later
                // calls skip straight to returning false.
                if (!this.hwTypeUnknownWarned) {
                    // MessageBox here resolves to the WPF System.Windows.MessageBox, which is
                    // modal, so this call blocks until the user closes it.
                    MessageBox.Show("Unknown BMS hardware type!", "Warning...");
                    // The flag is set only after the dialog returns, and nothing in this method
                    // clears it.
                    this.hwTypeUnknownWarned = true;
                }
            }
            
            // Reached only through the Unknown path, since every case in the switch returns
            // directly.
            return false;
        }

        /// <summary>
        /// Reports whether io is claimed by more than one entry returned by IoUsedByElement, and as
        /// a side effect passes each of those entries to ColorComboBoxYellow. A single use, or no
        /// use, returns false and highlights nothing. This method does not undo highlighting
        /// applied by an earlier call.
        /// </summary>
        public bool Is_IO_UsedMultipleTimes (CommonZALVATIAStuff.bmsIO io) {
            // Each pair holds a string key and the RegisterQuattro tied to it. The list's Count is
            // the number of uses being compared.
            List<KeyValuePair<string, RegisterQuattro>> nextTry = 
                IoUsedByElement(io);

            // The threshold is more than one. With two entries, both are coloured and true is
            // returned; with one entry the IO is simply in use once, which is not a conflict.
            if (nextTry.Count > 1) {
                // Every entry is highlighted, including the first, so all places that share the IO
                // are marked rather than only the later duplicates.
                for (int h = 0; h < nextTry.Count; h++) {
                    this.ColorComboBoxYellow(nextTry[h]);
                }
                // True is returned only after all entries have been coloured.
                return true;
            } else {
                // No colouring happens on this path, for zero or one entry alike.
                return false;
            }
        }
    }
}
