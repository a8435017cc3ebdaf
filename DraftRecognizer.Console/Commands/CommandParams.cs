/*
 * Describes one console command: its aliases, help text, the parameter labels shown in help, and
 * the handler that receives the raw arguments.
 */
using System.Collections.Generic;

namespace DraftRecognizer.Console.Commands
{
    internal class CommandParams
    {
        public delegate void FunctionDelegate(string[] args);

        public string Description;
        public FunctionDelegate Function;
        public List<string> Names = new List<string>();

        public List<string> Params = new List<string>();
    }
}
