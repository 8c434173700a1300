using Smartpay.Eftpos;

namespace WelraRix.Eftpos.SmartlinkLite
{
    public class SmartlinkLiteReturnData
    {
        public string ResultValue { get; private set; }
        public string ResultText { get; private set; }
        public string TransactionResultValue { get; private set; }
        public string FunctionValue { get; private set; }
        public string AcquirerRef { get; private set; }
        public string Acquirer { get; private set; }
        public string CardType { get; private set; }
        public string ReceiptText { get; private set; }
        public string TerminalRef { get; private set; }
        public string CardPan { get; private set; }
        public string AccountType { get; private set; }
        public string IbisTxnRef { get; private set; }
        public string AmountTotal { get; private set; }
        public string AmountCash { get; private set; }
        public string PosReferenceID { get; private set; }

        private const string AcquirerSelect = "Acquirer.Select";
        private const string TerminalSelect = "Terminal.Select";
        private const string AcquirerLogon = "Acquirer.Logon";
        private const string AcquirerSettlementInquiry = "Acquirer.Settlement.Inquiry";
        private const string AcquirerSettlementCutover = "Acquirer.Settlement.Cutover";
        private const string JournalReprintReceipt = "Journal.ReprintReceipt";
        private const string JournalGetTransResult = "Journal.GetTransResult";
        private const string CardPurchase = "Card.Purchase";                               
        private const string CardCashAdvance = "Card.CashAdvance";
        private const string CardPurchasePlusCash = "Card.PurchasePlusCash";
        private const string CardRefund = "Card.Refund";

        public enum SmartLinkLiteActionType 
        {
            Unknown,
            PurchaseRefund,
            SimpleAction,
            Recovery
        }

        /// <summary>
        /// Classification is derived on every read from FunctionValue, so it follows the function
        /// name the terminal reported, not the request that was sent.
        /// </summary>
        public SmartLinkLiteActionType ActionType
        {
            get
            {
                switch (FunctionValue)
                {
                    case AcquirerSettlementCutover :
                    case AcquirerSettlementInquiry:
                    case JournalReprintReceipt:
                    case AcquirerLogon:
                    case "Terminal.GetStatus":
                        return SmartLinkLiteActionType.SimpleAction;
                    case CardPurchase :
                    case CardPurchasePlusCash :
                    case CardRefund :
                    case CardCashAdvance :
                        return SmartLinkLiteActionType.PurchaseRefund;
                    case JournalGetTransResult :
                        return SmartLinkLiteActionType.Recovery;
                    // A missing Function field (null) or any unlisted name, including
                    // Acquirer.Select and Terminal.Select, falls through to Unknown. Matching is
                    // exact and case-sensitive.
                    default :
                     return SmartLinkLiteActionType.Unknown;
                }
            }
        }

        /// <summary>
        /// Every field is read once here and never set again, so the object is a fixed snapshot of
        /// one response. IbisTxnRef is not read from the response.
        /// </summary>
        public SmartlinkLiteReturnData(MessageObject response)
        {
            this.ResultValue = response[MessageField.Result];
            this.TransactionResultValue = response[MessageField.TransactionResult];
            this.FunctionValue = response[MessageField.Function];
            this.AcquirerRef = response[MessageField.AcquirerRef];
            this.Acquirer = response[MessageField.Acquirer];
            this.CardType = response[MessageField.CardType];
            this.ReceiptText = response[MessageField.Receipt];
            this.ResultText = response[MessageField.ResultText];
            this.TerminalRef = response[MessageField.TerminalRef];
            this.CardPan = response[MessageField.CardPan];
            this.AccountType = response[MessageField.AccountType];
            this.AmountTotal = response[MessageField.AmountTotal];
            this.AmountCash = response[MessageField.AmountCash];
            this.PosReferenceID = response[MessageField.ReferenceId];
        }

        /// <summary>
        /// This requires an exact string match with Result.Ok.
        /// </summary>
        public bool IsResultOK
        {
            get { return this.ResultValue == Result.Ok; }
        }

        /// <summary>
        /// This is checked separately from IsResultOK, and neither flag implies the other. Callers
        /// that need both must test both.
        /// </summary>
        public bool IsTransactionResultOK
        {
            get { return this.TransactionResultValue == TransactionResult.OkAccepted; }
        }
    }
}
