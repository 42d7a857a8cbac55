using RBM;

namespace Tests.Rbm
{
    /// <summary>
    /// Tests of the monitor against the agent: short SNMP timeouts, so that no answer is soon known.
    /// </summary>
    public abstract class AgentTest
    {
        protected AgentTest()
        {
            Settings.SNMPTimeout = 300;
            Settings.SNMPRetries = 0;
        }

        /// <summary>
        /// The agent as the wizard makes a host of it, with a v1/v2c credential.
        /// </summary>
        protected static Host Agent(string community, byte version = 2)
        {
            Host host = Host.ValidateHostInfo("127.0.0.1");
            host.SnmpCredentialInfo = new SNMPCredentialInfo(new SNMPCredential(version, community, null));
            return host;
        }
    }
}
