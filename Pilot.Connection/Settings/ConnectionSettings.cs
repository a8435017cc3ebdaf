using System.IO;
using DraftRecognizer.Common;
using Newtonsoft.Json;

namespace Pilot.Connection.Settings
{
    /// <summary>
    /// The last good connection: where to and as whom.
    /// </summary>
    internal class ConnectionSettings
    {
        public string Url { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Keeps the settings as a JSON file at the directory provider's settings path; Read gives null
    /// when there is no file.
    /// </summary>
    internal class ConnectionSettingsReader : IConnectionSettingsReader
    {
        private readonly IDirectoryProvider _directoryProvider;

        public ConnectionSettingsReader(IDirectoryProvider directoryProvider)
        {
            _directoryProvider = directoryProvider;
        }

        public ConnectionSettings Read()
        {
            var path = _directoryProvider.GetSettingsPath();
            if (!File.Exists(path))
                return null;
            return JsonConvert.DeserializeObject<ConnectionSettings>(File.ReadAllText(path));
        }

        public void Save(ConnectionSettings connectionSettings)
        {
            File.WriteAllText(_directoryProvider.GetSettingsPath(), JsonConvert.SerializeObject(connectionSettings, Formatting.Indented));
        }
    }
}
