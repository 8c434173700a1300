/*
 * Covers setup, settlement, reprint and the actions SmartLink Lite skips, run through Harness
 * against the Terminal. Setup is two requests, a terminal status query then a logon, and each
 * takes the next queued outcome. Settlement totals and the reprinted receipt come from state the
 * Terminal keeps across requests on one harness, so the order of actions within a test matters.
 * Receipts are checked in the controller's log, with debug logging on where a test needs the raw
 * messages the provider logs.
 */
using Smartpay.Eftpos;
using System.Text.RegularExpressions;
using WelraRix.Eftpos.Base;
using Xunit;

namespace WelraRix.Eftpos.Tests
{
  public class SimpleActionTests
  {
    [Fact]
    public void SetupGetsTheStatusThenLogsOnWithTheVersion()
    {
      Harness harness = new Harness();

      EftposAction action = harness.Do(EftposAction.eAction.Setup, 0, 0);

      Assert.Equal(EftposAction.eStatus.Success, action.EftposStatus);
      Assert.True(harness.Controller.HasLoggedOn);
      // The first setup request must ask for StatusType TERMINAL; the logon follows as the second.
      Assert.Equal(StatusType.Terminal, harness.Pinpad.Requests[0][MessageField.StatusType]);
      Assert.Equal("Acquirer.Logon", harness.Pinpad.Requests[1][MessageField.Function]);
      // Only the IBIS-SLL- prefix of PosVersion is checked.
      Assert.StartsWith("IBIS-SLL-", harness.Pinpad.Requests[1][MessageField.PosVersion]);
    }

    [Theory]
    [InlineData("The eftpos pinpad could not be reached or is not functioning correctly.", "error")]
    [InlineData("Could not logon.", "accept", "decline")]
    public void SetupFailsWhenTheStatusOrTheLogonFails(string why, params string[] outcomes)
    {
      Harness harness = new Harness(outcomes);

      EftposAction action = harness.Do(EftposAction.eAction.Setup, 0, 0, "EFTPOS error|OK|" + why);

      Assert.Equal(EftposAction.eStatus.Failed, action.EftposStatus);
      Assert.False(harness.Controller.HasLoggedOn);
    }

    [Fact]
    public void SettlementTotalsCountFromTheLastCutover()
    {
      // Debug logging makes the provider log each received message. MessageObject.ToString escapes
      // newlines there as \n, which is why the verbatim strings below contain \n.
      Harness harness = new Harness { EnableDebugLogging = true };

      harness.Do(EftposAction.eAction.Payment, 12.50m, 0);
      harness.Do(EftposAction.eAction.Refund, 7.25m, 0);
      EftposAction inquiry = harness.Do(EftposAction.eAction.SettlementInquiry, 0, 0);
      EftposAction cutover = harness.Do(EftposAction.eAction.SettlementCutover, 0, 0);
      // Purchase 12.50 counts 1 and 1250 cents, and refund 7.25 counts 1 and 725. The inquiry
      // reports both, the cutover reports them and resets all four counters to 0, and the last
      // inquiry shows zeros.
      harness.Do(EftposAction.eAction.SettlementInquiry, 0, 0);

      Assert.Equal(EftposAction.eStatus.Success, inquiry.EftposStatus);
      Assert.Equal(EftposAction.eStatus.Success, cutover.EftposStatus);
      Assert.Contains(@"Acquirer.Settlement.Inquiry\nPURCHASES 1 $12.50\nREFUNDS 1 $7.25", harness.Log);
      Assert.Contains(@"Acquirer.Settlement.Inquiry\nPURCHASES 0 $0.00\nREFUNDS 0 $0.00", harness.Log);
      // Five actions, one printed receipt each.
      Assert.Equal(5, Regex.Matches(harness.Log, "Printed a receipt").Count);
    }

    [Fact]
    public void ReprintPrintsTheLastReceiptAgain()
    {
      Harness harness = new Harness { EnableDebugLogging = true };
      harness.Do(EftposAction.eAction.Payment, 12.50m, 0);

      EftposAction action = harness.Do(EftposAction.eAction.ReprintReceipt, 0, 0);

      Assert.Equal(EftposAction.eStatus.Success, action.EftposStatus);
      Assert.Equal("Journal.ReprintReceipt", harness.Pinpad.Requests[1][MessageField.Function]);
      // The reprint answer carries the purchase's receipt text. So the text is logged twice: once
      // in the purchase answer and once in the reprint answer.
      Assert.Equal(2, Regex.Matches(harness.Log, Regex.Escape(@"Receipt=SMARTPAY TEST PINPAD\nCard.Purchase\nTOTAL $12.50")).Count);
      Assert.Equal(2, Regex.Matches(harness.Log, "Printed a receipt").Count);
    }

    [Fact]
    public void ActionsThatSmartlinkLiteSkipsSucceedWithoutThePinpad()
    {
      Harness harness = new Harness();

      // Each of the four actions must succeed with no request reaching the Terminal.
      foreach (EftposAction.eAction skipped in new[] { EftposAction.eAction.LogOn, EftposAction.eAction.GetTerms, EftposAction.eAction.SettlementEnquiry, EftposAction.eAction.TestConnection })
        Assert.Equal(EftposAction.eStatus.Success, harness.Do(skipped, 0, 0).EftposStatus);

      Assert.Empty(harness.Pinpad.Requests);
      // The test expects three skip lines for the four actions.
      Assert.Equal(3, Regex.Matches(harness.Log, "Skipped .* - not supported by SmartLink Lite").Count);
    }

    [Fact]
    public void ACancelledOrUnprintableSimpleActionSaysWhyItCouldNotBeCompleted()
    {
      // Ignore leaves the settlement inquiry unanswered, so its Cancel can be pressed.
      Harness cancelled = new Harness("ignore");
      Harness noPrinter = new Harness();
      noPrinter.Settings.ReceiptPrinterName = "NoSuchPrinter";

      EftposAction cancelledAction = cancelled.Do(EftposAction.eAction.SettlementInquiry, 0, 0,
        "EFTPOS SettlementInquiry|Cancel", "EFTPOS error|OK|CancelSimpleAction: Cancelled by user");
      // The answer arrives but its receipt cannot print. Unlike the payment in
      // CardTransactionTests, this settlement is expected to end Failed.
      EftposAction unprintedAction = noPrinter.Do(EftposAction.eAction.SettlementInquiry, 0, 0,
        "EFTPOS error|OK|An unexpected error occured when printing a receipt.");

      Assert.Equal(EftposAction.eStatus.Failed, cancelledAction.EftposStatus);
      Assert.Equal(EftposAction.eStatus.Failed, unprintedAction.EftposStatus);
    }
  }
}
