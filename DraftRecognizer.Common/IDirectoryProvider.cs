/*
 * Builds the on-disk locations used by the server under the machine-wide common application data
 * folder. Each database-level getter calls the one above it and creates any missing directory on
 * the way. Asking for a path therefore also leaves the folder tree in place, though
 * GetIndexDatabasePath creates only the directory, not the file. DatabaseName must be set before
 * the database-level getters are used.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace DraftRecognizer.Common
{
    public interface IDirectoryProvider
    {
        string DatabaseName { get; set; }
        string GetServerDirectory();
        string GetDatabaseDirectory();
        string GetIndexDatabasePath();
        string GetThumbDirectory();
        string GetSettingsPath();
    }

    public class RecognizerDirectoryProvider : IDirectoryProvider
    {
        public string DatabaseName { get; set; }

        public string GetServerDirectory()
        {
            var commonApp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            var draftServerDirectory = Path.Combine(commonApp, "WELLETEC", "Pilot-DraftSearch-Server");
            if (!Directory.Exists(draftServerDirectory))
            {
                Directory.CreateDirectory(draftServerDirectory);
            }

            return draftServerDirectory;
        }

        public string GetDatabaseDirectory()
        {
            var serverDirectory = GetServerDirectory();

            // Path.Combine throws ArgumentNullException when DatabaseName is still null.
            var draftDatabaseDirectory = Path.Combine(serverDirectory, "Databases", DatabaseName);
            if (!Directory.Exists(draftDatabaseDirectory))
            {
                Directory.CreateDirectory(draftDatabaseDirectory);
            }

            return draftDatabaseDirectory;
        }

        public string GetIndexDatabasePath()
        {
            var draftDatabaseDirectory = GetDatabaseDirectory();
            return Path.Combine(draftDatabaseDirectory, "draftIndex.dbp");
        }

        public string GetThumbDirectory()
        {

            var draftDatabaseDirectory = GetDatabaseDirectory();

            var thumbsDirectory = Path.Combine(draftDatabaseDirectory, "Thumbs");
            if (!Directory.Exists(thumbsDirectory))
            {
                Directory.CreateDirectory(thumbsDirectory);
            }

            return thumbsDirectory;
        }

        /// <summary>
        /// The base class throws here, so a settings path is available only from a subclass that
        /// overrides this virtual method.
        /// </summary>
        public virtual string GetSettingsPath()
        {
            throw new NotImplementedException();
        }

    }
}
