namespace Console.Dialogs
{
    /// <summary>
    /// The dialogs' base form, the same as <see cref="Console.Controls.BaseForm"/> under the name
    /// the dialogs without a Console.Controls using ask for.
    /// </summary>
    public class BaseForm : global::Console.Controls.BaseForm
    {
    }
}
