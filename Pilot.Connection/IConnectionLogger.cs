/*
 * Minimal logging contract for connection code, covering text messages and exceptions.
 */
using System;

namespace Pilot.Connection
{
    public interface IConnectionLogger
    {
        void Info(string message);

        void Error(Exception exception);
    }
}
