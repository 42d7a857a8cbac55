// Stand-in for the maker's logging wrapper ValteMex.Logging.Log, which cannot be had here.
// Every call is handed on to log4net.
using System;
using log4net;

namespace ValteMex.Logging
{
    public class Log
    {
        private readonly ILog _log;

        public Log()
            : this(typeof(Log))
        {
        }

        public Log(Type type)
        {
            _log = LogManager.GetLogger(type);
        }

        public void Debug(object message)
        {
            _log.Debug(message);
        }

        public void Debug(object message, Exception exception)
        {
            _log.Debug(message, exception);
        }

        public void DebugFormat(string format, params object[] args)
        {
            _log.DebugFormat(format, args);
        }

        public void Error(object message, Exception exception)
        {
            _log.Error(message, exception);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            _log.ErrorFormat(format, args);
        }
    }
}
