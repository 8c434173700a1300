/*
 * Lays out a fixed-size, centred dialog that cannot be resized. A top-down column of labels fills
 * it, above a bottom row of buttons. Subclasses call AddLine and AddButton in their constructors
 * and keep the returned controls, so they can change text or enabled state later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
  /// <summary>
  /// The layout that the eftpos dialogs share: lines of text above a row of buttons.
  /// </summary>
  public class EftposDialog : Form
  {
    readonly FlowLayoutPanel lines = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
    /// <summary>
    /// The row runs right to left, so the first button added sits at the right edge.
    /// </summary>
    readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };

    protected EftposDialog(string title)
    {
      this.Text = title;
      this.ClientSize = new Size(440, 200);
      this.StartPosition = FormStartPosition.CenterScreen;
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MinimizeBox = this.MaximizeBox = false;
      this.Controls.Add(this.lines);
      this.Controls.Add(this.buttons);
    }

    protected Label AddLine(string text)
    {
      // A maximum width of 410 with height 0 makes long text wrap inside the 440-wide client area.
      Label label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(410, 0) };
      this.lines.Controls.Add(label);
      return label;
    }

    protected Button AddButton(string text, EventHandler click)
    {
      Button button = new Button { Text = text };
      // The click handler may be null, for buttons that only set DialogResult.
      button.Click += click;
      this.buttons.Controls.Add(button);
      return button;
    }
  }
}
