/*
 * Carries a document's object id and its temporary file path to index jobs.
 */
using System;

namespace DraftSearch.Server.Processor
{
    public class Model
    {
        public string FilePath { get; set; }
        public Guid ObjectId { get; set; }
    }
}
