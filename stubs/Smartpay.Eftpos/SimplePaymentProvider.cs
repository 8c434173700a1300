// Stand-in for the payment provider of the Smartpay SDK (Smartpay.Eftpos), which can't be had here.
// It talks to the terminal over TCP, one request a connection, in the format of MessageObject.
using Smartpay.Eftpos.Logging;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Smartpay.Eftpos.Logging
{
  public enum LogEventLevel { Debug, Info, Error }

  public class LogEventArgs : EventArgs
  {
    public LogEventLevel Level { get; set; }
    public string Text { get; set; }
  }
}

namespace Smartpay.Eftpos
{
  public class ResponseEventArgs : EventArgs
  {
    public MessageObject Response { get; set; }
  }

  public class PrintEventArgs : EventArgs
  {
    public string Text { get; set; }
    public ReceiptType ReceiptType { get; set; }
  }

  public interface ISimplePaymentProvider
  {
    event EventHandler<LogEventArgs> OnLog;
    event EventHandler<PrintEventArgs> OnPrint;
    event EventHandler<ResponseEventArgs> OnResponse;

    MessageObject CreateRequest(string function, string referenceId);
    void ProcessRequestAsync(MessageObject request);
    void Logon(string posVersion);
    void ReprintReceipt();
  }

  public class SimplePaymentProvider : ISimplePaymentProvider
  {
    #region Fields

    readonly string ipAddress;
    readonly int port;
    readonly LogEventLevel level;

    // the events are raised on the thread that made the provider
    readonly SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();

    public event EventHandler<LogEventArgs> OnLog;
    public event EventHandler<PrintEventArgs> OnPrint;
    public event EventHandler<ResponseEventArgs> OnResponse;

    #endregion

    public SimplePaymentProvider(string ipAddress, int port, LogEventLevel level)
    {
      this.ipAddress = ipAddress;
      this.port = port;
      this.level = level;
    }

    #region Public Methods

    public MessageObject CreateRequest(string function, string referenceId)
    {
      MessageObject request = new MessageObject();
      request[MessageField.Function] = function;
      request[MessageField.ReferenceId] = referenceId;
      return request;
    }

    /// <summary>
    /// Connects and sends the request at once (an unreachable terminal throws here),
    /// then waits for the print messages and the answer on a background thread.
    /// </summary>
    public void ProcessRequestAsync(MessageObject request)
    {
      this.Log(LogEventLevel.Info, string.Format("Sending {0} to {1}:{2}", request[MessageField.Function], this.ipAddress, this.port));

      TcpClient client = new TcpClient(this.ipAddress, this.port);

      this.Log(LogEventLevel.Debug, "Sent: " + request);
      request.Write(new StreamWriter(client.GetStream()));

      new Thread(() => this.Receive(client)) { IsBackground = true }.Start();
    }

    public void Logon(string posVersion)
    {
      MessageObject request = this.CreateRequest("Acquirer.Logon", null);
      request[MessageField.PosVersion] = posVersion;
      this.ProcessRequestAsync(request);
    }

    public void ReprintReceipt()
    {
      this.ProcessRequestAsync(this.CreateRequest("Journal.ReprintReceipt", null));
    }

    #endregion

    #region Private Methods

    void Receive(TcpClient client)
    {
      try
      {
        using (client)
        {
          StreamReader reader = new StreamReader(client.GetStream());
          MessageObject message;

          while ((message = MessageObject.Read(reader)) != null)
          {
            this.Log(LogEventLevel.Debug, "Received: " + message);

            ReceiptType receiptType;
            if (Enum.TryParse(message[MessageField.ReceiptType], out receiptType))
            {
              this.Raise(this.OnPrint, new PrintEventArgs { Text = message[MessageField.Receipt], ReceiptType = receiptType });
              continue;
            }

            this.Log(LogEventLevel.Info, string.Format("Answer to {0}: {1} {2}", message[MessageField.Function], message[MessageField.Result], message[MessageField.TransactionResult]));
            this.Raise(this.OnResponse, new ResponseEventArgs { Response = message });
            return;
          }

          this.Log(LogEventLevel.Error, "The terminal closed the connection without an answer");
        }
      }
      catch (Exception ex)
      {
        this.Log(LogEventLevel.Error, "The connection to the terminal failed: " + ex.Message);
      }
    }

    void Log(LogEventLevel messageLevel, string text)
    {
      if (messageLevel >= this.level)
        this.Raise(this.OnLog, new LogEventArgs { Level = messageLevel, Text = text });
    }

    void Raise<T>(EventHandler<T> handler, T args)
    {
      if (handler != null)
        this.context.Post(state => handler(this, args), null);
    }

    #endregion
  }
}
