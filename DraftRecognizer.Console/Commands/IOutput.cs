/*
 * Abstracts console reading and writing so commands can print through any implementation.
 */
using System;

namespace DraftRecognizer.Console.Commands
{
    internal interface IOutput
    {
        void WriteLine(string message = null);
        void Write(string message = null);
        string ReadLine();
        ConsoleKeyInfo ReadKey(bool intercept);
    }
}
