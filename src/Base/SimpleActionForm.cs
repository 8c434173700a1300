namespace WelraRix.Eftpos.Base
{
  /// <summary>
  /// Shows a setup, settlement or reprint while the controller does it on the pinpad.
  /// </summary>
  public class SimpleActionForm : EftposDialog
  {
    public SimpleActionForm(EftposControllerBase controller, EftposAction action)
      : base("EFTPOS " + action.ActionToDo)
    {
      this.AddLine(string.Format("{0} in progress on the pinpad.", action.ActionToDo));
      this.AddButton("Cancel", (sender, e) => controller.CancelSimpleAction());
      this.Shown += (sender, e) => controller.ExecuteSimpleAction();
    }
  }
}
