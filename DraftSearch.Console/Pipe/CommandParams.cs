/*
 * Describes one command-line command: its aliases, the parameter placeholders shown in help, its
 * description, and the handler called with the full argument array.
 */
using System.Collections.Generic;

namespace DraftSearch.Console.Pipe
{
    internal class CommandParams
    {
        public string Description;
        public FunctionDelegate Function;
        public List<string> Names = new List<string>();
        public List<string> Params = new List<string>();
        public delegate void FunctionDelegate(string[] args);
    }
}
