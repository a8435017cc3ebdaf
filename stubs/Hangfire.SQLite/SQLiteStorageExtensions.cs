// Stand-in for the Hangfire.SQLite package, which is not served: the one call this project makes,
// handed on to the served Hangfire.Storage.SQLite, which takes a file path, not a connection string.
using System;
using System.Text.RegularExpressions;
using Hangfire.Storage.SQLite;

namespace Hangfire.SQLite
{
    public class SQLiteStorageOptions
    {
        /// <summary>
        /// Hangfire.Storage.SQLite makes its tables whenever they are missing, so the schema is
        /// prepared either way.
        /// </summary>
        public bool PrepareSchemaIfNecessary { get; set; } = true;
    }

    public static class SQLiteStorageExtensions
    {
        private static readonly Regex DataSource = new Regex(@"Data Source=([^;]*)", RegexOptions.IgnoreCase);

        public static IGlobalConfiguration<SQLiteStorage> UseSQLiteStorage(
            this IGlobalConfiguration configuration, string connectionString, SQLiteStorageOptions options)
        {
            var match = DataSource.Match(connectionString);
            if (!match.Success)
                throw new ArgumentException("The connection string names no Data Source.", nameof(connectionString));
            return configuration.UseSQLiteStorage(match.Groups[1].Value.Trim(), new Hangfire.Storage.SQLite.SQLiteStorageOptions());
        }
    }
}
