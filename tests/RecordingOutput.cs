using System;
using System.Collections.Generic;
using System.Text;
using DraftSearch.Console.Pipe;

namespace DraftSearch.Tests
{
    /// <summary>
    /// Console stand-in for the command client: records what is written and answers reads from the
    /// lines and keys a test gives.
    /// </summary>
    internal class RecordingOutput : IOutput
    {
        private readonly StringBuilder _text = new StringBuilder();

        public Queue<string> Lines { get; } = new Queue<string>();
        public Queue<ConsoleKeyInfo> Keys { get; } = new Queue<ConsoleKeyInfo>();
        public string Text => _text.ToString();

        public void WriteLine(string message = null) => _text.AppendLine(message);

        public void Write(string message = null) => _text.Append(message);

        public string ReadLine() => Lines.Dequeue();

        public ConsoleKeyInfo ReadKey(bool intercept) => Keys.Dequeue();
    }
}
