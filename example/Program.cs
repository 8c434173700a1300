/*
 * Reads the program's settings, builds the settings object and the controller from them, then does
 * one of two things. With "Recover" as the first argument it recovers the last transaction.
 * Otherwise it runs one action taken from the command line and prints the outcome. The using block
 * disposes the controller, and so its dialogs, on either path.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.SmartlinkLite;

namespace WelraRix.Eftpos.Example
{
  /// <summary>
  /// The point-of-sale program's part: Example.exe ACTION [PAYMENT [CASHOUT]], or Example.exe Recover.
  /// </summary>
  static class Program
  {
    [STAThread]
    static void Main(string[] args)
    {
      NameValueCollection config = ConfigurationManager.AppSettings;
      SettingsObj settings = new SettingsObj
      {
        ReceiptPrinterName = config["ReceiptPrinterName"],
        PrintDuplicateEftposReceipt = bool.Parse(config["PrintDuplicateEftposReceipt"])
      };

      // Each config key read here must be present and well formed, or the matching Parse call
      // throws before any transaction starts.
      using (SmartlinkLiteController controller = new SmartlinkLiteController(settings, config["TerminalIPAddress"],
        int.Parse(config["TerminalPort"]), bool.Parse(config["EnableDebugLogging"])))
      {
        controller.DebugAction = int.Parse(config["DebugAction"]);

        if (args[0] == "Recover")
        {
          controller.RecoverTransaction();
          return;
        }

        // Enum.Parse is case-sensitive, so the first argument must spell an eAction member
        // exactly. For example, "Payment 12.50" gives AmountPayment 12.50 and AmountCashout 0.
        EftposAction action = new EftposAction((EftposAction.eAction)Enum.Parse(typeof(EftposAction.eAction), args[0]), Amount(args, 1), Amount(args, 2));
        controller.DoTransaction(action);

        Console.WriteLine("Status: {0}\nMessage: {1}\nCard type: {2}\nIbis reference: {3}\nProvider reference: {4}\nSigned receipt: {5}",
          action.EftposStatus, action.Message, action.CardType, action.IbisTxnRef, action.ProviderTxnRef, action.IsSignedReceipt);
      }
    }

    static decimal Amount(string[] args, int index)
    {
      // The invariant culture makes "12.50" parse the same on every machine. A missing argument
      // counts as 0.
      return args.Length > index ? decimal.Parse(args[index], CultureInfo.InvariantCulture) : 0;
    }
  }
}
