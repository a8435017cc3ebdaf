/*
 * Implements IOutput directly on System.Console, so CommandsController and CommandSender reach the
 * console only through this interface when they write text or read lines and keystrokes.
 */
using System;
using DraftSearch.Console.Pipe;

namespace DraftSearch.Console
{
    internal class ConsoleOutput : IOutput
    {
        public void WriteLine(string message = null)
        {
            System.Console.WriteLine(message);
        }

        public void Write(string message = null)
        {
            System.Console.Write(message);
        }

        public string ReadLine()
        {
            return System.Console.ReadLine();
        }

        /// <summary>
        /// With intercept set to true the pressed key is not echoed, which GetPassword relies on to
        /// mask what the user types.
        /// </summary>
        public ConsoleKeyInfo ReadKey(bool intercept)
        {
            return System.Console.ReadKey(intercept);
        }
    }
}
