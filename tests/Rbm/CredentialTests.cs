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
                PrivacyKey = authKey.Length == 0 ? "" : "20b57a6174f980aa55fa3b168991b7d038583f8a"
            };
            return new SNMPCredential(3, null, handle, name);
        }

        static SNMPCredential Credential(string community, string v3Password)
        {
            return community != null ? new SNMPCredential(2, community, null) : V3("v3", v3Password);
        }

        [Theory]
        [InlineData("public", null, CredentialTestResultType.Passed, "")]
        [InlineData("v1only", null, CredentialTestResultType.PassedV1, "")]
        [InlineData("wrong", null, CredentialTestResultType.Failed, "Timeout")]
        [InlineData(null, "authPass123", CredentialTestResultType.Passed, "")]
        [InlineData(null, "wrongPass123", CredentialTestResultType.Failed, "Insufficient SNMP priviliges for the given operation.")]
        public void CredentialTestReadsSysContact(string community, string v3Password, CredentialTestResultType expected, string error)
        {
            var host = Host.ValidateHostInfo("127.0.0.1");
            var tester = new SNMPCredentialTester();

            IAsyncResult handle = tester.BeginCredentialTest(host, Credential(community, v3Password), null, null);
            CredentialTestResult result = tester.EndCredentialTest(handle);

            Assert.Equal(expected, result.ResultType);
            Assert.Equal(error, result.Error);
            Assert.Equal(error.Length == 0 ? AgentFixture.SysContact : "", ((CredentialTestAsyncResult)handle).sysContact);
        }

        [Fact]
        public void CancelledCredentialTestEndsTheWait()
        {
            Settings.SNMPTimeout = 5000;
            var tester = new SNMPCredentialTester();
            var handle = (CredentialTestAsyncResult)tester.BeginCredentialTest(Host.ValidateHostInfo("127.0.0.1"), Credential("wrong", null), null, null);
            var watch = Stopwatch.StartNew();

            handle.CallResult = new CredentialTestResult() { ResultType = CredentialTestResultType.Cancelled };
            handle.Cancel();

            Assert.Equal(CredentialTestResultType.Cancelled, tester.EndCredentialTest(handle).ResultType);
            Assert.True(watch.ElapsedMilliseconds < 2000);
        }

        [Fact]
        public void CredentialPoolKeepsPasswordsAndKeys()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var pool = new CredentialPool();
            pool.Add(V3("withPassword", "authPass123"));
            pool.Add(V3("withKey", "", "a449556992b21e97762ec9ca1592768bb3b57d1e"));
            pool.SaveToFile(file);

            var loaded = new CredentialPool();
            loaded.LoadFromFile(file);

            SNMPCredential password = loaded["withPassword"], key = loaded["withKey"];
            Assert.Equal(3, password.Version);
            Assert.Equal("authPrivUser", key.V3Credential.Username);
            Assert.Equal(SNMPPriv.AES128, key.V3Credential.PrivacyType);
            Assert.False(password.AuthPasswordIsKey() || password.PrivPasswordIsKey());
            Assert.True(key.AuthPasswordIsKey() && key.PrivPasswordIsKey());
            Assert.Equal("privPass123", password.V3Credential.PrivacyPassword);
            Assert.Equal("a449556992b21e97762ec9ca1592768bb3b57d1e", key.V3Credential.AuthKey);

            // A loaded key still proves itself against the agent.
            var host = Host.ValidateHostInfo("127.0.0.1");
            host.SnmpCredentialInfo = new SNMPCredentialInfo(key);
            Assert.Equal(3, host.CreateAndTestSNMPContext(false).SnmpVersion);

            loaded.Remove("withKey");
            Assert.Null(loaded["withKey"]);
            Assert.Same(password, Assert.Single(loaded.Credentials));
        }
    }
}
