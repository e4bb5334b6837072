/*
 * Maps each name to a register number, a starting bit position and a bit count.
 */
using System.Windows;
using System.Collections.Generic;


namespace Battery_Insider
{
  class TripleDictionary1 : Dictionary<string, registerTriple1>
  {
    public void Add(string key, int startReg, int startPos, int numOfBits)
    {
      registerTriple1 regValue;

      regValue.startRegister = startReg;
      regValue.bitStartPosition = startPos;
      regValue.numberOfBits = numOfBits;

      // The base Dictionary.Add throws ArgumentException on a duplicate key, so each name can be
      // added only once.
      this.Add(key, regValue);
    }
  }

}
