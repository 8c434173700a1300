// Stand-in for the Smartpay pinpad, a device that can't be had here. It listens on 127.0.0.1 only
// and answers each request from the request itself and the next queued outcome (accept when none is queued).
using Smartpay.Eftpos;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Pinpad
{
  public class Terminal
  {
    #region Fields

    public const string TerminalRef = "T1234567";

    readonly TcpListener listener;
    MessageObject lastTransaction;
    int acquirerRef, purchaseCount, purchaseCents, refundCount, refundCents;

    // outcomes for the coming requests, one a request in order
    public readonly ConcurrentQueue<string> Outcomes = new ConcurrentQueue<string>();
    public readonly List<MessageObject> Requests = new List<MessageObject>();

    static readonly Dictionary<string, string> CardResults = new Dictionary<string, string>
    {
      { "accept", TransactionResult.OkAccepted }, { "sign", TransactionResult.OkAccepted },
      { "decline", TransactionResult.OkDeclined }, { "cancel", TransactionResult.Cancelled },
      { "unavailable", TransactionResult.OkUnavailable }, { "failed", TransactionResult.Failed }
    };

    #endregion

    public Terminal(int port)
    {
      this.listener = new TcpListener(IPAddress.Loopback, port);
      this.listener.Start();
      new Thread(this.Listen) { IsBackground = true }.Start();
    }

    public int Port
    {
      get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
    }

    static void Main(string[] args)
    {
      Terminal terminal = new Terminal(int.Parse(args[0]));
      Console.WriteLine("Pinpad stand-in on 127.0.0.1:{0}. Type the outcome of the next request: accept, sign, decline, cancel, unavailable, failed, error, lost or ignore.", terminal.Port);

      string line;
      while ((line = Console.ReadLine()) != null)
        if (line.Trim() != "")
          terminal.Outcomes.Enqueue(line.Trim());

      Thread.Sleep(Timeout.Infinite);
    }

    #region Private Methods

    void Listen()
    {
      while (true)
      {
        try
        {
          using (TcpClient client = this.listener.AcceptTcpClient())
          {
            MessageObject request = MessageObject.Read(new StreamReader(client.GetStream()));
            string outcome;

            if (request == null)
              continue;
            if (!this.Outcomes.TryDequeue(out outcome))
              outcome = "accept";

            lock (this.Requests)
              this.Requests.Add(request);
            Console.WriteLine("{0} {1} {2}: {3}", request[MessageField.Function], request[MessageField.AmountTotal], request[MessageField.AmountCash], outcome);

            StreamWriter writer = new StreamWriter(client.GetStream());
            foreach (MessageObject message in this.Answer(request, outcome))
              message.Write(writer);
          }
        }
        catch (IOException ex)
        {
          Console.WriteLine(ex.Message);
        }
      }
    }

    IEnumerable<MessageObject> Answer(MessageObject request, string outcome)
    {
      string function = request[MessageField.Function];
      MessageObject answer = new MessageObject();
      answer[MessageField.Function] = function;
      answer[MessageField.ReferenceId] = request[MessageField.ReferenceId];
      answer[MessageField.Result] = Result.Ok;
      answer[MessageField.TransactionResult] = TransactionResult.OkAccepted;

      if (outcome == "ignore")
        yield break;

      // error: the pinpad answers not OK, whatever was asked
      switch (outcome == "error" ? "" : function)
      {
        case "Terminal.GetStatus":
          break;

        case "Acquirer.Logon":
          if (outcome == "decline")
            answer[MessageField.TransactionResult] = TransactionResult.OkDeclined;
          break;

        case "Card.Purchase":
        case "Card.PurchasePlusCash":
        case "Card.CashAdvance":
        case "Card.Refund":
          int total = int.Parse(request[MessageField.AmountTotal]);
          string result;
          if (!CardResults.TryGetValue(outcome, out result))
            result = TransactionResult.OkAccepted;

          answer[MessageField.TransactionResult] = result;
          answer[MessageField.AmountTotal] = request[MessageField.AmountTotal];
          answer[MessageField.AmountCash] = request[MessageField.AmountCash];
          answer[MessageField.CardType] = "VISA";
          answer[MessageField.TerminalRef] = TerminalRef;
          answer[MessageField.AcquirerRef] = (++this.acquirerRef).ToString("D6");
          answer[MessageField.Receipt] = string.Format("SMARTPAY TEST PINPAD\n{0}\nTOTAL ${1:0.00}\nCASH ${2:0.00}\n{3}",
            function, total / 100m, int.Parse(request[MessageField.AmountCash] ?? "0") / 100m, result);

          if (outcome == "sign")
          {
            answer[MessageField.Receipt] += "\nWITH SIG";

            MessageObject print = new MessageObject();
            print[MessageField.ReceiptType] = ReceiptType.CashOutSigned.ToString();
            print[MessageField.Receipt] = answer[MessageField.Receipt] + "\n\nSIGNATURE ________________";
            yield return print;
          }

          if (result == TransactionResult.OkAccepted && function == "Card.Refund")
          {
            this.refundCount++;
            this.refundCents += total;
          }
          else if (result == TransactionResult.OkAccepted)
          {
            this.purchaseCount++;
            this.purchaseCents += total;
          }

          this.lastTransaction = answer;
          break;

        case "Journal.GetTransResult":
          if (this.lastTransaction == null)
          {
            answer[MessageField.Result] = "NO-TRANSACTION";
            answer[MessageField.ResultText] = "The journal is empty";
            break;
          }

          answer = this.lastTransaction;
          answer[MessageField.Function] = function;
          break;

        case "Journal.ReprintReceipt":
          answer[MessageField.Receipt] = this.lastTransaction == null ? null : this.lastTransaction[MessageField.Receipt];
          break;

        case "Acquirer.Settlement.Inquiry":
        case "Acquirer.Settlement.Cutover":
          answer[MessageField.Receipt] = string.Format("SMARTPAY TEST PINPAD\n{0}\nPURCHASES {1} ${2:0.00}\nREFUNDS {3} ${4:0.00}",
            function, this.purchaseCount, this.purchaseCents / 100m, this.refundCount, this.refundCents / 100m);

          if (function == "Acquirer.Settlement.Cutover")
            this.purchaseCount = this.purchaseCents = this.refundCount = this.refundCents = 0;
          break;

        default:
          answer[MessageField.Result] = "ERROR";
          answer[MessageField.ResultText] = string.Format("The pinpad could not do {0}", function);
          break;
      }

      if (outcome != "lost")
        yield return answer;
    }

    #endregion
  }
}
