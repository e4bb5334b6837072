using System.Windows;
using System.Collections.Generic;
using System.Linq;


namespace Battery_Insider
{
  public class ObservableDisableableDictionary : DrWPF.Windows.Data.ObservableDictionary<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem>
  {
    public ObservableDisableableDictionary()
    {
    }

    // Finds the item whose code the unit stores; throws InvalidOperationException where none has it.
    public KeyValuePair<string, CommonZALVATIAStuff.ZalvatiaComboBoxItem> GetItem(ushort itemCode)
    {
      return this.First(pair => pair.Value.itemCode == itemCode);
    }

    public bool ContainsValue(ushort itemCode)
    {
      return this.Any(pair => pair.Value.itemCode == itemCode);
    }
  }
}


namespace Battery_Insider
{
  public class RegisterQuattro
  {
    public int startRegister;
    public int registerQuantity;    
    public int registerFactor;          

    public string registerText;         
    public byte registerTBTnumberPrecision;      
    public comboBoxState_e registerComboBoxState;    
    public ObservableDisableableDictionary comboBoxItems;
    public bool hasIoItem;
    public CommonZALVATIAStuff.cbContolsIo ioDir;  
    public RegisterQuattro()
    {
    }
  }

  /// <summary>
  /// Maps a key to a register description for the settings screens; an existing key makes Add
  /// throw, as with any Dictionary.
  /// </summary>
  class QuattroDictionary : Dictionary<string, RegisterQuattro>
  {
    public void Add(string key, int startReg, int regQuantity, int regFactor, string text, byte textboxNumberPrecision = 0, comboBoxState_e comboBoxState = comboBoxState_e.ValueNotSet, ObservableDisableableDictionary cbItems = null, bool hasIoItem = false, CommonZALVATIAStuff.cbContolsIo ioDir = CommonZALVATIAStuff.cbContolsIo.NoIoContol)
    {
      RegisterQuattro regValue = new RegisterQuattro();

      regValue.startRegister = startReg;
      // Read-only entries leave quantity and factor at 0.
      regValue.registerQuantity = regQuantity;        // by not needed/supported (for read registers) the default is 0
      regValue.registerFactor = regFactor;            // by not needed/supported (for read registers) the default is 0

      regValue.registerText = text;
      regValue.registerTBTnumberPrecision = textboxNumberPrecision;       // by not needed/supported or 0 (for write registers) the default is 0
      regValue.registerComboBoxState = comboBoxState;    // by not needed/supported (for read registers) the default is comboBoxState_e.ValueNotSet
      // A null value means the entry has no drop-down list.
      regValue.comboBoxItems = cbItems;                  //if not null this will be the items dictionary
                                                         // always inform the DDLs layout changes to the layout designer/IO mux/etc !!
      regValue.hasIoItem = hasIoItem;    //if true this dictionary item will have an io line control checkbox. Enough to define only one of the two linked io lines of the same register subgroup!
      regValue.ioDir = ioDir;       //input: means an input is being controlled: dat has been read from device, output: time when user allows device to update output based on outputs registers info

      this.Add(key, regValue);
    }
  }
}
