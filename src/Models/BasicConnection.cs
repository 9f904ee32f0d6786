namespace SafeGuardWebApp.Models
{
    /// <summary>
    /// A connection as sent to the vitals API, with its credentials encrypted.
    /// </summary>
    public class BasicConnection
    {
        public string ConnectionID { get; set; }
        public string SerialNumber { get; set; }
        public string encUser { get; set; }
        public string encPass { get; set; }
        public int Port { get; set; }
    }
}
