/*
 * Holds the pipe name the admin pipe server listens on.
 */
namespace DraftSearch.Server.Pipe
{
    public class PipeName
    {
        public const string PIPE_NAME = "pilot_draft_search_server";
    }
}
