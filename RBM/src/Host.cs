using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ValteMex.Net.SCL;

namespace RBM
{
    /// <summary>
    /// A monitored device: the name as typed, the address it resolved to, and the credential
    /// assigned to it.
    /// </summary>
    public class Host
    {
        private const string SysNameOid = "1.3.6.1.2.1.1.5.0";

        private Host(string name, IPAddress address)
        {
            Name = name;
            IPAddress = address;
            DisplayName = name;
            Guid = Guid.NewGuid();
        }

        public string Name { get; private set; }

        public IPAddress IPAddress { get; private set; }

        /// <summary>
        /// The device's sysName once it is known; the typed name until then.
        /// </summary>
        public string DisplayName { get; set; }

        public Guid Guid { get; set; }

        public SNMPCredentialInfo SnmpCredentialInfo { get; set; }

        /// <summary>
        /// Resolves an address or a host name (an IPv4 address preferred); null when it cannot.
        /// </summary>
        public static Host ValidateHostInfo(string hostInfo)
        {
            string name = (hostInfo ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return null;
            }

            IPAddress address;
            if (!IPAddress.TryParse(name, out address))
            {
                try
                {
                    IPAddress[] addresses = Dns.GetHostAddresses(name);
                    address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                }
                catch (SocketException)
                {
                    return null;
                }
            }
            return address == null ? null : new Host(name, address);
        }

        /// <summary>
        /// Builds a context from the assigned credential and proves it by reading sysName, which
        /// becomes the DisplayName. When a v2c credential gets no answer and tryLowerVersions is
        /// set, v1 is tried if the version flags allow it. Throws the last SnmpException when no
        /// version answers.
        /// </summary>
        public SnmpContext CreateAndTestSNMPContext(bool tryLowerVersions)
        {
            SNMPCredential credential = SnmpCredentialInfo.AssignedCredential;
            List<int> versions = new List<int> { credential.Version };
            if (tryLowerVersions && credential.Version == 2 && SnmpCredentialInfo.UseV1)
            {
                versions.Add(1);
            }

            SnmpException failure = null;
            foreach (int version in versions)
            {
                SnmpContext context = new SnmpContext();
                context.SnmpVersion = version;
                context.HostAddress = IPAddress;
                context.Timeout = TimeSpan.FromMilliseconds(Settings.SNMPTimeout);
                context.Retries = Settings.SNMPRetries;
                if (version < 3)
                {
                    context.CommunityString = credential.Community;
                }
                else
                {
                    context.Credentials = new V3Credentials(credential.V3Credential);
                }

                try
                {
                    DataTable table = new SnmpFetcher().GetMultiple(new[] { SysNameOid }, context, false);
                    string sysName = Convert.ToString(table.Rows[0][SysNameOid]);
                    if (sysName.Length > 0)
                    {
                        DisplayName = sysName;
                    }
                    return context;
                }
                catch (SnmpException ex)
                {
                    failure = ex;
                }
            }
            throw failure;
        }
    }
}
