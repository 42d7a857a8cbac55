/*
 * Turns SnmpContext settings into SNMPRequest objects and sends them through one shared
 * SNMPManager, either blocking until the reply arrives or calling back later. On the asynchronous
 * path, the caller's callback travels in the request's UserObject, wrapped together with any user
 * object already there. GetSnmpDataCallback unpacks it when the reply arrives, converts the
 * returned OIDs into OidValue items and passes them on with a translated error code. Failures to
 * start a query are thrown at once as SnmpException.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using ValteMex.Net.SNMP;

namespace ValteMex.Net.SCL
{
    /// <summary>
    /// Receives the returned values, which are empty on error, and the translated result code.
    /// </summary>
    internal delegate void GetSnmpDataCallback(List<OidValue> vals, SnmpErrorCode code);

    public static class SnmpObjectPool
    {
        #region UserObjectWrapper Class
        /// <summary>
        /// Pairs an existing UserObject with the callback so both survive the round trip through
        /// the request.
        /// </summary>
        sealed class UserObjectWrapper
        {
            public GetSnmpDataCallback Callback { get; private set; }

            public object UserObject { get; private set; }

            public UserObjectWrapper(object userObj, GetSnmpDataCallback cb)
            {
                UserObject = userObj;
                Callback = cb;
            }
        }
        #endregion

        #region Static Fields
        private static SNMPManager _manager;

        /// <summary>
        /// In this class it only stores the default Timeout and Retries exposed below.
        /// </summary>
        private static SNMPRequest _defaultInfo;

        // Need the static constructor to initialize our static fields
        static SnmpObjectPool()
        {
            _manager = new SNMPManager();
            _defaultInfo = new SNMPRequest();
        }
        #endregion

        #region Public Static Interface
        internal static SNMPRequest TranslateRequest(SnmpContext context, ICollection<string> OIDs,
            SNMPQueryType queryType, int nonRepeaters, int maxReps)
        {
            SNMPRequest ret = new SNMPRequest();

            ret.SNMPVersion = context.SnmpVersion;
            // Versions 1 and 2 authenticate with the community string and version 3 with the
            // credentials' session handle. For v3, Credentials must be set, as
            // SnmpContext.CheckQueryReadiness requires.
            if (context.SnmpVersion < 3)
            {
                ret.Community = context.CommunityString;
            }
            else
            {
                ret.SessionHandle = context.Credentials.Handle;
            }

            ret.IP = context.HostAddress;
            foreach (string str in OIDs)
            {
                ret.OIDs.Add(str);
            }
            ret.QueryType = queryType;
            ret.NonRepeaters = nonRepeaters;
            ret.MaxReps = maxReps;
            ret.Retries = context.Retries;
            ret.Timeout = context.Timeout;
            ret.TargetPort = context.TargetPort;

            return ret;
        }

        /// <summary>
        /// Blocks the calling thread on an event that the reply handler sets, with no timeout of
        /// its own. On an agent error, it returns an empty list and sets code to the translated
        /// error.
        /// </summary>
        internal static List<OidValue> GetSNMPData(SNMPRequest req, out SnmpErrorCode code)
        {
            code = SnmpErrorCode.Success;
            SNMPResponse response = null;

            using (ManualResetEvent evt = new ManualResetEvent(false))
            {
                DoBeginQuery(req, delegate(SNMPResponse resp)
                {
                    response = resp;
                    evt.Set();
                });
                evt.WaitOne();
            }

            if (response.ErrorNumber != 0)
            {
                code = SnmpUtils.TranslateCode(response.ErrorNumber);
                return new List<OidValue>();
            }

            List<OidValue> ret = new List<OidValue>();
            foreach (COID result in response.OIDs)
            {
                ret.Add(new OidValue(result));
            }
            return ret;
        }

        /// <summary>
        /// The callback rides in UserObject because the reply handler receives only the response. A
        /// non-null UserObject is wrapped so it can be handed back afterwards.
        /// </summary>
        internal static void BeginGetSnmpData(SNMPRequest req, GetSnmpDataCallback cb)
        {
            if (req.UserObject != null)
            {
                req.UserObject = new UserObjectWrapper(req.UserObject, cb);
            }
            else
            {
                req.UserObject = cb;
            }

            DoBeginQuery(req, GetSnmpDataCallback);
        }

        /// <summary>
        /// Runs when the reply arrives. A UserObject that is neither a wrapper nor a callback ends
        /// here with no callback invoked.
        /// </summary>
        private static void GetSnmpDataCallback(SNMPResponse resp)
        {
            // check to see if callback is wrapped in object
            UserObjectWrapper wrap = resp.UserObject as UserObjectWrapper;
            GetSnmpDataCallback cb = null;

            // check to see if it was wrapped
            if (wrap == null)
            {
                // try cast the callback
                cb = resp.UserObject as GetSnmpDataCallback;
                if (cb == null) return;
            }
            else
            {
                // restore original
                resp.UserObject = wrap.UserObject;
                // With UserObject restored just above, the caller's response looks as it did
                // before wrapping.
                cb = wrap.Callback;
            }

            // list that will be returned to caller
            List<OidValue> result = new List<OidValue>();

            // check for error first
            if (resp.ErrorNumber != 0)
            {
                // On error, the callback gets an empty list and the translated code.
                SnmpErrorCode code = SnmpUtils.TranslateCode(resp.ErrorNumber);
                cb(result, code);
                return;
            }

            // package all OIDs returned
            foreach (COID oid in resp.OIDs)
            {
                result.Add(new OidValue(oid));
            }

            // call callback and return
            cb(result, SnmpErrorCode.Success);
        }

        /// <summary>
        /// Registers the handler and starts the query. If the start is refused, this throws
        /// SnmpException built from the manager's error code, or from the fixed code 10093 when
        /// none is given. If the start succeeds but still reports an error code, it throws as well,
        /// with the manager's message in the inner exception.
        /// </summary>
        internal static void DoBeginQuery(SNMPRequest request, SNMPReply.ReplyDelegate handler)
        {
            string errMsg = string.Empty;
            int errCode = 0;

            request.SetCallbackDelegate(handler);

            if (!_manager.BeginQuery(request, false, out errCode, out errMsg))
            {
                Exception cause = new Exception(string.Format("{0}: {1}", 10093, "Unable to send to host"));
                if (errCode != 0) throw new SnmpException(SnmpUtils.TranslateCode((uint)errCode), cause);

                throw new SnmpException(SnmpUtils.TranslateCode(10093u), cause);
            }

            if (errCode != 0)
            {
                Exception cause = new Exception(string.Format("{0}: {1}", errCode, errMsg));
                throw new SnmpException(SnmpUtils.TranslateCode((uint)errCode), cause);
            }
        }
        #endregion

        #region Public Static Properties
        /// <summary>
        /// This default is copied into each SnmpContext created afterward; contexts already built
        /// keep their own value.
        /// </summary>
        public static TimeSpan Timeout
        {
            get { return _defaultInfo.Timeout; }
            set { _defaultInfo.Timeout = value; }
        }

        public static int Retries
        {
            get { return _defaultInfo.Retries; }
            set { _defaultInfo.Retries = value; }
        }
        #endregion
    }
}
