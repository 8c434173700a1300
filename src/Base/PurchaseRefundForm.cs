using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
  /// <summary>
  /// Shows a payment, cash out or refund while the controller does it on the pinpad.
  /// </summary>
  public class PurchaseRefundForm : EftposDialog
  {
    #region Fields

    readonly Label feedback;
    readonly Button cancel;
    readonly Button reset;

    //Reset is offered when no answer has come in this time
    readonly Timer resetTimer = new Timer { Interval = 10000 };

    #endregion

    #region Constructor

    public PurchaseRefundForm(EftposControllerBase controller, EftposAction action)
      : base("EFTPOS " + action.ActionToDo)
    {
      this.AddLine(string.Format("{0}: ${1:0.00}, cash out ${2:0.00}", action.ActionToDo, action.AmountPayment, action.AmountCashout));
      this.feedback = this.AddLine("Follow the instructions on the pinpad.");

      this.cancel = this.AddButton("Cancel", null);
      this.cancel.DialogResult = DialogResult.Cancel;
      this.reset = this.AddButton("Reset", (sender, e) => controller.CancelPurchaseRefund());

      this.resetTimer.Tick += (sender, e) =>
      {
        this.resetTimer.Stop();
        this.reset.Enabled = true;
      };

      this.Shown += (sender, e) =>
      {
        this.ControlsEnabled = false;
        this.reset.Enabled = false;
        this.resetTimer.Start();
        controller.ExecutePurchaseRefund();
      };

      this.FormClosed += (sender, e) => this.resetTimer.Dispose();
    }

    #endregion

    #region Public Members

    public string FeedbackText
    {
      set { this.feedback.Text = value; }
    }

    public bool ControlsEnabled
    {
      set { this.cancel.Enabled = value; }
    }

    /// <summary>The transaction has an answer: no reset needed.</summary>
    public void ConfigureResetTimer()
    {
      this.resetTimer.Stop();
      this.reset.Enabled = false;
    }

    #endregion
  }
}
