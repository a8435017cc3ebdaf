/*
 * Constants shared by server code: its display name, its service name and a numeric license code.
 */
namespace DraftRecognizer.Common
{
    public static class ServerFriendlyName
    {
        public const string SERVER_FRIENDLY_NAME = "Pilot-DraftSearch-Server";
        public const string SERVICE_FRIENDLY_NAME = "PilotDraftSearchServer";
    }

    public static class ServerLicense
    {
        public const int LICENSE_CODE = 111;
    }
}
