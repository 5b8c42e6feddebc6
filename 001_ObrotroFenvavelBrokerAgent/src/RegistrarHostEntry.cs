namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Security.Principal;

    /// <summary>
    /// Simple container for Hostname and IP string 
    /// </summary>
    public class RegistrarHostEntry
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegistrarHostEntry"/> class
        /// </summary>
        public RegistrarHostEntry() : this("<Unknown>", "<Unknown IP>")
        {               
        }

        /// <summary>
        /// The placeholder address makes IsValidIpAddress false.
        /// </summary>
        public RegistrarHostEntry(string name) : this(name, "<Unknown IP>")
        {
        }

        public RegistrarHostEntry(string name, string address)
        {
            // No constructor sets Sid, so it stays null until assigned.
            this.HostName = name;
            this.IPAddress = address;
        }

        /// <summary>
        /// Gets or sets the host name
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the host IP
        /// </summary>
        public string IPAddress { get; set; }
  
        /// <summary>
        /// Gets or sets the host EasySid
        /// </summary>
        public SecurityIdentifier Sid { get; set; }

        /// <summary>
        /// Gets a value indicating whether the IP address is valid
        /// </summary>
        public bool IsValidIpAddress
        {
            get
            {
                // Only null, empty and the exact "<Unknown IP>" placeholder are rejected; the
                // address format is not checked.
                return (!string.IsNullOrEmpty(this.IPAddress) && !this.IPAddress.Equals("<Unknown IP>"));
            }
        }

        public override string ToString()
        {
            // Invariant culture keeps the text stable, e.g. "host1 @ <Unknown IP>".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} @ {1}", this.HostName, this.IPAddress);
        }
    }
}
