/*
 * Result model whose defaults (all flags false, Version "0", RecordedDays 0) stand until the
 * response sets them; the other three strings stay null.
 */
namespace SafeGuardWebApp.Models
{
    /// <summary>
    /// What the vitals API found for one connection.
    /// </summary>
    public class VitalsResponse
    {
        public string ConnectionID { get; set; }
        public string SerialNumber { get; set; }
        public bool Connectable { get; set; } = false;
        public bool GatewayConnectionAvailable { get; set; } = false;
        public bool InvalidLogin { get; set; } = false;
        public string Version { get; set; } = "0";
        public string RequestErrorMessage { get; set; }
        public int RecordedDays { get; set; } = 0;
    }
}
