using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RBM
{
    /// <summary>
    /// Schedules tasks on pooled threads. One set of listeners starts due polls, another turns
    /// finished responses into stats and requeues the tasks.
    /// </summary>
    public class PollTaskManager
    {
        private readonly Queue<PollTask> _tasksQueue = new Queue<PollTask>();
        private readonly Queue<PollTask> _responsesQueue = new Queue<PollTask>();
        private readonly Object _tasksQueueSyncObject = new Object();
        private readonly Object _responsesQueueSyncObject = new Object();
        private byte _maxTasksThreads, _maxResponsesThreads;
        
        private Int32 _pollInterval;
        /// <summary>
        /// The pulse wakes a waiting task listener so it recomputes its wait with the new interval.
        /// Monitor.Pulse wakes at most one waiter.
        /// </summary>
        public Int32 PollInterval
        {
            get { return _pollInterval; }
            set { if (_pollInterval != value)
                {
                    _pollInterval = value;
                    // Force to resort queue
                    lock(_tasksQueueSyncObject) {
                    Monitor.Pulse(_tasksQueueSyncObject);
                }
                }
            }
        }

        private Action<PollTask> _polled;

        private readonly List<PollTask> _listTasks = new List<PollTask>();
        private readonly List<PollTask> _pendingTasks = new List<PollTask>();
        private readonly Object _syncObj = new Object();
        private Byte _groupLimit;
        private bool _isRunning;
        /// <summary>
        /// Counts the starts; a listener leaves its loop once a later start has replaced it.
        /// </summary>
        private int _generation;

        #region Public Methods

        public PollTaskManager(Action<PollTask> polled, byte tasksThreads, byte responsesThreads, byte groupLimit)
        {
            _polled = polled;
            _maxTasksThreads = tasksThreads;
            _maxResponsesThreads = responsesThreads;
            _groupLimit = groupLimit;
        }

        public Boolean IsInterfaceMonitored(PI_Interface pInterface, Host host)
        {
            lock (_syncObj)
            {
                var tasks = from t in _listTasks
                            where !t.IsCanceled && t.Host.IPAddress.Equals(host.IPAddress) && t.ContainsInterface(pInterface)
                            select t;
                return tasks.Any();
            }
        }

        /// <summary>
        /// A copy taken under the same lock as every change to the list.
        /// </summary>
        public List<PollTask> Tasks
        {
            get
            {
                lock (_syncObj)
                {
                    return new List<PollTask>(_listTasks);
                }
            }
        }

        public PollTask CreateTaskForInterfaces(List<PI_Interface> pInterfaces, Host host)
        {
            return CreateTaskForInterfaces(pInterfaces, host, true);
        }

        /// <summary>
        /// Interfaces join an existing, not canceled task for the same IP and equal credential,
        /// choosing the one with the fewest interfaces below _groupLimit. Only when every such
        /// task is full, or none exists, is a new task made. Returns the task the interfaces were
        /// placed in.
        /// </summary>
        public PollTask CreateTaskForInterfaces(List<PI_Interface> pInterfaces, Host host, Boolean execute)
        {
            PollTask task = null;
            lock (_syncObj)
            {
                var ip = host.IPAddress.ToString();
                var selectTasks = from t in _listTasks
                                  where !t.IsCanceled && (t.Host.IPAddress.ToString() == ip) &&
                                  SNMPCredentialInfo.AreEqual(t.Host.SnmpCredentialInfo.AssignedCredential, host.SnmpCredentialInfo.AssignedCredential)
                                  select t;

                if (selectTasks.Count() > 0)
                {
                    var selectTasksWithLimit = from t in selectTasks
                                               where t.InterfacesCount < _groupLimit
                                               select t;
                    if (selectTasksWithLimit.Count() > 0)
                    {
                        var minInterfaces = selectTasksWithLimit.Min(t => t.InterfacesCount);
                        task = selectTasksWithLimit.Where(t => t.InterfacesCount == minInterfaces).First();
                        task.AddInterfaces(pInterfaces);
                    }
                    else
                    {
                        // The new task reuses the Host object of the full task instead of the one
                        // passed in.
                        host = selectTasks.First().Host;
                    }
                }

                if (task == null)
                {
                    task = new PollTask(this, TaskCompleted)
                    {
                        Host = host
                    };
                    task.AddInterfaces(pInterfaces);
                    // Apply current settings
                    task.UpdateSettings();
                    // Add to pool of tasks
                    _listTasks.Add(task);
                    // Push into execution queue
                    if (execute)
                    {
                        AddTaskToQueue(task);
                    }
                    else
                    {
                        // Held back until ExecutePendingTasks queues it or ClearPendingTasks drops
                        // it.
                        _pendingTasks.Add(task);
                    }
                }
            }

            return task;
        }

        public void RemoveInterfacesFromTask(PollTask task, List<PI_Interface> pInterfaces)
        {
            lock (_syncObj)
            {
                task.RemoveInterfaces(pInterfaces);
                // An emptied task is canceled as well as removed, because it may still sit in a
                // queue. The listeners skip canceled tasks and never requeue them.
                if (task.InterfacesCount == 0)
                {
                    task.IsCanceled = true;
                    _listTasks.Remove(task);
                }
            }
        }

        public void RemoveTasks(List<PollTask> tasks)
        {
            lock (_syncObj)
            {
                foreach (var t in tasks)
                {
                    t.IsCanceled = true;
                    _listTasks.Remove(t);
                }
            }
        }

        /// <summary>
        /// Tasks stay in _listTasks. Only their next poll and requeue are suppressed.
        /// </summary>
        public void CancelAll()
        {
            lock (_syncObj)
            {
                // Set all tasks in IsCanceled state, so they will not be polled again.
                foreach (PollTask task in _listTasks)
                {
                    task.IsCanceled = true;
                }
            }
        }

        internal void ExecutePendingTasks()
        {
            lock (_syncObj)
            {
                foreach (var t in _pendingTasks)
                {
                    AddTaskToQueue(t);
                }
                _pendingTasks.Clear();
            }
        }

        internal void ClearPendingTasks()
        {
            lock (_syncObj)
            {
                _listTasks.RemoveAll(_pendingTasks.Contains);
                _pendingTasks.Clear();
            }
        }

        /// <summary>
        /// Each listener loops while _isRunning and its start is the latest, so the counts given
        /// to the constructor fix how many polls and stat updates can run at once.
        /// </summary>
        public void Start()
        {
            if (_isRunning)
            {
                Stop();
            }
            // The generation changes first, so a listener that sees the manager running again
            // also sees that it has been replaced.
            _generation++;
            _isRunning = true;

            for (int i = 0; i < _maxTasksThreads; i++)
            {
                ThreadPool.QueueUserWorkItem(TasksQueueListener, _generation);
            }

            for (int i = 0; i < _maxResponsesThreads; i++)
            {
                ThreadPool.QueueUserWorkItem(ResponsesQueueListener, _generation);
            }
        }

        /// <summary>
        /// The pulses wake waiting listeners so they can see _isRunning is false and leave their
        /// loops.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;

            // FreeUp wait
            lock (_tasksQueueSyncObject)
            {
                Monitor.PulseAll(_tasksQueueSyncObject);
            }
            lock (_responsesQueueSyncObject)
            {
                Monitor.PulseAll(_responsesQueueSyncObject);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The queue and the wait signal use separate locks. The pulse comes after the enqueue, so
        /// a woken listener finds the task.
        /// </summary>
        private void AddTaskToQueue(PollTask task)
        {
            lock(_tasksQueue) {
                _tasksQueue.Enqueue(task);
            }
            
            lock (_tasksQueueSyncObject)
            {
                Monitor.Pulse(_tasksQueueSyncObject);
            }
        }

        private void AddResponseToQueue(PollTask task)
        {
            lock (_responsesQueue) {
                _responsesQueue.Enqueue(task);
            }
            lock (_responsesQueueSyncObject)
            {
                Monitor.Pulse(_responsesQueueSyncObject);
            }
        }

        private void TasksQueueListener(Object generation)
        {
            while (_isRunning && (int)generation == _generation)
            {
                PollTask task = null;
                int sleepTime;
                // The queue is read under the wait lock, so a task queued and pulsed (or a Stop)
                // after this check wakes the wait below instead of being missed.
                lock (_tasksQueueSyncObject)
                {
                    lock (_tasksQueue)
                    {
                        task = GetTaskFromQueue(out sleepTime);
                    }

                    if (task == null && _isRunning && (int)generation == _generation)
                    {
                        // -1 means the queue was empty: wait until something is enqueued.
                        // Otherwise, sleep until the earliest task is due.
                        if (sleepTime < 0)
                        {
                            Monitor.Wait(_tasksQueueSyncObject);
                        }
                        else
                        {
                            Monitor.Wait(_tasksQueueSyncObject, sleepTime);
                        }
                    }
                }
                
                if (task != null)
                {
                    // Start polling of task
                    if (!task.IsCanceled)
                    {
                        task.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Rotates the queue at most once and returns the first task with StartTime + interval at
        /// or before now. A new task has a default StartTime, so it is due at once. Example:
        /// started at 12:00:00, interval 60,000 ms, now 12:00:45 gives a wait of 15,000 ms.
        /// </summary>
        private PollTask GetTaskFromQueue(out int waitTimeout)
        {
            PollTask task = null;
            waitTimeout = -1;

            if (_tasksQueue.Count > 0)
            {
                // Looking for task which is overdue to poll
                for (int i = 0, x = _tasksQueue.Count; i < x; i++)
                {
                    PollTask temp = _tasksQueue.Dequeue();
                    int deltaMs = (int)(temp.StartTime.AddMilliseconds(_pollInterval) - DateTime.Now).TotalMilliseconds;
                    if (deltaMs <= 0)
                    {
                        task = temp;
                        break;
                    }
                    _tasksQueue.Enqueue(temp);
                    waitTimeout = (waitTimeout < 0 || deltaMs < waitTimeout) ? deltaMs : waitTimeout;
                }
            }
            return task;
        }

        private void ResponsesQueueListener(Object generation)
        {
            while (_isRunning && (int)generation == _generation)
            {
                PollTask task = null;
                // As in TasksQueueListener, the check and the wait share the wait lock.
                lock (_responsesQueueSyncObject)
                {
                    lock (_responsesQueue)
                    {
                        if (_responsesQueue.Count > 0)
                        {
                            task = _responsesQueue.Dequeue();
                        }
                    }

                    if (task == null && _isRunning && (int)generation == _generation)
                    {
                        Monitor.Wait(_responsesQueueSyncObject);
                    }
                }
                if (task != null)
                {
                    // Calculate stats on current task
                    if (!task.IsCanceled)
                    {
                        // Stats are computed before the callback so it sees this cycle's
                        // BandwidthData. The task is then requeued and becomes due one interval
                        // after its last start.
                        task.UpdateStats();
                        if (_polled != null)
                        {
                            _polled(task);
                        }
                        
                        // Task should be executed again
                        AddTaskToQueue(task);
                    }
                }
            }
        }

        /// <summary>
        /// Called from the SNMP response callback. Work is handed to the response listeners instead
        /// of being done here.
        /// </summary>
        private void TaskCompleted(PollTask task)
        {
            // Put task to completed queue
            AddResponseToQueue(task);
        }
        #endregion

        /// <summary>
        /// Reapplies credential, address, timeout and retries to every task. The new values are
        /// used from each task's next request.
        /// </summary>
        internal void UpdateSettings()
        {
            lock (_syncObj)
            {
                foreach (var t in _listTasks)
                {
                    t.UpdateSettings();
                }
            }
        }
    }
}
