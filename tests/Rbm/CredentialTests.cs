/*
 * Runs SNMPCredentialTester against the local agent with v2c communities and v3 users. Each case
 * checks the result type, the error text and the sysContact read back. Other tests cover how a
 * test run is cancelled or given no credential, and how a CredentialPool saved to an XML file
 * loads back with its passwords and keys. AgentTest's 300 ms timeout with no retries makes an
 * unanswered test fail quickly.
 */
using System;
using System.Diagnostics;
using System.IO;
using RBM;
using ValteMex.Net.SCL;
using ValteMex.Net.SNMP;
using Xunit;

namespace Tests.Rbm
{
    [Collection("agent")]
    public class CredentialTests : AgentTest
    {
        /// <summary>
        /// The error text the tester reports when the agent refuses the write-back, or refuses the
        /// v3 user.
        /// </summary>
        const string Refused = "Insufficient SNMP priviliges for the given operation.";

        /// <summary>
        /// Builds a SHA1/AES128 v3 credential for authPrivUser. With no authKey it uses the privacy
        /// password and leaves the key empty. With an authKey it uses the privacy key and leaves
        /// the password empty, so both parts are passwords or both are keys.
        /// </summary>
        internal static SNMPCredential V3(string name, string authPassword, string authKey = "")
        {
            var handle = new CV3SessionHandle
            {
                Username = "authPrivUser",
                AuthType = SNMPAuth.SHA1,
                AuthPassword = authPassword,
                AuthKey = authKey,
                PrivacyType = SNMPPriv.AES128,
                PrivacyPassword = authKey.Length == 0 ? "privPass123" : "",
                PrivacyKey = authKey.Length == 0 ? "" : "20a77cfd80b463969e3f11b1264002d432fa4be3"
            };
            // Version 3 with no community. The name is what a CredentialPool indexes it by.
            return new SNMPCredential(3, null, handle, name);
        }

        /// <summary>
        /// A non-null community gives a v2c credential. Otherwise the caller's v3 user and password
        /// go into V3's handle.
        /// </summary>
        static SNMPCredential Credential(string community, string v3User, string v3Password)
        {
            if (community != null)
            {
                return new SNMPCredential(2, community, null);
            }
            SNMPCredential credential = V3("v3", v3Password);
            credential.V3Credential.Username = v3User;
            if (v3User == "authOnlyUser")
            {
                // authOnlyUser has authentication but no privacy, so the AES setting has to be
                // cleared.
                credential.V3Credential.PrivacyType = SNMPPriv.None;
            }
            return credential;
        }

        /// <summary>
        /// The v2c cases are: private reads and writes, public only reads, v1only answers only at
        /// version 1, and an unknown community gets no answer at all. A wrong v3 password is
        /// refused, not timed out.
        /// </summary>
        [Theory]
        [InlineData("private", null, null, CredentialTestResultType.Passed, "")]
        [InlineData("public", null, null, CredentialTestResultType.PassedROFailedRW, Refused)]
        [InlineData("v1only", null, null, CredentialTestResultType.PassedV1FailedRW, Refused)]
        [InlineData("wrong", null, null, CredentialTestResultType.Failed, "Timeout")]
        [InlineData(null, "authPrivUser", "authPass123", CredentialTestResultType.Passed, "")]
        [InlineData(null, "authOnlyUser", "authPass123", CredentialTestResultType.PassedROFailedRW, Refused)]
        [InlineData(null, "authPrivUser", "wrongPass123", CredentialTestResultType.Failed, Refused)]
        public void CredentialTestReadsAndWritesBackSysContact(string community, string v3User, string v3Password, CredentialTestResultType expected, string error)
        {
            var host = Host.ValidateHostInfo("127.0.0.1");
            var tester = new SNMPCredentialTester();

            IAsyncResult handle = tester.BeginCredentialTest(host, Credential(community, v3User, v3Password), null, null);
            // EndCredentialTest blocks until the test started above has finished.
            CredentialTestResult result = tester.EndCredentialTest(handle);

            Assert.Equal(expected, result.ResultType);
            Assert.Equal(error, result.Error);
            bool read = expected != CredentialTestResultType.Failed;
            // Every result except Failed has read sysContact from the agent.
            Assert.Equal(read ? AgentFixture.SysContact : "", ((CredentialTestAsyncResult)handle).sysContact);
            // Walk returns OID-to-value pairs. The agent's sysContact must be unchanged after the
            // test has written it back.
            Assert.Equal(AgentFixture.SysContact, AgentFixture.Walk("1.3.6.1.2.1.1.4")["1.3.6.1.2.1.1.4.0"]);
        }

        [Fact]
        public void CancelledOrMissingCredentialTestEndsTheWait()
        {
            // A 5 s timeout is longer than the 2 s bound checked below. Passing therefore shows
            // that Cancel ended the wait, not the timeout.
            Settings.SNMPTimeout = 5000;
            var tester = new SNMPCredentialTester();
            // With no credential, no test is started and no handle is returned.
            Assert.Null(tester.BeginCredentialTest(Host.ValidateHostInfo("127.0.0.1"), null, null, null));
            var handle = (CredentialTestAsyncResult)tester.BeginCredentialTest(Host.ValidateHostInfo("127.0.0.1"), Credential("wrong", null, null), null, null);
            var watch = Stopwatch.StartNew();

            // The result is set before Cancel, so EndCredentialTest returns Cancelled.
            handle.CallResult = new CredentialTestResult() { ResultType = CredentialTestResultType.Cancelled };
            handle.Cancel();

            Assert.Equal(CredentialTestResultType.Cancelled, tester.EndCredentialTest(handle).ResultType);
            Assert.True(watch.ElapsedMilliseconds < 2000);
        }

        [Fact]
        public void CredentialPoolKeepsPasswordsAndKeys()
        {
            // A fresh name for each run keeps the file apart from any other.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var pool = new CredentialPool();
            pool.Add(V3("withPassword", "authPass123"));
            // This credential has an empty auth password and holds keys for both authentication
            // and privacy.
            pool.Add(V3("withKey", "", "a49c0849fcf428bf83dd8bbd22fb55c2b1dcbcab"));
            pool.SaveToFile(file);

            var loaded = new CredentialPool();
            loaded.LoadFromFile(file);

            SNMPCredential password = loaded["withPassword"], key = loaded["withKey"];
            Assert.Equal(3, password.Version);
            Assert.Equal("authPrivUser", key.V3Credential.Username);
            Assert.Equal(SNMPPriv.AES128, key.V3Credential.PrivacyType);
            // The IsKey checks must tell a credential holding passwords from one holding keys
            // after the round trip through the file.
            Assert.False(password.AuthPasswordIsKey() || password.PrivPasswordIsKey());
            Assert.True(key.AuthPasswordIsKey() && key.PrivPasswordIsKey());
            Assert.Equal("privPass123", password.V3Credential.PrivacyPassword);
            Assert.Equal("a49c0849fcf428bf83dd8bbd22fb55c2b1dcbcab", key.V3Credential.AuthKey);

            // A loaded key still proves itself against the agent.
            var host = Host.ValidateHostInfo("127.0.0.1");
            host.SnmpCredentialInfo = new SNMPCredentialInfo(key);
            Assert.Equal(3, host.CreateAndTestSNMPContext(false).SnmpVersion);
            // A cloned info holds a credential of its own.
            var copy = (SNMPCredentialInfo)host.SnmpCredentialInfo.Clone();
            // Changing the clone's version must leave the original credential at 3.
            copy.AssignedCredential.Version = 1;
            Assert.Equal(3, key.Version);

            loaded.Remove("withKey");
            // Looking up a removed name gives null, not an exception.
            Assert.Null(loaded["withKey"]);
            Assert.Same(password, Assert.Single(loaded.Credentials));
        }
    }
}
