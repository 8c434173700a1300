using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
  /// <summary>
  /// Gets the outcome of a transaction whose answer was lost from the pinpad's journal.
  /// OK keeps what is shown; Back returns to the purchase dialog.
  /// </summary>
  public class RecoverTransactionForm : EftposDialog
  {
    #region Fields

    readonly Label message;
    readonly Label status;

    #endregion

    #region Constructor

    public RecoverTransactionForm(EftposControllerBase controller, EftposAction action, bool recoverNow)
      : base("EFTPOS Recovery")
    {
      this.AddLine(string.Format("The outcome of {0} {1} (${2:0.00}) is unknown. Recover asks the pinpad for it.",
        action.ActionToDo, action.IbisTxnRef, action.AmountPayment + action.AmountCashout));
      this.message = this.AddLine("");
      this.status = this.AddLine("");

      this.AddButton("OK", null).DialogResult = DialogResult.OK;
      this.AddButton("Back", null).DialogResult = DialogResult.Abort;
      this.AddButton("Recover", (sender, e) => controller.ExecuteRecovery());

      if (recoverNow)
        this.Shown += (sender, e) => controller.ExecuteRecovery();

      this.UpdateDisplay(action);
    }

    #endregion

    public void UpdateDisplay(EftposAction action)
    {
      this.message.Text = action.Message;
      this.status.Text = "Status: " + action.EftposStatus;
    }
  }
}
