// Stand-in for the messages of the Smartpay SDK (Smartpay.Eftpos), which can't be had here.
// Written from what the SmartLink Lite controller uses; the wire format is this stand-in's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Smartpay.Eftpos
{
  public enum MessageField
  {
    Function, ReferenceId, Result, ResultText, TransactionResult, StatusType, AmountTotal, AmountCash,
    Acquirer, AcquirerRef, TerminalRef, CardType, CardPan, AccountType, Receipt, PosVersion, ReceiptType
  }

  public enum ReceiptType { Customer, CashOutSigned }

  public static class Result
  {
    public const string Ok = "OK";
  }

  public static class TransactionResult
  {
    public const string OkAccepted = "OK-ACCEPTED";
    public const string OkDeclined = "OK-DECLINED";
    public const string OkUnavailable = "OK-UNAVAILABLE";
    public const string Cancelled = "CANCELLED";
    public const string Failed = "FAILED";
  }

  public static class StatusType
  {
    public const string Terminal = "TERMINAL";
  }

  /// <summary>
  /// A request, print message or answer: fields and their values.
  /// On the wire each field is a line 'Field=Value' and a blank line ends the message;
  /// a print message is one that has a ReceiptType.
  /// </summary>
  public class MessageObject
  {
    readonly Dictionary<MessageField, string> fields = new Dictionary<MessageField, string>();

    public string this[MessageField field]
    {
      get
      {
        string value;
        return this.fields.TryGetValue(field, out value) ? value : null;
      }
      set { this.fields[field] = value; }
    }

    public void Write(TextWriter writer)
    {
      writer.Write(this.ToString() + "\n");
      writer.Flush();
    }

    /// <summary>Reads the next message; null when the other side has closed the connection.</summary>
    public static MessageObject Read(TextReader reader)
    {
      MessageObject message = null;
      string line;

      while (!string.IsNullOrEmpty(line = reader.ReadLine()))
      {
        MessageField field;
        int equals = line.IndexOf('=');

        message = message ?? new MessageObject();

        if (equals > 0 && Enum.TryParse(line.Substring(0, equals), out field))
          message[field] = Regex.Replace(line.Substring(equals + 1), @"\\(.)", m => m.Value == @"\n" ? "\n" : m.Value == @"\r" ? "\r" : m.Groups[1].Value);
      }

      return message;
    }

    public override string ToString()
    {
      string text = "";

      foreach (KeyValuePair<MessageField, string> field in this.fields)
        if (field.Value != null)
          text += string.Format("{0}={1}\n", field.Key, field.Value.Replace(@"\", @"\\").Replace("\r", @"\r").Replace("\n", @"\n"));

      return text;
    }
  }
}
