namespace lanvavia
{
    public class Constants
    {
        /// <summary>The device's CAB installer, started by name.</summary>
        public const string PROCESS_WCELOAD = "wceload.exe";
    }
}
