using Pinpad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.SmartlinkLite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelraRix.Eftpos.Tests
{
  /// <summary>
  /// Runs the controller as the point-of-sale program does, on a thread of its own, against the pinpad stand-in
  /// on a free loopback port, and works its dialogs and message boxes as a user does.
  /// </summary>
  public class Harness
  {
    /// <summary>
    /// Port 0 lets the system pick a free loopback port, so each harness gets a pinpad of its own;
    /// Port reads the port actually bound.
    /// </summary>
    public readonly Terminal Pinpad = new Terminal(0);
    public readonly SettingsObj Settings = new SettingsObj { ReceiptPrinterName = "Receipt" };
    public readonly List<string> Seen = new List<string>();
    public int Port;
    public bool EnableDebugLogging;
    public SmartlinkLiteController Controller;
    readonly long logStart;

    public Harness(params string[] outcomes)
    {
      this.Port = this.Pinpad.Port;
      foreach (string outcome in outcomes)
        this.Pinpad.Outcomes.Enqueue(outcome);

      FileInfo log = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Eftpos.log"));
      // The offset is taken before this harness's controller runs, so Log shows only this
      // harness's lines even though the file keeps growing across tests.
      this.logStart = log.Exists ? log.Length : 0;
    }

    /// <summary>What the controller logged since the harness was made.</summary>
    public string Log
    {
      // Controller is set only inside Run, so reading Log before Do or Run throws.
      get { return File.ReadAllText(this.Controller.LogFileName).Substring((int)this.logStart); }
    }

    public EftposAction Do(EftposAction.eAction actionToDo, decimal payment, decimal cashout, params string[] presses)
    {
      EftposAction action = new EftposAction(actionToDo, payment, cashout);
      this.Run(controller => controller.DoTransaction(action), presses);
      return action;
    }

    /// <summary>
    /// Each press is 'window title|button', or 'window title|button|text' to wait until the window shows the text;
    /// the button X closes the window. The presses are made in order, what each window showed kept in Seen.
    /// </summary>
    public void Run(Action<SmartlinkLiteController> job, params string[] presses)
    {
      Exception error = null;
      int pressed = 0;
      ManualResetEvent done = new ManualResetEvent(false);

      // The job runs on the one UI thread while this thread waits on done.
      UserInterface.Post(state =>
      {
        try
        {
          this.Controller = new SmartlinkLiteController(this.Settings, "127.0.0.1", this.Port, this.EnableDebugLogging);
          // A WinForms timer ticks on the UI thread even while a modal dialog opened by the job is
          // running, which is what lets presses happen while the job is blocked.
          using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
          {
            timer.Tick += (sender, e) =>
            {
              // The last open form is taken as the one on top.
              Form form = Application.OpenForms.Cast<Form>().LastOrDefault();
              // A form whose DialogResult is set is already closing; pressing it again would use
              // up the next press.
              if (form == null || pressed == presses.Length || form.DialogResult != DialogResult.None)
                return;

              string[] press = presses[pressed].Split('|');
              string shown = Shown(form);
              Button button = Controls(form).OfType<Button>().FirstOrDefault(b => b.Text == press[1] && b.Enabled);
              // A press that does not match yet is retried on the next tick, never skipped, so a
              // wrong list of presses ends at the 60-second wait.
              if (form.Text != press[0] || (button == null && press[1] != "X") || (press.Length > 2 && !shown.Contains(press[2])))
                return;

              this.Seen.Add(form.Text + ": " + shown);
              pressed++;
              // pressed after this tick, as a press that opens a dialog holds the timer until it closes
              form.BeginInvoke(button == null ? (Action)form.Close : button.PerformClick);
            };
            timer.Start();
            job(this.Controller);
          }
        }
        catch (Exception ex)
        {
          error = ex;
        }
        // Set after the catch, so a job that throws still ends the wait, and the error is then
        // asserted.
        done.Set();
      }, null);

      Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)), "The job did not end; seen: " + string.Join(" / ", this.Seen));
      Assert.Null(error);
      // Every press must have been used; a press left over fails the test.
      Assert.Equal(presses.Length, pressed);
    }

    // Mono's WinForms posts to the first thread that made a window, so every job runs on this one
    static readonly SynchronizationContext UserInterface = StartUserInterface();

    static SynchronizationContext StartUserInterface()
    {
      SynchronizationContext context = null;
      ManualResetEvent started = new ManualResetEvent(false);
      Thread ui = new Thread(() =>
      {
        // The context is made on the thread that runs the message loop, so its Post runs work
        // there; started keeps StartUserInterface from returning it while still null.
        context = new WindowsFormsSynchronizationContext();
        started.Set();
        Application.Run();
      }) { IsBackground = true };

      ui.SetApartmentState(ApartmentState.STA);
      ui.Start();
      started.WaitOne();
      return context;
    }

    static IEnumerable<Control> Controls(Control parent)
    {
      return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child)));
    }

    // the texts of the window's lines, or of a message box
    static string Shown(Form form)
    {
      // A non-public field of Mono's message box; where it does not exist, the labels' texts are
      // used.
      FieldInfo messageBoxText = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
      return messageBoxText != null ? (string)messageBoxText.GetValue(form)
        : string.Join(" ", Controls(form).OfType<Label>().Select(label => label.Text));
    }
  }
}
