/*
 * Directory provider that places the settings file inside the server directory supplied by the
 * RecognizerDirectoryProvider base class.
 */
using System.IO;
using DraftRecognizer.Common;

namespace DraftSearch.Console.DirectoryProvider
{
    internal class WinDirectoryProvider : RecognizerDirectoryProvider
    {
        private readonly string _settingsFileName;
        public WinDirectoryProvider(string settingsFileName)
        {
            _settingsFileName = settingsFileName;
        }
        public override string GetSettingsPath()
        {
            // For a settings file name of "conn.json" this yields "<server directory>/conn.json",
            // joined with the platform's separator.
            return Path.Combine(GetServerDirectory(), _settingsFileName);
        }
    }
}
