/*
 * Abstracts console text output, line input and single-key input for the command-line client.
 */
using System;

namespace DraftSearch.Console.Pipe
{
    internal interface IOutput
    {
        void WriteLine(string message = null);
        void Write(string message = null);
        string ReadLine();
        
        ConsoleKeyInfo ReadKey(bool intercept);
    }
}
