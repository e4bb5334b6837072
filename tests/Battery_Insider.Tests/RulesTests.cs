/*
 * Checks that combo box items are found by the numeric code given as their first constructor
 * argument, not by their display key.
 */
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

            // GetItem returns the whole key/value pair. An unmatched code throws
            // InvalidOperationException.
            Assert.Equal("AIDO1", items.GetItem(2).Key);
            Assert.Same(items["AIDO1"], items.GetItem(2).Value);
            Assert.True(items.ContainsValue(1));
            Assert.False(items.ContainsValue(0));
            Assert.Throws<InvalidOperationException>(() => items.GetItem(0));
        }
    }
}
