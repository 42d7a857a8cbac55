/*
 * Lets only one instance of an application run per logon session, and lets later instances pass a
 * line of text to the first one. StartServer creates a session-local named mutex, and whichever
 * process creates it first becomes the owner. The owner listens on a named pipe, and
 * SendSingletonMessage in any other process connects to that pipe and writes one line. Each line
 * received is raised as MessageReceived on a thread-pool thread, and then the listener is
 * re-armed.
 */
using ValteMex.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace RBM
{
    public class NamedPipeSingletonMessageArgs : EventArgs
    {
        public string Message;
    }

    class NamedPipeSingleton
    {
        readonly Log Log = new Log();

        public event EventHandler<NamedPipeSingletonMessageArgs> MessageReceived;

        // fields
        static readonly string _logContext = "NamedPipeSingleton";
        /// <summary>
        /// Adding the session id gives each logon session its own pipe and mutex name.
        /// </summary>
        string _pipeName;
        /// <summary>
        /// The mutex is never acquired; only whether its name already exists matters, so the handle
        /// is kept open here.
        /// </summary>
        Mutex _mutex;
        bool _isOwner;

        public NamedPipeSingleton(string appName)
        {
            _pipeName = string.Format("Northwind_Singleton_{0}_{1}_Pipe", appName, Process.GetCurrentProcess().SessionId);
        }

        public bool StartServer()
        {
            // Repeated calls after a successful start create no second mutex or listener.
            if (_isOwner)
            {
                return true;
            }

            string mutexName = string.Format("Local\\{0}", _pipeName);
            // _isOwner is the constructor's createdNew result, which is false if any open handle
            // already holds this name.
            _mutex = new Mutex(false, mutexName, out _isOwner);

            if (!_isOwner)
            {
                return false;
            }

            BeginWaitForConnection();

            return true;
        }

        public bool IsSingletonOwner() { return _isOwner; }

        public bool SendSingletonMessage(string msg)
        {
            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.None, TokenImpersonationLevel.Identification))
                {
                    // If no server stream exists within 250 ms this throws, and the catch returns
                    // false.
                    pipeClient.Connect(250);
                    StreamWriter sw = new StreamWriter(pipeClient);
                    sw.AutoFlush = true;
                    sw.WriteLine(msg);
                    // Blocks until the server has read the bytes, so disposing the client does not
                    // drop the message.
                    pipeClient.WaitForPipeDrain();

                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error sending message to singleton. {0}", e);
                return false;
            }
        }

        void BeginWaitForConnection()
        {
            try
            {
                PipeSecurity pSecurity = new PipeSecurity();
                pSecurity.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                // One instance, inbound only; buffer sizes of 0 leave sizing to the system.
                NamedPipeServerStream pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pSecurity);
                pipeServer.BeginWaitForConnection(EndWaitForConnection, pipeServer);
            }
            catch (Exception e)
            {
                Log.Error("Error starting async wait for connection. {0}", e);
            }
        }

        void EndWaitForConnection(IAsyncResult iar)
        {
            try
            {
                string msg;
                using (NamedPipeServerStream pipeServer = (NamedPipeServerStream)iar.AsyncState)
                {
                    pipeServer.EndWaitForConnection(iar);
                    StreamReader sr = new StreamReader(pipeServer);
                    // Only the first line is read; any further lines from the sender are dropped.
                    msg = sr.ReadLine();
                }
                // Runs on a thread-pool thread after the stream is disposed, so handlers must
                // marshal to a UI thread themselves.
                OnMessageReceived(msg);
            }
            catch (Exception e)
            {
                Log.Error("Error processing named pipe message. {0}", e);
            }

            // Re-arm only after the handler returns, or after a failed read or handler; the pipe
            // allows one instance, so a second sender waits or times out until the next server
            // stream exists.
            BeginWaitForConnection();

        }

        protected virtual void OnMessageReceived(string msg)
        {
            NamedPipeSingletonMessageArgs args = new NamedPipeSingletonMessageArgs();
            args.Message = msg;
            // The local copy keeps an unsubscribe between the null check and the call from causing
            // a null call.
            EventHandler<NamedPipeSingletonMessageArgs> handler = this.MessageReceived;
            if (handler != null)
                handler(this, args);
        }
    }
}
