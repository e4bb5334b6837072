using System.Windows;


namespace Battery_Insider
{
  public class PointInfo
  {
    /// <summary>
    /// The raw value is kept beside the displayed one so that saving to file uses the unrounded
    /// number.
    /// </summary>
    public double actualValue { get; set; }  //save here the actual value and retrieve it when file is processed
    public double displayValue { get; set; }

  }
}
