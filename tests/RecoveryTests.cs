/*
 * Covers a card transaction whose answer is missing or not OK. The Terminal's lost outcome drops
 * the answer, ignore sends nothing, error answers with Result ERROR, and port 1 makes the
 * connection fail. Each test walks the payment and recovery dialogs by title and button, then
 * checks the final status and, where recovery asks the pinpad, that the second recorded request is
 * the journal lookup. The journal lookup returns only the Terminal's last card answer, so what it
 * finds depends on what ran earlier on the same harness.
 */
using Smartpay.Eftpos;
using WelraRix.Eftpos.Base;
using Xunit;

namespace WelraRix.Eftpos.Tests
{
  public class RecoveryTests
  {
    [Fact]
    public void ALostAnswerIsRecoveredFromTheJournalAfterResetAndBack()
    {
      // Under lost, the Terminal records and counts the purchase but writes no answer, so the
      // payment dialog keeps waiting.
      Harness harness = new Harness("lost");

      // Reset is enabled only when the dialog's 10 second timer fires, so the first Reset press
      // waits at least that long. Recover sends the journal lookup, which finds the queue empty
      // and so is accepted. The last press waits until the status line reads Success.
      EftposAction action = harness.Do(EftposAction.eAction.Payment, 12.50m, 0, "EFTPOS Payment|Reset", "EFTPOS Recovery|Back",
        "EFTPOS Payment|Reset", "EFTPOS Recovery|Recover", "EFTPOS Recovery|OK|Status: Success");

      Assert.Equal(EftposAction.eStatus.Success, action.EftposStatus);
      // The journal returns the very answer object of the lost purchase, so its references match.
      Assert.Equal("T1234567:000001", action.ProviderTxnRef);
      Assert.Equal("Journal.GetTransResult", harness.Pinpad.Requests[1][MessageField.Function]);
      Assert.Equal(action.IbisTxnRef, harness.Pinpad.Requests[1][MessageField.ReferenceId]);
    }

    [Fact]
    public void AnUnansweredTransactionNotInTheJournalIsNotRecovered()
    {
      // The first payment is accepted and fills the journal. The second is ignored and gets no
      // answer.
      Harness otherInJournal = new Harness("accept", "ignore");
      otherInJournal.Do(EftposAction.eAction.Payment, 5.00m, 0);
      // Ignore returns before the card branch, so the journal stays empty and the lookup answers
      // NO-TRANSACTION.
      Harness emptyJournal = new Harness("ignore");

      // The lookup returns the earlier $5.00 purchase with that purchase's ReferenceId, and the
      // expected outcome is Failed.
      EftposAction failed = otherInJournal.Do(EftposAction.eAction.Payment, 12.50m, 0, "EFTPOS Payment|Reset", "EFTPOS Recovery|Recover",
        "EFTPOS Recovery|OK|The transaction failed and was not processed.");
      // The NO-TRANSACTION answer is not OK. The test expects a communication problem message,
      // then a second OK, ending Cancelled.
      EftposAction unknown = emptyJournal.Do(EftposAction.eAction.Payment, 12.50m, 0, "EFTPOS Payment|Reset", "EFTPOS Recovery|Recover",
        "EFTPOS Recovery|OK|There were problems communicating with the EFTPOS hardware", "EFTPOS Recovery|OK");

      Assert.Equal(EftposAction.eStatus.Failed, failed.EftposStatus);
      Assert.Equal(EftposAction.eStatus.Cancelled, unknown.EftposStatus);
    }

    [Fact]
    public void AnAnswerThatIsNotOkGoesStraightToRecovery()
    {
      Harness harness = new Harness("error");

      // Error makes the switch take its default branch and answer ERROR. No payment dialog press
      // is listed, so recovery must open without user input, and InTransaction stays true after
      // OK.
      EftposAction action = harness.Do(EftposAction.eAction.Payment, 12.50m, 0, "EFTPOS Recovery|OK");

      Assert.Equal(EftposAction.eStatus.Cancelled, action.EftposStatus);
      Assert.True(action.InTransaction);
    }

    [Fact]
    public void ANewControllerRecoversTheTransactionLeftInProgress()
    {
      Harness harness = new Harness("lost");
      // X closes the payment dialog while its answer is lost, then OK leaves recovery with the
      // transaction still in progress.
      harness.Do(EftposAction.eAction.Payment, 12.50m, 0, "EFTPOS Payment|X", "EFTPOS Recovery|OK");

      // Run makes a new controller against the same Terminal. Requests[0] is the lost purchase, so
      // the lookup is Requests[1].
      harness.Run(controller => controller.RecoverTransaction(), "EFTPOS Recovery|Recover", "EFTPOS Recovery|OK|Status: Success");

      Assert.Equal("Journal.GetTransResult", harness.Pinpad.Requests[1][MessageField.Function]);
    }

    [Fact]
    public void AnUnreachablePinpadIsReportedAndTheTransactionGoesToRecovery()
    {
      // The initializer runs after the constructor, so it overrides the Terminal's port just
      // copied. Nothing is expected to listen on loopback port 1, so the connection attempt throws
      // a SocketException.
      Harness harness = new Harness { Port = 1 };

      EftposAction payment = harness.Do(EftposAction.eAction.Payment, 12.50m, 0, "Unexpected error|OK|Check all your EFTPOS connections and try again.",
        "EFTPOS Recovery|Recover", "Communication Problem|OK", "EFTPOS Recovery|OK|EFTPOS communication problem");
      // Setup against the same port shows two error boxes and must not end Success.
      EftposAction setup = harness.Do(EftposAction.eAction.Setup, 0, 0, "Unexpected error|OK", "EFTPOS error|OK");

      Assert.Equal(EftposAction.eStatus.Cancelled, payment.EftposStatus);
      Assert.NotEqual(EftposAction.eStatus.Success, setup.EftposStatus);
      Assert.Contains("ERROR System.Net.Sockets.SocketException", harness.Log);
    }

    [Fact]
    public void APaymentOfNothingSendsNothing()
    {
      Harness harness = new Harness();

      // Zero payment and zero cash out: X closes the payment dialog, and no request may reach the
      // Terminal.
      harness.Do(EftposAction.eAction.Payment, 0, 0, "EFTPOS Payment|X");

      Assert.Empty(harness.Pinpad.Requests);
      Assert.Contains("A transaction cannot be performed for $0", harness.Log);
    }
  }
}
