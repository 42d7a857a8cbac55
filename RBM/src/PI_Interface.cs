namespace RBM
{
    /// <summary>
    /// A pollable interface of a host, as found by discovery.
    /// </summary>
    public class PI_Interface
    {
        /// <summary>
        /// The interface's ifIndex.
        /// </summary>
        public int Index { get; set; }

        public string LongDisplayName { get; set; }

        /// <summary>
        /// Bits per second; 0 when the device did not tell.
        /// </summary>
        public double SpeedAtDiscovery { get; set; }

        /// <summary>
        /// True when the interface has the 64-bit counters of ifXTable.
        /// </summary>
        public bool IfxCountersSupported { get; set; }

        public Host Host { get; set; }
    }
}
