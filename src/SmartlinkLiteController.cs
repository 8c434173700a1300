/*
 * Drives a card pinpad reached by IP address and port through ISimplePaymentProvider and reports
 * results into the shared _EftposAction record. DoTransaction either settles an action on the spot
 * or opens a modal form and blocks until a response handler closes it. The Execute methods send
 * asynchronous requests through CallPaymentProvider, which builds a fresh provider for each call.
 * Provider_OnResponse routes each reply by action type to SimpleActionResponse or
 * PurchaseRefundResponse; these print receipts, set the status, save the transaction and close or
 * refresh whichever form is open. A purchase that ends with status Cancelled is treated as
 * indeterminate and sent to RecoverTransaction.
 */
using WelraRix.Eftpos.Base;
using Smartpay.Eftpos;
using Smartpay.Eftpos.Logging;
using System;
using System.Reflection;
using System.Windows.Forms;

namespace WelraRix.Eftpos.SmartlinkLite
{
  /// <summary>
  /// Extends EftposControllerBase, which supplies _EftposAction, the form fields, logging, printing
  /// and saving that this class uses.
  /// </summary>
  public class SmartlinkLiteController : EftposControllerBase, IDisposable
  {
    #region Fields

    /// <summary>
    /// Set once by the constructor and read each time a provider is built, so a change takes effect
    /// on the next request.
    /// </summary>
    string TerminalIPAddress { get; set; }
    int TerminalPort { get; set; }
    bool EnableDebugLogging { get; set; }
    /// <summary>
    /// Written only by PurchaseRefundResponse and read afterwards by UpdatePurchaseRefundForm and
    /// the Recovery branch of Provider_OnResponse, so it must be set before either of them runs.
    /// </summary>
    string LastPurchaseRefundFeedback { get; set; }
    bool ResetClicked { get; set; }

    #endregion

    #region Constructor

    public SmartlinkLiteController(SettingsObj settings, string terminalIPAddress, int terminalPort, bool enableDebugLogging)
      : base(settings)
    {
      this.TerminalIPAddress = terminalIPAddress;
      this.TerminalPort = terminalPort;
      this.EnableDebugLogging = enableDebugLogging;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Creates a new provider for every call, wires its events, then runs paymentFunction on it.
    /// Only exceptions thrown while the provider is built or inside paymentFunction are caught
    /// here. actionType is used only in that case, to decide which open form to close or refresh.
    /// </summary>
    void CallPaymentProvider(Action<ISimplePaymentProvider> paymentFunction, SmartlinkLiteReturnData.SmartLinkLiteActionType actionType)
    {
      try
      {
        LogEventLevel logLevel = LogEventLevel.Info;

        // Debug logging raises the provider's verbosity from Info to Debug.
        if (EnableDebugLogging)
        {
          logLevel = LogEventLevel.Debug;
        }

        ISimplePaymentProvider provider = new SimplePaymentProvider(TerminalIPAddress, TerminalPort, logLevel);

        // Handlers are attached before paymentFunction sends anything, so every log, print and
        // response event raised for the request reaches this controller.
        provider.OnLog += Provider_OnLog;
        provider.OnPrint += Provider_OnPrint;
        provider.OnResponse += Provider_OnResponse;

        paymentFunction(provider);
      }
      catch (Exception ex)
      {
        // log the exception and it's inner exceptions
        this.LogAdd(ex);

        string message = string.Format("An unexpected error occurred.{0}" +
            "See the Ibis eftpos log '{1}' for more details.{0}" +
            "Check all your EFTPOS connections and try again.{0}",
            Environment.NewLine, this.LogFileName);

        // Each action type has its own open form, so a failure has to end the matching one or its
        // ShowDialog call would never return.
        switch (actionType)
        {
          case SmartlinkLiteReturnData.SmartLinkLiteActionType.PurchaseRefund:

            MessageBox.Show(null, message, "Unexpected error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Setting DialogResult on a form shown with ShowDialog closes it and resumes
            // DoTransaction. Here the EftposStatus set earlier is left unchanged.
            _PurchaseRefundForm.DialogResult = DialogResult.Cancel;

            break;

          case SmartlinkLiteReturnData.SmartLinkLiteActionType.SimpleAction:

            MessageBox.Show(null, message, "Unexpected error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // The simple action form closes with OK even on error. DoTransaction then decides
            // success from EftposStatus, not from the dialog result.
            _SimpleActionForm.DialogResult = DialogResult.OK;

            break;

          case SmartlinkLiteReturnData.SmartLinkLiteActionType.Recovery:

            _EftposAction.Message = "EFTPOS communication problem";

            // BeginInvoke runs the update on the form's own UI thread instead of the calling
            // thread.
            _RecoverTransactionForm.BeginInvoke(new BasicDelegate(this.UpdateRecoverTransactionForm));

            MessageBox.Show(null, message, "Communication Problem", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            break;

          default:
            // Unknown and any other action type are rethrown from inside the catch block.
            throw new Exception(string.Format("ActionType '{0}' not handled)", actionType.ToString()));
        }
      }
    }

    /// <summary>
    /// Handles each reply from the provider. The raw response is wrapped in
    /// SmartlinkLiteReturnData, and the ActionType it reports picks the handler.
    /// </summary>
    void Provider_OnResponse(object sender, ResponseEventArgs e)
    {
      // When DebugAction equals 2002, the process logs, shows a message and exits before the
      // response is processed.
      if (this.DebugAction == 2002)
      {
        this.LogAdd("EFTPOS debug action 2002 - 'ExitBeforeReturn'", false);
        MessageBox.Show("EFTPOS debug action 2002 - 'ExitBeforeReturn'");
        Environment.Exit(0);
      }

      SmartlinkLiteReturnData returnData = new SmartlinkLiteReturnData(e.Response);

      switch (returnData.ActionType)
      {

        case SmartlinkLiteReturnData.SmartLinkLiteActionType.PurchaseRefund:

          this.PurchaseRefundResponse(returnData);

          // PurchaseRefundResponse has already set the status. Success and Cancelled both close
          // the form. A Cancelled status then makes DoTransaction open recovery, while Failed
          // keeps the form open to show the feedback.
          switch (_EftposAction.EftposStatus)
          {
            case EftposAction.eStatus.Success:
              _PurchaseRefundForm.DialogResult = DialogResult.OK;
              break;

            case EftposAction.eStatus.Cancelled:
              this.LogAdd("ProcessExecResult: Setting DialogResult=OK to close form", false);
              _PurchaseRefundForm.DialogResult = DialogResult.OK;
              break;

            case EftposAction.eStatus.Failed:
              // Marshalled to the form's thread, where the feedback is shown and the controls are
              // enabled again.
              _PurchaseRefundForm.BeginInvoke(new BasicDelegate(this.UpdatePurchaseRefundForm));
              break;
          }

          break;

        case SmartlinkLiteReturnData.SmartLinkLiteActionType.SimpleAction:

          //Process the response as normal
          this.SimpleActionResponse(returnData);

          break;

        case SmartlinkLiteReturnData.SmartLinkLiteActionType.Recovery:

          //Recovery uses the same response method as Purchase/Refund
          this.PurchaseRefundResponse(returnData);

          // IsResultOK tells whether the pinpad replied properly. The transaction outcome itself
          // is already in _EftposAction from PurchaseRefundResponse.
          if (returnData.IsResultOK)
          {
            //feedback text set in PurchaseRefundResponse
            _EftposAction.Message = LastPurchaseRefundFeedback;

            _RecoverTransactionForm.BeginInvoke(new BasicDelegate(this.UpdateRecoverTransactionForm));
          }
          else
          {
            //Problem with the pinpad
            string message = string.Format("There were problems communicating with the EFTPOS hardware{0}" +
            "See the Ibis eftpos log '{1}' for more details.{0}" +
            "Check all your EFTPOS connections and try again.{0}",
            Environment.NewLine, this.LogFileName);

            _EftposAction.Message = message;

            _RecoverTransactionForm.BeginInvoke(new BasicDelegate(this.UpdateRecoverTransactionForm));
          }

          break;

        default:
          throw new Exception(string.Format("ActionType '{0}' not handled)", returnData.ActionType.ToString()));

        // A C# switch matches by value, not by position, so Unknown lands here and not in the
        // default case above. No form is closed.
        case SmartlinkLiteReturnData.SmartLinkLiteActionType.Unknown:
          //Ignore - allow the transaction to timeout
          break;
      }
    }

    /// <summary>
    /// Prints any receipt first; a print failure marks the action Failed and closes the form before
    /// the reply is examined. Otherwise FunctionValue chooses the handling, and every path except a
    /// good Terminal.GetStatus closes the simple action form.
    /// </summary>
    void SimpleActionResponse(SmartlinkLiteReturnData response)
    {
      //Print the receipt
      string errReceipt = "";
      //Will return true if there is no receipt
      if (!this.PrintReceiptNow(response.ReceiptText, out errReceipt))
      {
        _EftposAction.Message = errReceipt;

        _EftposAction.EftposStatus = EftposAction.eStatus.Failed;

        _SimpleActionForm.DialogResult = DialogResult.OK;
        return;
      }

      //Process the response
      string errMessage = "";

      switch (response.FunctionValue)
      {
        // HasLoggedOn is cleared first, so any result other than OK plus OkAccepted leaves it
        // false.
        case "Acquirer.Logon":
          this.HasLoggedOn = false;

          if (response.IsResultOK && response.TransactionResultValue == TransactionResult.OkAccepted)
          {
            this.HasLoggedOn = true;
            _EftposAction.EftposStatus = EftposAction.eStatus.Success;
          }
          else
          {
            errMessage = string.Format("Could not logon.{0}" +
            "See the Ibis eftpos log '{1}' for more details.{0}" +
            "Result : {2}{0}" +
            "Additional Info:{3}", Environment.NewLine, this.LogFileName, response.ResultValue, response.ResultText);

            this.LogAdd(errMessage, true);

            _EftposAction.Message = errMessage;
          }

          _SimpleActionForm.DialogResult = DialogResult.OK;

          break;

        // Setup runs as two steps: a good GetStatus reply sends Logon through a new provider, and
        // that reply later arrives as Acquirer.Logon and closes the form.
        case "Terminal.GetStatus":

          if (response.IsResultOK)
          {
            //Logon and return modal
            this.CallPaymentProvider((provider) => provider.Logon(VersionInfo), response.ActionType);
            // Returns without closing the form so it stays open until the Logon reply arrives.
            return;
          }
          else
          {
            errMessage = string.Format("The eftpos pinpad could not be reached or is not functioning correctly.{0}" +
            "See the Ibis eftpos log '{1}' for more details.{0}" +
            "Result : {2}{0}" +
            "Additional Info:{3}{0}" +
            "Check the IP Address is correct in your Local Settings and all connections", Environment.NewLine, this.LogFileName, response.ResultValue, response.ResultText);

            this.LogAdd(errMessage, false);
            _EftposAction.Message = errMessage;
            this.HasLoggedOn = false;
          }

          _SimpleActionForm.DialogResult = DialogResult.OK;

          break;

        //SettlementCutover etc
        default:

          // Any other function, settlement replies included, succeeds or fails on IsResultOK
          // alone.
          if (response.IsResultOK)
          {
            _EftposAction.EftposStatus = EftposAction.eStatus.Success;
          }
          else
          {
            //Something went wrong with the simple action command
            _EftposAction.EftposStatus = EftposAction.eStatus.Failed;

            errMessage = string.Format("Function failed.{0}" +
              "See the Ibis eftpos log '{1}' for more details.{0}" +
              "Result : {2}{0}" +
              "Additional Info:{3}", Environment.NewLine, this.LogFileName, response.ResultValue, response.ResultText);

            _EftposAction.Message = errMessage;
          }

          _SimpleActionForm.DialogResult = DialogResult.OK;

          break;
      }
    }

    /// <summary>
    /// Returns true when there is nothing to print or printing succeeded. It returns false, with a
    /// user message in err, only when PrintReceipt throws.
    /// </summary>
    bool PrintReceiptNow(string receiptText, out string err)
    {
      err = "";

      if (string.IsNullOrWhiteSpace(receiptText))
        return true;

      try
      {
        // Line feeds become CRLF; for example "A\nB" becomes "A\r\nB" and then "A\r\nB\r\n\r\n"
        // after the next line.
        receiptText = receiptText.Replace("\n", "\r\n");
        receiptText += "\r\n\r\n";	//add line feeds for paper cut

        //WITH SIG will appear on a transaction that needs to be signed.
        _EftposAction.IsSignedReceipt = receiptText.Contains("WITH SIG");

        this.PrintReceipt(receiptText);

        return true;
      }
      catch (Exception ex)
      {
        err = string.Format("An unexpected error occured when printing a receipt." + Environment.NewLine +
          "See the Ibis eftpos log '{0}' for more details.", this.LogFileName);

        this.LogAdd(string.Format("Error printing from SimpleActionResponse." +
          "Printer : '{0}'" + Environment.NewLine +
          "{1}",
          this.Settings.ReceiptPrinterName, ex.GetBaseException().Message), true);

        return false;
      }
    }

    /// <summary>
    /// Shared by purchase, refund and recovery replies. It prints the receipt once, or twice when
    /// PrintDuplicateEftposReceipt is set, then maps the result to EftposStatus and InTransaction
    /// and saves. The second print overwrites errReceipt and the OK flag.
    /// </summary>
    void PurchaseRefundResponse(SmartlinkLiteReturnData response)
    {
      //Print the receipt
      string errReceipt = "";
      
      //Will return true if there is no receipt
      bool OK = this.PrintReceiptNow(response.ReceiptText, out errReceipt);
      //print second receipt if setting is on
      if (OK && Settings.PrintDuplicateEftposReceipt)
        OK = this.PrintReceiptNow(response.ReceiptText, out errReceipt);

      //Process the response    
      LastPurchaseRefundFeedback = "";

      if (response.IsResultOK)
      {
        if (response.TransactionResultValue == TransactionResult.OkAccepted)
        {
          // The reference check is case-insensitive: a requested IbisTxnRef of "AB12" matches a
          // PosReferenceID of "ab12".
          if (response.ActionType == SmartlinkLiteReturnData.SmartLinkLiteActionType.Recovery 
            && _EftposAction.IbisTxnRef.ToLower() != response.PosReferenceID.ToLower()) //IbisTxnRef is what we requested in the Recovery, PosReferenceID is what we got from the Journal/GetReceipt
          {
            //This is when we go to GetReceipt on the Journal, the PosRefID of the last transaction does not match the expected transaction (the (IbisTxnRef), so it must have failed or not happened at all
            //OR another EFTPOS transaction was performed in between and the PosRefIde of this transaction is no longer available.
            LastPurchaseRefundFeedback = "The transaction failed and was not processed.";
            this.LogAdd(LastPurchaseRefundFeedback, true);

            _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
            _EftposAction.InTransaction = false;

            // This early return skips the print-error suffix added at the end of the method.
            this.SaveTransaction();//update the reference number (refno)
            return;
          }

          this.LogAdd(string.Format("Provider_OnResponse OKAccepted for :{0} ", response.FunctionValue));

          // Success is set for any OkAccepted reply. The switch below also records card details,
          // but only for the listed functions.
          _EftposAction.EftposStatus = EftposAction.eStatus.Success;
          
          //Is a Journal.GetTerm or a successful transaction function
          switch (response.FunctionValue)
          {
            case "Journal.GetTransResult":
            case "Card.Purchase":
            case "Card.PurchasePlusCash":
            case "Card.CashAdvance":
            case "Card.Refund":

              //Transaction OK - store the PosRefId
              _EftposAction.CardType = response.CardType;
              // Stored as terminal and acquirer references joined by a colon, for example "T1" and
              // "A9" give "T1:A9".
              _EftposAction.ProviderTxnRef = string.Format("{0}:{1}", response.TerminalRef, response.AcquirerRef);
              _EftposAction.EftposStatus = EftposAction.eStatus.Success;
              
              break;
          }

        }
        else if (response.TransactionResultValue == TransactionResult.Cancelled)
        {
          LastPurchaseRefundFeedback = "The transaction was cancelled before it was completed.";
          this.LogAdd(LastPurchaseRefundFeedback, true);

          // A definite refusal clears InTransaction, so no recovery is needed for this
          // transaction.
          _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
          _EftposAction.InTransaction = false;
        }
        else if (response.TransactionResultValue == TransactionResult.OkDeclined)
        {
          LastPurchaseRefundFeedback = "The card was declined by the EFTPOS provider.";
          this.LogAdd(LastPurchaseRefundFeedback, true);

          _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
          _EftposAction.InTransaction = false;
        }
        else if (response.TransactionResultValue == TransactionResult.OkUnavailable)
        {
          LastPurchaseRefundFeedback = "Problem with the up-stream EFTPOS.Transaction could not be made.";
          this.LogAdd(LastPurchaseRefundFeedback, true);

          _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
          _EftposAction.InTransaction = false;
        }
        else if (response.TransactionResultValue == TransactionResult.Failed)
        {
          LastPurchaseRefundFeedback = "The Transaction failed.";
          this.LogAdd(LastPurchaseRefundFeedback, true);

          _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
          _EftposAction.InTransaction = false;
        }
        else
        {
          // An unrecognised result is treated as indeterminate. Cancelled with InTransaction still
          // true sends DoTransaction into recovery once the form closes.
          LastPurchaseRefundFeedback = "The EFTPOS result returned is unknown and not handled by WelraRix.";
          this.LogAdd(LastPurchaseRefundFeedback, true);
          _EftposAction.EftposStatus = EftposAction.eStatus.Cancelled;
          _EftposAction.InTransaction = true;
        }
      }
      else
      {
         // No usable reply from the pinpad, so whether money moved is unknown. The status is
         // handled like the unknown case above.
         LastPurchaseRefundFeedback = "Problem with the Smartlink Lite pinpad." +
          "The transaction is indeterminate";

         this.LogAdd(LastPurchaseRefundFeedback, true);

         _EftposAction.EftposStatus = EftposAction.eStatus.Cancelled;
         _EftposAction.InTransaction = true;
      }

      // Saves the status set by whichever branch ran; the print-error suffix below is added only
      // afterwards.
      this.SaveTransaction();

      //Print an error if required
      if (!OK)
      {
        LastPurchaseRefundFeedback += " PRINT ERROR.See log.";
      }
    }

    /// <summary>
    /// Runs on the purchase form's thread through BeginInvoke. It shows the latest feedback and
    /// enables the controls again.
    /// </summary>
    void UpdatePurchaseRefundForm()
    {
      _PurchaseRefundForm.ConfigureResetTimer();
      _PurchaseRefundForm.FeedbackText = LastPurchaseRefundFeedback;
      _PurchaseRefundForm.ControlsEnabled = true;
    }

    void UpdateRecoverTransactionForm()
    {
      _RecoverTransactionForm.UpdateDisplay(this._EftposAction);
    }

    private void Provider_OnLog(object sender, LogEventArgs e)
    {
      this.LogAdd(string.Format("Smartlink Lite LogLevel:{0} Text:{1}", e.Level, e.Text), false);
    }

    /// <summary>
    /// Receipts pushed by the provider are printed as given, without the line-ending changes made
    /// by PrintReceiptNow. Only the CashOutSigned receipt type marks the receipt as signed.
    /// </summary>
    private void Provider_OnPrint(object sender, PrintEventArgs e)
    {
      _EftposAction.IsSignedReceipt = (e.ReceiptType == ReceiptType.CashOutSigned);

      this.PrintReceipt(e.Text);
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Sets the transaction reference, then sends one asynchronous request for the chosen action.
    /// Each reply comes back through Provider_OnResponse as a SimpleAction; any action not listed
    /// sends nothing.
    /// </summary>
    public override void ExecuteSimpleAction()
    {
      this.SetIbisTxnRef();

      switch (_EftposAction.ActionToDo)
      {
        //Reconciliation
        case EftposAction.eAction.SettlementCutover:
          this.CallPaymentProvider((provider) =>
          {
            MessageObject request = provider.CreateRequest("Acquirer.Settlement.Cutover", null);
            this.LogAdd("Beginning SettlementCutover");
            provider.ProcessRequestAsync(request);
          }, SmartlinkLiteReturnData.SmartLinkLiteActionType.SimpleAction);
          break;

        //Reconciliation
        case EftposAction.eAction.SettlementInquiry:
          this.CallPaymentProvider((provider) =>
          {
            MessageObject request = provider.CreateRequest("Acquirer.Settlement.Inquiry", null);
            this.LogAdd("Beginning SettlementInquiry");
            provider.ProcessRequestAsync(request);
          }, SmartlinkLiteReturnData.SmartLinkLiteActionType.SimpleAction);
          break;

        //Print again
        case EftposAction.eAction.ReprintReceipt:
          this.CallPaymentProvider((provider) =>
          {
            this.LogAdd("Beginning ReprintReceipt");
            provider.ReprintReceipt();
          }, SmartlinkLiteReturnData.SmartLinkLiteActionType.SimpleAction);
          break;

        case EftposAction.eAction.Setup:

          this.CallPaymentProvider((provider) =>
          {
            //Logon occurs in Provider_OnResponse
            MessageObject request = provider.CreateRequest("Terminal.GetStatus", null);
            // Asks for the terminal's own status; the chained Logon happens in
            // SimpleActionResponse.
            request[MessageField.StatusType] = StatusType.Terminal;

            this.LogAdd("Beginning GetStatus");
            provider.ProcessRequestAsync(request);
          }, SmartlinkLiteReturnData.SmartLinkLiteActionType.SimpleAction);

          break;
      }
    }

    /// <summary>
    /// Status is set to Cancelled before the form is shown, so it stays Cancelled unless a recovery
    /// reply changes it.
    /// </summary>
    public override void RecoverTransaction()
    {
      _EftposAction.EftposStatus = EftposAction.eStatus.Cancelled;

      _RecoverTransactionForm = new RecoverTransactionForm(this, _EftposAction, false);

      DialogResult diagRes = _RecoverTransactionForm.ShowDialog();

      _RecoverTransactionForm.Dispose();

      _RecoverTransactionForm = null;

      // Unless the recovery form returned Abort, an open purchase/refund form is closed with OK.
      if (diagRes != DialogResult.Abort)
        if (_PurchaseRefundForm != null)
          _PurchaseRefundForm.DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Loads the last saved transaction so that _EftposAction.IbisTxnRef names the transaction in
    /// doubt. The journal is then asked for that reference, and the Recovery branch compares the
    /// returned PosReferenceID with it.
    /// </summary>
    public override void ExecuteRecovery(bool runInitialiseNow = false)
    {
      base.LoadLastTransaction();

      this.CallPaymentProvider((provider) =>
      {
        //This will return the result of the reference number
        MessageObject request = provider.CreateRequest("Journal.GetTransResult", _EftposAction.IbisTxnRef);
        
        this.LogAdd("Beginning GetTransResult");

          provider.ProcessRequestAsync(request);
      }, SmartlinkLiteReturnData.SmartLinkLiteActionType.Recovery);
    }

    public override string VersionInfo
    {
      get
      {
        return "IBIS-SLL-" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
      }
    }

    /// <summary>
    /// Dispatches on ActionToDo. Some actions are settled here without contacting the terminal; the
    /// others block in a modal form until a response handler or cancel sets its DialogResult. The
    /// outcome is copied back into the caller's eftposAction at the end.
    /// </summary>
    public override void DoTransaction(EftposAction eftposAction)
    {
      base.DoTransaction(eftposAction);

      this._Message = "";

      switch (_EftposAction.ActionToDo)
      {
        case EftposAction.eAction.LogOn:

          // Marked successful without contacting the terminal; the pinpad logon itself is sent
          // during Setup.
          _EftposAction.EftposStatus = EftposAction.eStatus.Success;

          break;

        case EftposAction.eAction.GetTerms:
        case EftposAction.eAction.SettlementEnquiry:
        case EftposAction.eAction.TestConnection:

          this.LogAdd(string.Format("Skipped {0} - not supported by SmartLink Lite", _EftposAction.ActionToDo.ToString()));
          
          _EftposAction.EftposStatus = EftposAction.eStatus.Success;

          break;

        case EftposAction.eAction.SettlementCutover:
        case EftposAction.eAction.SettlementInquiry:
        case EftposAction.eAction.Setup:
        case EftposAction.eAction.ReprintReceipt:
                    
          //  Performed within the 'Simple Action' form

          _SimpleActionForm = new SimpleActionForm(this, _EftposAction);
          
          _SimpleActionForm.ShowDialog();
          _SimpleActionForm.Dispose();

          // LastMessage supplies the error detail shown when the simple action did not succeed.
          if (_EftposAction.EftposStatus != EftposAction.eStatus.Success)
            MessageBox.Show("The EFTPOS Action could not be completed because of the following errors:\r\n\r\n" + this.LastMessage, "EFTPOS error", MessageBoxButtons.OK, MessageBoxIcon.Error);
          
          break;

        case EftposAction.eAction.Refund:
        case EftposAction.eAction.Cashout:
        case EftposAction.eAction.Payment:

          //  Performed within the 'Purchase/Refund' form

          _PurchaseRefundForm = new PurchaseRefundForm(this, _EftposAction);
          Cursor.Current = Cursors.Default;
          
          _PurchaseRefundForm.ShowDialog();

          this.LogAdd("DoTransaction: Finished ShowDialog, about to call Dispose");

          _PurchaseRefundForm.Dispose();

          this.LogAdd("DoTransaction: form exited");

          //No feedback received from SmartLink Lite - go to Recovery
         if (_EftposAction.EftposStatus == EftposAction.eStatus.Cancelled)
         {
           this.LogAdd("DoTransaction: entering recover transaction after eftpos screen shown");
           //enter the recovery screen
           this.RecoverTransaction();
         }

          break;
        default:
          // Unsupported actions throw before the copy-back below, so the caller's object is left
          // unchanged.
          throw new ArgumentException(string.Format("ActionToDo: {0} not implemented or incorrect value passed", _EftposAction.ToString()));
      }

      //Copy properties from the 'this._EftposAction' object to 'eftposAction'
      this.CopyPropertiesFrom(eftposAction, _EftposAction);

      // When DebugAction equals 3003, the process logs, shows a message and exits after the
      // copy-back but before the final log line.
      if (this.DebugAction == 3003)
      {
        this.LogAdd("EFTPOS debug action 3003 - 'ExitBeforeCommit'", false);
        MessageBox.Show("EFTPOS debug action 3003 - 'ExitBeforeCommit'");
        Environment.Exit(0);
      }

      this.LogAdd("DoTransaction: exiting succesful=" + _EftposAction.EftposStatus.ToString());
    }

    /// <summary>
    /// Builds a reprint request with zero amounts and runs it through DoTransaction, which shows
    /// the simple action form.
    /// </summary>
    private void PrintDuplicateReceipt()
    {
      EftposAction action = new EftposAction(EftposAction.eAction.ReprintReceipt, 0, 0);
      this.DoTransaction(action);
    }

    /// <summary>
    /// Amounts are converted to whole cents with their sign removed. For example, a payment of
    /// 12.50 with 20.00 cash gives 1250 and 2000, so 3250 in total.
    /// </summary>
    public override void ExecutePurchaseRefund()
    {
      //Process payment or refund
      uint amountCashOut = (uint)Math.Abs(_EftposAction.AmountCashout * 100);
      uint amountPayment = (uint)Math.Abs(_EftposAction.AmountPayment * 100);
      int amountTotal = (int)(amountPayment + amountCashOut);

      // A zero total sends nothing, so no response handler runs for this call.
      if (amountTotal == 0)
      {
        this.LogAdd(new Exception("A transaction cannot be performed for $0"));
        return;
      }

      // Saved as Cancelled with InTransaction set before any request is sent, so the stored record
      // shows an unfinished transaction until a reply replaces it.
      _EftposAction.EftposStatus = EftposAction.eStatus.Cancelled;

      _EftposAction.InTransaction = true;

      this.SaveTransaction();//reference no update, datetime update, mark as in transaction

      switch (_EftposAction.ActionToDo)
      {
        case EftposAction.eAction.Cashout:
          
          this.CallPaymentProvider((provider) =>
          {
            MessageObject request = provider.CreateRequest("Card.CashAdvance", _EftposAction.IbisTxnRef);
            request[MessageField.AmountTotal] = amountTotal.ToString();//total of what's payed for plus the cash
            request[MessageField.AmountCash] = amountCashOut.ToString();

            this.LogAdd("Beginning CashAdvance");
            provider.ProcessRequestAsync(request);
          }, SmartlinkLiteReturnData.SmartLinkLiteActionType.PurchaseRefund);

          break;

        case EftposAction.eAction.Payment:

          // A payment that includes cash is sent as PurchasePlusCash; otherwise as a plain
          // Purchase with a cash amount of 0.
          if (amountCashOut > 0)
          {
            this.CallPaymentProvider((provider) =>
            {
              MessageObject request = provider.CreateRequest("Card.PurchasePlusCash", _EftposAction.IbisTxnRef);
              request[MessageField.AmountTotal] = amountTotal.ToString();
              request[MessageField.AmountCash] = amountCashOut.ToString();

              this.LogAdd("Beginning PurchasePlusCash");
              provider.ProcessRequestAsync(request);
            }, SmartlinkLiteReturnData.SmartLinkLiteActionType.PurchaseRefund);
          }
          else
          {
            this.CallPaymentProvider((provider) =>
            {
              MessageObject request = provider.CreateRequest("Card.Purchase", _EftposAction.IbisTxnRef);
              request[MessageField.AmountTotal] = amountTotal.ToString();
              request[MessageField.AmountCash] = amountCashOut.ToString();

              this.LogAdd("Beginning Purchase");
              provider.ProcessRequestAsync(request);
            }, SmartlinkLiteReturnData.SmartLinkLiteActionType.PurchaseRefund);
          }

          break;

        case EftposAction.eAction.Refund:

          this.CallPaymentProvider((provider) =>
          {
            MessageObject request = provider.CreateRequest("Card.Refund", _EftposAction.IbisTxnRef);
            request[MessageField.AmountTotal] = amountTotal.ToString();
            request[MessageField.AmountCash] = amountCashOut.ToString();

            this.LogAdd("Beginning Refund");
            provider.ProcessRequestAsync(request);
          }, SmartlinkLiteReturnData.SmartLinkLiteActionType.PurchaseRefund);

          break;

        default:
          throw new Exception(string.Format("{0} is not a valid action type for method DoPurchaseRefund", _EftposAction.ActionToDo));
      }
    }

    /// <summary>
    /// Sends nothing to the terminal. It marks the action Cancelled and goes straight to the
    /// recovery form to find out what actually happened.
    /// </summary>
    public override void CancelPurchaseRefund()
    {
      this.LogAdd("CancelPurchaseRefund: Reset clicked by user", true);

      _EftposAction.EftposStatus = EftposAction.eStatus.Cancelled;

      this.RecoverTransaction();
    }

    public override void CancelSimpleAction()
    {
      this.LogAdd("CancelSimpleAction: Cancelled by user", true);
      // Closing with Cancel leaves EftposStatus unchanged, so DoTransaction reports on whatever
      // status was last set.
      _SimpleActionForm.DialogResult = DialogResult.Cancel;
    }

    #endregion
  }
}
