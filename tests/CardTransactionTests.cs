/*
 * Runs card transactions end to end through Harness. Each test makes a fresh Terminal with its
 * queued outcomes and runs one or more actions on the controller, pressing dialog buttons where a
 * result waits for the user. It then checks the action's status and references, the requests the
 * Terminal recorded, and the lines the controller logged since the harness was made. A harness
 * with no outcomes gets accept for every request, because the Terminal falls back to accept when
 * its queue is empty.
 */
using Smartpay.Eftpos;
using System.Text.RegularExpressions;
using WelraRix.Eftpos.Base;
using Xunit;

namespace WelraRix.Eftpos.Tests
{
  public class CardTransactionTests
  {
    [Fact]
    public void PaymentEndsSuccessWithTheReferencesOfThePinpadsAnswer()
    {
      Harness harness = new Harness();

      // With no presses the Harness timer never touches a window. This passes only if the
      // transaction ends without user input; otherwise Run fails after 60 seconds.
      EftposAction action = harness.Do(EftposAction.eAction.Payment, 12.50m, 0);

      Assert.Equal(EftposAction.eStatus.Success, action.EftposStatus);
      Assert.Equal("VISA", action.CardType);
      // The Terminal answers with TerminalRef T1234567 and its first acquirer reference, 0
      // incremented to 1 and formatted D6 as 000001. The test expects the two joined by a colon.
      Assert.Equal("T1234567:000001", action.ProviderTxnRef);
      Assert.Equal("Card.Purchase", harness.Pinpad.Requests[0][MessageField.Function]);
      // $12.50 goes to the pinpad as whole cents, 1250.
      Assert.Equal("1250", harness.Pinpad.Requests[0][MessageField.AmountTotal]);
      Assert.Equal(action.IbisTxnRef, harness.Pinpad.Requests[0][MessageField.ReferenceId]);
      // 'Receipt' is the printer name Harness puts in Settings by default.
      Assert.Contains("Printed a receipt on 'Receipt'", harness.Log);
    }

    [Theory]
    [InlineData(EftposAction.eAction.Payment, 20.00, 5.00, "Card.PurchasePlusCash", "2500", "500")]
    [InlineData(EftposAction.eAction.Refund, 7.25, 0, "Card.Refund", "725", "0")]
    public void PaymentWithCashOutAndRefundSendTheirFunctions(EftposAction.eAction actionToDo, double payment, double cashout, string function, string total, string cash)
    {
      Harness harness = new Harness();

      // Attribute arguments cannot be decimal, so the amounts arrive as double and are cast here.
      // 20.00, 5.00 and 7.25 are exact in binary, so the cast loses nothing. Payment plus cash out
      // is sent as the sum: 20.00 + 5.00 gives AmountTotal 2500 and AmountCash 500.
      EftposAction action = harness.Do(actionToDo, (decimal)payment, (decimal)cashout);

      Assert.Equal(EftposAction.eStatus.Success, action.EftposStatus);
      Assert.Equal(function, harness.Pinpad.Requests[0][MessageField.Function]);
      Assert.Equal(total, harness.Pinpad.Requests[0][MessageField.AmountTotal]);
      Assert.Equal(cash, harness.Pinpad.Requests[0][MessageField.AmountCash]);
    }

    [Fact]
    public void SignedCashOutPrintsTheSignatureSlipAndTheReceipt()
    {
      // With sign, the Terminal sends a CashOutSigned print message ending in a signature line
      // before its answer.
      Harness harness = new Harness("sign");

      // Payment 0 and cashout 40.00 are expected to go as Card.CashAdvance with 4000 cents of
      // cash.
      EftposAction action = harness.Do(EftposAction.eAction.Cashout, 0, 40.00m);

      Assert.Equal(EftposAction.eStatus.Success, action.EftposStatus);
      Assert.Equal("Card.CashAdvance", harness.Pinpad.Requests[0][MessageField.Function]);
      Assert.Equal("4000", harness.Pinpad.Requests[0][MessageField.AmountCash]);
      Assert.True(action.IsSignedReceipt);
      // Two prints are expected: the signature slip from the print message and the receipt from
      // the answer.
      Assert.Equal(2, Regex.Matches(harness.Log, "Printed a receipt").Count);
    }

    [Theory]
    [InlineData("decline", "The card was declined by the EFTPOS provider.")]
    [InlineData("cancel", "The transaction was cancelled before it was completed.")]
    [InlineData("unavailable", "Problem with the up-stream EFTPOS.Transaction could not be made.")]
    [InlineData("failed", "The Transaction failed.")]
    public void AnUnsuccessfulResultStaysInTheDialogUntilCancelled(string outcome, string feedback)
    {
      Harness harness = new Harness(outcome);

      // The payment dialog disables Cancel when shown, and Harness presses only enabled buttons.
      // So this press waits until the result re-enables Cancel. Seen[0] keeps the dialog's label
      // text at that moment, which must hold the feedback for the outcome.
      EftposAction action = harness.Do(EftposAction.eAction.Payment, 12.50m, 0, "EFTPOS Payment|Cancel");

      Assert.Contains(feedback, harness.Seen[0]);
      Assert.Equal(EftposAction.eStatus.Failed, action.EftposStatus);
      Assert.False(action.InTransaction);
    }

    [Fact]
    public void ReceiptsPrintTwiceWhenAskedAndAPrintErrorKeepsTheResult()
    {
      Harness duplicate = new Harness();
      duplicate.Settings.PrintDuplicateEftposReceipt = true;
      duplicate.Do(EftposAction.eAction.Payment, 12.50m, 0);

      Harness noPrinter = new Harness();
      // A printer name that does not exist makes printing fail. The payment must still end
      // Success, with the error only logged.
      noPrinter.Settings.ReceiptPrinterName = "NoSuchPrinter";
      EftposAction action = noPrinter.Do(EftposAction.eAction.Payment, 12.50m, 0);

      // PrintDuplicateEftposReceipt turns the one receipt of an accepted purchase into two prints.
      Assert.Equal(2, Regex.Matches(duplicate.Log, "Printed a receipt").Count);
      Assert.Equal(EftposAction.eStatus.Success, action.EftposStatus);
      Assert.Contains("Error printing from SimpleActionResponse.Printer : 'NoSuchPrinter'", noPrinter.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DebugLinesOfTheSdkAreLoggedOnlyWithDebugLogging(bool enableDebugLogging)
    {
      Harness harness = new Harness { EnableDebugLogging = enableDebugLogging };

      harness.Do(EftposAction.eAction.Payment, 12.50m, 0);

      // The Sent line is logged at Debug level, and the provider passes on only levels at or above
      // the one it was made with. The test therefore expects it exactly when debug logging is on.
      Assert.Equal(enableDebugLogging, harness.Log.Contains("Smartlink Lite LogLevel:Debug Text:Sent: Function=Card.Purchase"));
    }
  }
}
