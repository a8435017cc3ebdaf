/*
 * Forwards connection log messages and exceptions to both a log4net logger and the console, so
 * each entry is recorded in the log and also shown to an interactive user.
 */
using Pilot.Connection;
using System;
using log4net;

namespace DraftSearch.Console
{
    internal class ConnectionLogger : IConnectionLogger
    {
        private readonly ILog _log;

        public ConnectionLogger(ILog log)
        {
            _log = log;
        }

        public void Info(string message)
        {
            _log.Info(message);
            System.Console.WriteLine(message);
        }

        public void Error(Exception exception)
        {
            _log.Error(exception);
            System.Console.WriteLine(exception);
        }
    }
}
