/*
 * Defines the command names, each in a long form and a one-letter short form that the controller
 * treats alike. The console and service switches have no short form and no case in the controller.
 */
namespace DraftSearch.Server.Pipe
{
    public class PipeCommandNames
    {
        public const string CONNECT_COMMAND = "--connect";
        public const string SHORT_CONNECT_COMMAND = "-c";

        public const string VERSION_COMMAND = "--version";
        public const string SHORT_VERSION_COMMAND = "-v";

        public const string BACKUP_COMMAND = "--backup";
        public const string SHORT_BACKUP_COMMAND = "-b";

        public const string INDEX_COMMAND = "--index";
        public const string SHORT_INDEX_COMMAND = "-i";
        
        public const string STATUS_COMMAND = "--status";
        public const string SHORT_STATUS_COMMAND = "-s";

        public const string RUN_AS_CONSOLE_COMMAND = "--console";
        public const string RUN_AS_SERVICE_COMMAND = "--service";
    }
}
