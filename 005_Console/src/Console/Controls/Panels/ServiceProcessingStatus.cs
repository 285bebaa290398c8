namespace Console.Controls.Panels
{
    /// <summary>
    /// The status panel shown while the service reads backup information; the same panel as
    /// <see cref="StatusControl"/>, its text set as Status.
    /// </summary>
    public class ServiceProcessingStatus : StatusControl
    {
        public string Status
        {
            get { return StatusText; }
            set { StatusText = value; }
        }
    }
}
