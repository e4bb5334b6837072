/*
 * Feeds hand-built register and byte arrays to the tab classes and checks how each one decodes
 * them: 32-bit values from two registers with the low word first, split floats, signed bytes and
 * words, padded strings and event logs. It also checks the settings limits and the
 * pulses-per-kilometre conversion.
 */
using System;
using System.Collections.Generic;
using Battery_Insider;
using Xunit;

namespace Battery_Insider.Tests
{
    public class TabDecodingTests
    {
        [Fact]
        public void LiveDataTab_DecodesCellsWordPairsFloatsAndSignedTemperatures()
        {
            ushort[] rx = new ushort[100];
            for (int i = 0; i < 16; i++)
            {
                rx[i] = (ushort)(3300 + i);
            }
            rx[32] = 0x0001; rx[33] = 0x0002;                 // uptime, low word first
            byte[] volts = BitConverter.GetBytes(50.0f);
            // Each float's first two bytes go in the lower register, the same low-word-first order
            // that the integers use.
            rx[36] = BitConverter.ToUInt16(volts, 0); rx[37] = BitConverter.ToUInt16(volts, 2);
            byte[] amps = BitConverter.GetBytes(-12.5f);
            rx[38] = BitConverter.ToUInt16(amps, 0); rx[39] = BitConverter.ToUInt16(amps, 2);
            rx[40] = 3300; rx[41] = 3315;
            rx[42] = 0xFFF6;                                  // -10 degrees
            rx[46] = 87;                                      // soc
            rx[50] = 0x93;                                    // online status
            rx[53] = 16;                                      // number of cells
            rx[56] = 0xBEEF;

            LiveDataTab live = new LiveDataTab();
            live.FillData(rx);

            Assert.Equal(3315, live.cellVoltages[15]);
            // 131073 = 0x00020001, with rx[33] as the high word and rx[32] as the low word.
            Assert.Equal(131073u, live.bmsUpTime);
            Assert.Equal(50.0f, live.packVoltage);
            Assert.Equal(-12.5f, live.packCurrent);
            Assert.Equal(3315, live.maxCellVolt);
            Assert.Equal(-10, live.ext1Temp);
            Assert.Equal(87u, live.GetSOC());
            Assert.True(live.GetSocUpdateStatus());
            Assert.Equal(0x93u, live.bmsOnlineStatus);
            Assert.Equal(16, live.numberOfCells);
            Assert.Equal(0xBEEF, live.reserved2[0]);
        }

        [Fact]
        public void RecordsTab_SplitsThePackTemperatureRegisterAndSkipsTwoBeforeTheTimestamp()
        {
            ushort[] rx = new ushort[100];
            rx[0] = 0x86A0; rx[1] = 0x0001;                   // total distance 100000
            rx[2] = 120;
            rx[13] = 0x1EF6;                                  // min -10, max 30
            rx[16] = 0x5678; rx[17] = 0x1234;

            RecordsTab records = new RecordsTab();
            records.FillData(rx);

            Assert.Equal(100000u, records.totalDist);
            Assert.Equal(120, records.maxDiscCurrent);
            // The low byte 0xF6, read as a signed byte, becomes minPackTemp (-10), and the high
            // byte 0x1E becomes maxPackTemp (30).
            Assert.Equal(-10, records.minPackTemp);
            Assert.Equal(30, records.maxPackTemp);
            // Registers 14 and 15 are skipped. rx[16] is the low word and rx[17] the high word,
            // giving 0x12345678.
            Assert.Equal(0x12345678u, records.lastClearedRecordsTimeStamp);

            // FillClearData zeroes the records but keeps the last-cleared timestamp.
            records.FillClearData();
            Assert.Equal(0u, records.totalDist);
            Assert.Equal(0x12345678u, records.lastClearedRecordsTimeStamp);
        }

        [Fact]
        public void EventsTab_FullReadSizesTheLogByGroupsAndNewReadCountsDecodedEvents()
        {
            // Four uptime bytes (16, little-endian), then two four-byte events, then a leftover
            // 0xAA that makes no full group.
            byte[] buffer = { 0x10, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x80, 0x61, 0x00, 0x02, 0x00, 0xAA };
            EventsTab events = new EventsTab();

            events.FillData(buffer);
            Assert.Equal(16u, events.bmsUpTime);
            // The log holds (13 - 4) / 4 = 2 whole groups, so the trailing byte is dropped.
            Assert.Equal(2, events.eventsLog.Length);
            // Each event is read little-endian: 01 00 00 80 gives 0x80000001.
            Assert.Equal(0x80000001u, events.eventsLog[0]);
            Assert.Equal(0x00020061u, events.eventsLog[1]);

            events.FillNewData(buffer);
            Assert.Equal(16u, events.bmsUpTimeNew);
            Assert.Equal(2, events.eventCount);
            Assert.Equal(0x00020061u, events.eventsLogNew[1]);
            // eventsLogNew is longer than the number of events decoded, and the slot after the
            // last event stays 0.
            Assert.Equal(0u, events.eventsLogNew[2]);
        }

        [Fact]
        public void EventsTab_NewReadShorterThanTheUptimeThrowsToTheCaller()
        {
            // Nothing guards a buffer shorter than the four uptime bytes, so the index error
            // reaches the caller.
            Assert.Throws<IndexOutOfRangeException>(() => new EventsTab().FillNewData(new byte[] { 1, 2 }));
        }

        [Fact]
        public void IDTab_GetSerialNumberReadsTwelveCharactersLowByteFirstFromRegisterFour()
        {
            ushort[] rx = new ushort[10];
            // Each register holds two characters, low byte first: 0x4241 gives 'A' then 'B'.
            rx[4] = 0x4241; rx[5] = 0x4443; rx[6] = 0x3231; rx[7] = 0x3433; rx[8] = 0x3635; rx[9] = 0x3837;

            string serial = new IDTab().GetSerialNumber(rx);

            Assert.Equal("ABCD12345678", serial.TrimEnd('\0'));
            // The string is padded with NUL characters to a length of 20.
            Assert.Equal(20, serial.Length);
        }
    }

    public class SettingsLimitTests
    {
        /// <summary>
        /// Only the start register and the register count vary between calls; the factor is always
        /// 1.
        /// </summary>
        private static KeyValuePair<string, RegisterQuattro> Setting(int startRegister, int quantity)
        {
            return new KeyValuePair<string, RegisterQuattro>("txtDisplayPulsesPerUnit",
                new RegisterQuattro { startRegister = startRegister, registerQuantity = quantity, registerFactor = 1 });
        }

        [Fact]
        public void AllowedMinAndMax_ReadOneRegisterUnsignedAndTwoRegistersLowWordFirst()
        {
            short[] min = new short[50];
            short[] max = new short[50];
            min[7] = -1; max[7] = -1;
            min[12] = -1; min[13] = 1;
            max[12] = unchecked((short)0x86A0); max[13] = 1;
            SettingsTab settings = new SettingsTab();

            // A single register is read unsigned, so -1 gives 65535.
            Assert.Equal(65535u, settings.GetRawAllowedMin(Setting(7, 1), ref min));
            Assert.Equal(65535u, settings.GetRawAllowedMax(Setting(7, 1), ref max));
            // Two registers are combined low word first: 0xFFFF + 1 × 65536 = 131071, and 0x86A0 +
            // 65536 = 100000.
            Assert.Equal(131071u, settings.GetRawAllowedMin(Setting(12, 2), ref min));
            Assert.Equal(100000u, settings.GetRawAllowedMax(Setting(12, 2), ref max));
            // A register count of three yields 0.
            Assert.Equal(0u, settings.GetRawAllowedMax(Setting(12, 3), ref max));
        }

        [Fact]
        public void PulsesPerKilometer_ScalesByUnitAndClampsToAKnownMaximumOnly()
        {
            short[] max = new short[50];
            max[12] = 5000;
            SettingsTab settings = new SettingsTab();

            // Pulses per unit are scaled to a kilometre with integer truncation: 3 per metre gives
            // 3000, 1 per foot gives 3280, 1609 per mile gives 1000 and 1 per yard gives 1093.
            Assert.Equal(3000u, settings.GetPulsesPerKilometer(Setting(12, 2), ref max, "Meters", 3));
            Assert.Equal(3280u, settings.GetPulsesPerKilometer(Setting(12, 2), ref max, "Feet", 1));
            Assert.Equal(1000u, settings.GetPulsesPerKilometer(Setting(12, 2), ref max, "Miles", 1609));
            Assert.Equal(1093u, settings.GetPulsesPerKilometer(Setting(12, 2), ref max, "Yards", 1));
            Assert.Equal(7u, settings.GetPulsesPerKilometer(Setting(12, 2), ref max, "Kilometers", 7));

            settings.SetMinMaxValid();
            // After SetMinMaxValid the result is capped at the maximum from max[12..13], so 6000
            // becomes 5000.
            Assert.Equal(5000u, settings.GetPulsesPerKilometer(Setting(12, 2), ref max, "Meters", 6));
            max[12] = 0;
            // A maximum of 0 applies no cap, so 6000 comes back unchanged.
            Assert.Equal(6000u, settings.GetPulsesPerKilometer(Setting(12, 2), ref max, "Meters", 6));
        }
    }
}
