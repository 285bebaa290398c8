namespace Console.Dialogs
{
    /// <summary>
    /// Last entry of the query dialog's database list; choosing it opens the target picker.
    /// </summary>
    internal class BrowseForTarget
    {
        public override string ToString()
        {
            return "<Browse for targets...>";
        }
    }
}
