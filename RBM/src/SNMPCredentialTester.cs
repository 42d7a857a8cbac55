using System;
using System.Threading;
using ValteMex.Net.SCL;
using ValteMex.Net.SNMP;

namespace RBM
{
    public enum CredentialTestResultType
    {
        Failed,
        Passed,
        PassedV1,
        Cancelled,
        ErrorCommunicatingWithHost,
        HostDoesNotSupportsysContact,
        PassedROFailedRW,
        PassedV1FailedRW,
        NonFIPSAlgorithmWithFIPSEnabled
    }

    public class CredentialTestResult
    {
        public CredentialTestResultType ResultType { get; set; }

        /// <summary>
        /// Why the test failed; empty when it did not.
        /// </summary>
        public string Error { get; set; }
    }

    /// <summary>
    /// The handle of one credential test; CallResult holds the outcome once it completes.
    /// </summary>
    public class CredentialTestAsyncResult : SNMPAsyncResult
    {
        internal CredentialTestAsyncResult(object asyncState, ISNMPManager mgr)
            : base(false, asyncState, new ManualResetEvent(false), mgr)
        {
            CallResult = new CredentialTestResult() { ResultType = CredentialTestResultType.Failed };
        }

        public CredentialTestResult CallResult { get; set; }
    }

    /// <summary>
    /// Tests a credential against a host by reading its sysContact and writing the value read back.
    /// </summary>
    public class SNMPCredentialTester
    {
        private const string SysContactOid = "1.3.6.1.2.1.1.4.0";

        /// <summary>
        /// Sends the read at once and returns; the callback gets the handle when the test ends.
        /// A v2c credential that gets no answer is tried again on v1. Without a credential there is
        /// no test and null is returned.
        /// </summary>
        public IAsyncResult BeginCredentialTest(Host host, SNMPCredential credential, AsyncCallback callback, object state)
        {
            if (credential == null)
            {
                return null;
            }
            CredentialTestAsyncResult result = new CredentialTestAsyncResult(state, new SNMPManager());
            // A retry on v1 or the write is sent while the request before it is still counted, so
            // the test only completes after the last reply.
            result.SetDoneSending();
            SendRequest(host, credential, credential.Version, null, result, callback);
            return result;
        }

        /// <summary>
        /// Waits for the test to end, or to be cancelled, and returns its result.
        /// </summary>
        public CredentialTestResult EndCredentialTest(IAsyncResult handle)
        {
            CredentialTestAsyncResult result = (CredentialTestAsyncResult)handle;
            result.AsyncWaitHandle.WaitOne();
            return result.CallResult;
        }

        /// <summary>
        /// Reads sysContact, or writes the given value to it.
        /// </summary>
        private void SendRequest(Host host, SNMPCredential credential, int version, string contact, CredentialTestAsyncResult result, AsyncCallback callback)
        {
            SNMPRequest request = new SNMPRequest();
            request.SNMPVersion = version;
            if (version < 3)
            {
                request.Community = credential.Community;
            }
            else
            {
                request.SessionHandle = credential.V3Credential;
            }
            request.IP = host.IPAddress;
            request.OIDs.Add(SysContactOid);
            request.QueryType = contact == null ? SNMPQueryType.Get : SNMPQueryType.Set;
            request.Values.Add(contact);
            request.Timeout = TimeSpan.FromMilliseconds(Settings.SNMPTimeout);
            request.Retries = Settings.SNMPRetries;
            request.SetCallbackDelegate(response => OnReply(host, credential, version, contact, response, result, callback));

            result.IncrementRequests();
            int errorCode;
            string errorMessage;
            if (!result.SNMPManager.BeginQuery(request, false, out errorCode, out errorMessage))
            {
                OnReply(host, credential, version, contact, new SNMPResponse() { ErrorNumber = (uint)errorCode }, result, callback);
            }
        }

        private void OnReply(Host host, SNMPCredential credential, int version, string contact, SNMPResponse response, CredentialTestAsyncResult result, AsyncCallback callback)
        {
            SnmpErrorCode code = SnmpUtils.TranslateCode(response.ErrorNumber);
            bool onV1 = version == 1 && credential.Version == 2;
            if (code == SnmpErrorCode.Timeout && version == 2 && contact == null)
            {
                SendRequest(host, credential, 1, null, result, callback);
            }
            else if (code == SnmpErrorCode.Success && contact == null && !result.IsCompleted)
            {
                result.SetWorkingCredential(credential);
                result.sysContact = response.OIDs[0].Value;
                SendRequest(host, credential, version, result.sysContact, result, callback);
            }
            else if (contact != null && !result.IsCompleted)
            {
                // The read passed; the write decides between a full and a read-only pass.
                CredentialTestResultType written = onV1 ? CredentialTestResultType.PassedV1 : CredentialTestResultType.Passed;
                CredentialTestResultType refused = onV1 ? CredentialTestResultType.PassedV1FailedRW : CredentialTestResultType.PassedROFailedRW;
                result.CallResult = new CredentialTestResult()
                {
                    ResultType = code == SnmpErrorCode.Success ? written : refused,
                    Error = SnmpUtils.LookupErrorMessage(code)
                };
            }
            else if (!result.IsCompleted)
            {
                CredentialTestResult outcome = new CredentialTestResult() { Error = SnmpUtils.LookupErrorMessage(code) };
                switch (code)
                {
                    case SnmpErrorCode.OIDNotFound:
                        outcome.ResultType = CredentialTestResultType.HostDoesNotSupportsysContact;
                        break;
                    case SnmpErrorCode.NetworkFailure:
                        outcome.ResultType = CredentialTestResultType.ErrorCommunicatingWithHost;
                        break;
                    case SnmpErrorCode.FIPSError:
                        outcome.ResultType = CredentialTestResultType.NonFIPSAlgorithmWithFIPSEnabled;
                        break;
                    default:
                        outcome.ResultType = CredentialTestResultType.Failed;
                        break;
                }
                result.CallResult = outcome;
            }

            if (result.DecrementRequests() == 0 && result.DoneSending)
            {
                result.SetComplete();
                if (callback != null)
                {
                    callback(result);
                }
            }
        }
    }
}
