/*
 * Tracks one asynchronous SNMP operation for IAsyncResult callers. Completion is the state of a
 * ManualResetEvent. The object also counts requests in flight, records when sending has finished
 * and keeps the first credential reported as working.
 */
using System;
using System.Threading;
using ValteMex.Net.SNMP;


namespace RBM
{

	// The SNMPAsyncResult object
	// Implements the IAsyncResult interface
	public class SNMPAsyncResult : IAsyncResult
	{
		
		internal string sysContact="";
		object credLock = new object();
		SNMPCredential cred;
		int outstandingRequests=0;
		bool doneSending=false;

		ISNMPManager mgr;
		

		// The constructor
		internal SNMPAsyncResult(bool completeSync, object asyncState, ManualResetEvent completeEvent, ISNMPManager mgr)
		{
			completedSync = completeSync;
			this.asyncState = asyncState;
			this.completeEvent = completeEvent;
			this.mgr = mgr;
		}

		#region Internal Methods

		/// <summary>
		/// Acts only while the event is unset: it stops the manager if one is held, then sets the
		/// event so that waiters wake.
		/// </summary>
		internal void Cancel()
		{
			if(!this.IsCompleted) {
				if(mgr!=null)
					mgr.Cancel();
				completeEvent.Set();
			}

		}

		internal ISNMPManager SNMPManager {
			get { return mgr; }
		}
		
		internal SNMPCredential WorkingCredential {
			get { return cred; }
		}

		/// <summary>
		/// The first caller wins. Under credLock, the credential is stored only if none is set yet,
		/// and later calls return false.
		/// </summary>
		internal bool SetWorkingCredential(SNMPCredential cred)
		{
			lock(credLock) {
				if(this.cred==null) {
					this.cred=cred;
					return true;
				}
			}
			return false;
		}

		internal void SetComplete()
		{
			completeEvent.Set();
		}

		internal bool FoundOne {
			get { return cred!=null; }
		}

		internal int OutstandingRequests {
			get { return outstandingRequests; }

		}

		/// <summary>
		/// Interlocked keeps the count exact when several callbacks change it at once;
		/// DecrementRequests returns the new value.
		/// </summary>
		internal void IncrementRequests() {
				System.Threading.Interlocked.Increment(ref outstandingRequests);
			
		}

		internal int DecrementRequests() {
			return System.Threading.Interlocked.Decrement(ref outstandingRequests);
		}

		internal void SetDoneSending() {
			doneSending = true;
		}

		internal bool DoneSending {
			get { return doneSending; }
		}

		#endregion

		#region IAsyncResult Members


		object asyncState;
		ManualResetEvent completeEvent;
		bool completedSync;

		public object AsyncState { get { return this.asyncState; } }

		public System.Threading.WaitHandle AsyncWaitHandle { get { return completeEvent; } }

		public bool CompletedSynchronously { get { return completedSync; } }

		/// <summary>
		/// Tests the event with a zero timeout, so the check does not block.
		/// </summary>
		public bool IsCompleted { get { return completeEvent.WaitOne(0,false); } }
		#endregion

	}
}
