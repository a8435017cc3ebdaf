/*
 * Holds a search request together with its request id and an associated named pipe server stream.
 */
using DraftRecognizer.Common;
using System;
using System.IO.Pipes;

namespace DraftSearch.Server.Processor
{
   public class SearchRequestState
    {
        public NamedPipeServerStream Pipe { get; set; }

        public DraftSearchRequest Request { get; set; }

        public Guid RequestId { get; set; }
    }
}
