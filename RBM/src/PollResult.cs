using System;
using System.Collections.Generic;

namespace RBM
{
    /// <summary>
    /// One interface's traffic rates from two consecutive polls.
    /// </summary>
    public class PollResult
    {
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Milliseconds between the two polls the rates come from.
        /// </summary>
        public double TimeDelta { get; set; }

        /// <summary>
        /// Bits per second.
        /// </summary>
        public double TrafficIn { get; set; }

        public double TrafficOut { get; set; }

        public bool IsTrafficInValid { get; set; }

        public bool IsTrafficOutValid { get; set; }

        /// <summary>
        /// Both the operational and the administrative status are up.
        /// </summary>
        public bool IsStatusOK { get; set; }

        /// <summary>
        /// The counters did not move although the interface carries traffic: the device refreshes
        /// them slower than the poll interval.
        /// </summary>
        public bool IsDelayed { get; set; }

        /// <summary>
        /// The poll got no answer.
        /// </summary>
        public bool NoData { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// An interface's load against its thresholds.
    /// </summary>
    public enum Status
    {
        Unknown,
        Good,
        Warning,
        Critical
    }

    /// <summary>
    /// Tasks are equal when their hosts have the same Guid.
    /// </summary>
    public class PollTaskGuidComparer : IEqualityComparer<PollTask>
    {
        public static readonly PollTaskGuidComparer Instance = new PollTaskGuidComparer();

        public bool Equals(PollTask x, PollTask y)
        {
            return x.Host.Guid == y.Host.Guid;
        }

        public int GetHashCode(PollTask task)
        {
            return task.Host.Guid.GetHashCode();
        }
    }
}
