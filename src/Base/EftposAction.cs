/*
 * Holds one request from the point-of-sale program, with its payment and cash out amounts, and the
 * fields that hold its outcome.
 */
namespace WelraRix.Eftpos.Base
{
  /// <summary>
  /// One thing the point-of-sale program asks of the eftpos, and its outcome.
  /// </summary>
  public class EftposAction
  {
    #region Enums

    /// <summary>
    /// Program parses these names from the command line, and the last-transaction file stores them
    /// by name. Renaming a member breaks both.
    /// </summary>
    public enum eAction
    {
      Payment, Refund, Cashout, LogOn, GetTerms, SettlementEnquiry, TestConnection,
      Setup, SettlementInquiry, SettlementCutover, ReprintReceipt
    }

    public enum eStatus { Success, Failed, Cancelled }

    #endregion

    #region Properties

    public eAction ActionToDo { get; set; }
    public decimal AmountPayment { get; set; }
    public decimal AmountCashout { get; set; }
    public eStatus EftposStatus { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// The controller fills this in when it is empty, and a recovered action keeps its own.
    /// </summary>
    public string IbisTxnRef { get; set; }
    public string ProviderTxnRef { get; set; }
    public string CardType { get; set; }
    /// <summary>
    /// This is one of the properties saved to the last-transaction file, so it survives a restart.
    /// </summary>
    public bool InTransaction { get; set; }
    public bool IsSignedReceipt { get; set; }

    #endregion

    #region Constructor

    public EftposAction(eAction actionToDo, decimal amountPayment, decimal amountCashout)
    {
      this.ActionToDo = actionToDo;
      this.AmountPayment = amountPayment;
      this.AmountCashout = amountCashout;

      //Failed until a result says otherwise
      this.EftposStatus = eStatus.Failed;
    }

    #endregion
  }
}
