/*
 * Holds what every controller shares: the current action in _EftposAction, a log file and a
 * last-transaction file beside the executable, receipt printing and the dialogs. The constructor
 * reloads the saved transaction first, so RecoverTransaction can work on it. DoTransaction then
 * copies the caller's action and gives it a reference. The forms call the abstract Execute and
 * Cancel methods while they are shown. SaveTransaction writes selected properties of the current
 * action as name=value lines, and LoadLastTransaction reads them back by name.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WelraRix.Eftpos.Base
{
  public delegate void BasicDelegate();

  /// <summary>
  /// What every eftpos controller shares: the log, the last transaction, references, receipts and the dialogs.
  /// </summary>
  public abstract class EftposControllerBase : IDisposable
  {
    #region Fields

    /// <summary>
    /// The lock is static, so every controller in the process takes turns appending to the one log
    /// file.
    /// </summary>
    static readonly object LogLock = new object();
    /// <summary>
    /// Each name must be an EftposAction property. Message and IsSignedReceipt are left out, so
    /// they start empty or false after a reload.
    /// </summary>
    static readonly string[] SavedProperties = { "IbisTxnRef", "ActionToDo", "AmountPayment", "AmountCashout", "EftposStatus", "InTransaction", "CardType", "ProviderTxnRef" };
    /// <summary>
    /// This value is shared by all instances, so references stay strictly increasing within the
    /// process.
    /// </summary>
    static long LastIbisTxnRef;

    protected EftposAction _EftposAction;
    protected string _Message = "";
    protected PurchaseRefundForm _PurchaseRefundForm;
    protected SimpleActionForm _SimpleActionForm;
    protected RecoverTransactionForm _RecoverTransactionForm;

    #endregion

    #region Constructor

    protected EftposControllerBase(SettingsObj settings)
    {
      this.Settings = settings;

      //A transaction left in progress by a crash can be recovered
      this.LoadLastTransaction();
    }

    #endregion

    #region Properties

    public SettingsObj Settings { get; private set; }
    public int DebugAction { get; set; }
    public bool HasLoggedOn { get; set; }

    public string LogFileName
    {
      get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Eftpos.log"); }
    }

    string LastTransactionFileName
    {
      get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EftposLastTransaction.txt"); }
    }

    public string LastMessage
    {
      // Prefers the action's own message and falls back to the last text logged as an error.
      get { return string.IsNullOrEmpty(_EftposAction.Message) ? _Message : _EftposAction.Message; }
    }

    public abstract string VersionInfo { get; }

    #endregion

    #region Protected Methods

    protected void CopyPropertiesFrom(EftposAction target, EftposAction source)
    {
      // Copies every public property, IbisTxnRef included.
      foreach (PropertyInfo property in typeof(EftposAction).GetProperties())
        property.SetValue(target, property.GetValue(source));
    }

    protected void SetIbisTxnRef()
    {
      // Clock ticks normally win. If two calls fall in the same tick, say 1000, the second gets
      // 1001 instead.
      LastIbisTxnRef = Math.Max(DateTime.Now.Ticks, LastIbisTxnRef + 1);
      _EftposAction.IbisTxnRef = LastIbisTxnRef.ToString();
    }

    protected void SaveTransaction()
    {
      // Overwrites the whole file each time. The extra DateTime line has no matching property, so
      // loading skips it.
      File.WriteAllLines(this.LastTransactionFileName, SavedProperties
        .Select(name => string.Format(CultureInfo.InvariantCulture, "{0}={1}", name, typeof(EftposAction).GetProperty(name).GetValue(_EftposAction)))
        .Concat(new[] { string.Format("DateTime={0:s}", DateTime.Now) }));
    }

    protected void LoadLastTransaction()
    {
      // With no file, the current action becomes a Payment of 0 with status Failed.
      EftposAction action = new EftposAction(EftposAction.eAction.Payment, 0, 0);

      if (File.Exists(this.LastTransactionFileName))
      {
        foreach (string line in File.ReadAllLines(this.LastTransactionFileName))
        {
          // Splits only at the first '=', so a value that contains '=' stays whole.
          string[] parts = line.Split(new[] { '=' }, 2);
          PropertyInfo property = typeof(EftposAction).GetProperty(parts[0]);

          if (property != null)
            property.SetValue(action, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, parts[1])
              : Convert.ChangeType(parts[1], property.PropertyType, CultureInfo.InvariantCulture));
        }
      }

      _EftposAction = action;
    }

    protected void PrintReceipt(string text)
    {
      using (PrintDocument document = new PrintDocument())
      using (Font font = new Font(FontFamily.GenericMonospace, 9))
      {
        document.DocumentName = "EFTPOS receipt";
        document.PrinterSettings.PrinterName = this.Settings.ReceiptPrinterName;
        // Draws the text on one page, in 9-point monospace, from the top-left corner of the
        // margins.
        document.PrintPage += (sender, e) => e.Graphics.DrawString(text, font, Brushes.Black, e.MarginBounds.Location);
        document.Print();
      }

      this.LogAdd(string.Format("Printed a receipt on '{0}'", this.Settings.ReceiptPrinterName));
    }

    #endregion

    #region Public Methods

    public void LogAdd(string text, bool isError = false)
    {
      // Error text also becomes the fallback returned by LastMessage.
      if (isError)
        _Message = text;

      lock (LogLock)
        File.AppendAllText(this.LogFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}{3}", DateTime.Now, isError ? "ERROR " : "", text, Environment.NewLine));
    }

    public void LogAdd(Exception ex)
    {
      // Logs each exception in the inner chain as an error, so _Message ends up holding the
      // innermost message.
      for (Exception inner = ex; inner != null; inner = inner.InnerException)
        this.LogAdd(string.Format("{0}: {1}", inner.GetType().FullName, inner.Message), true);

      this.LogAdd(ex.StackTrace ?? "");
    }

    public virtual void DoTransaction(EftposAction eftposAction)
    {
      // Works on a new object, so the base copy leaves the caller's action as it was. The copy
      // overwrites the zero amounts given here.
      _EftposAction = new EftposAction(eftposAction.ActionToDo, 0, 0);
      this.CopyPropertiesFrom(_EftposAction, eftposAction);

      // A reference is assigned only when the incoming action has none.
      if (string.IsNullOrEmpty(_EftposAction.IbisTxnRef))
        this.SetIbisTxnRef();
    }

    public abstract void ExecutePurchaseRefund();
    public abstract void ExecuteSimpleAction();
    public abstract void ExecuteRecovery(bool runInitialiseNow = false);
    public abstract void RecoverTransaction();
    public abstract void CancelPurchaseRefund();
    public abstract void CancelSimpleAction();

    public void Dispose()
    {
      // Only the dialogs are disposed. Any that were never created are skipped.
      foreach (IDisposable form in new IDisposable[] { _PurchaseRefundForm, _SimpleActionForm, _RecoverTransactionForm })
        if (form != null)
          form.Dispose();
    }

    #endregion
  }
}
