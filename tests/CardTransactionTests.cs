using Smartpay.Eftpos;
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

      EftposAction action = harness.Do(EftposAction.eAction.Payment, 12.50m, 0);

      Assert.Equal(EftposAction.eStatus.Success, action.EftposStatus);
      Assert.Equal("VISA", action.CardType);
      Assert.Equal("T1234567:000001", action.ProviderTxnRef);
      Assert.Equal("Card.Purchase", harness.Pinpad.Requests[0][MessageField.Function]);
      Assert.Equal("1250", harness.Pinpad.Requests[0][MessageField.AmountTotal]);
      Assert.Equal(action.IbisTxnRef, harness.Pinpad.Requests[0][MessageField.ReferenceId]);
      Assert.Contains("Printed a receipt on 'Receipt'", harness.Log);
    }
  }
}
