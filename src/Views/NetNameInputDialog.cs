namespace IxdeLor.Views
{
    /// <summary>
    /// Asks for the signal (net) name of a wire. NetName holds the trimmed text after OK; an
    /// empty name clears the net.
    /// </summary>
    public class NetNameInputDialog : InputDialog
    {
        public string NetName => InputText.Trim();

        public NetNameInputDialog(string currentName)
            : base("Net Name", "Signal name for this wire:", currentName)
        {
        }
    }
}
