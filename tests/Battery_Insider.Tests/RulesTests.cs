using System;
using Battery_Insider;
using CommonZALVATIAStuff;
using Xunit;

namespace Battery_Insider.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ComboItems_AreFoundByTheCodeTheUnitStoresAndAnUnknownCodeThrows()
        {
            ObservableDisableableDictionary items = new ObservableDisableableDictionary();
            items.Add("Charge FET", new ZalvatiaComboBoxItem(1, true, bmsIO.UNKNOWN));
            items.Add("AIDO1", new ZalvatiaComboBoxItem(2, true, bmsIO.AIDO1));

            Assert.Equal("AIDO1", items.GetItem(2).Key);
            Assert.Same(items["AIDO1"], items.GetItem(2).Value);
            Assert.True(items.ContainsValue(1));
            Assert.False(items.ContainsValue(0));
            Assert.Throws<InvalidOperationException>(() => items.GetItem(0));
        }

        [Theory]
        [InlineData(1, 240, true, false, false, false)]
        [InlineData(1, 248, false, true, false, false)]
        [InlineData(1, 300, false, false, false, false)]
        [InlineData(3, 251, false, true, true, false)]
        [InlineData(3, 259, false, true, true, true)]
        public void Features_FollowTheFirmwareVersionWindows(byte pub, ushort local, bool oldNotice, bool extSensor, bool soh, bool bootloaderVersion)
        {
            Features.VersionInit(pub, local);

            Assert.Equal(oldNotice, Features.OldFirmwareNotice);
            Assert.Equal(extSensor, Features.ExternalCurrentSensorAvailable);
            Assert.Equal(soh, Features.SohAvailable);
            Assert.Equal(bootloaderVersion, Features.BootloaderVersionAvailable);
        }
    }
}
