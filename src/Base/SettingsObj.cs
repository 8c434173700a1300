namespace WelraRix.Eftpos.Base
{
  /// <summary>
  /// The point-of-sale program's settings that the eftpos uses.
  /// </summary>
  public class SettingsObj
  {
    public string ReceiptPrinterName { get; set; }
    public bool PrintDuplicateEftposReceipt { get; set; }
  }
}
