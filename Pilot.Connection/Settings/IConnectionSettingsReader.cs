/*
 * Internal contract to load and store connection settings as one object.
 */
namespace Pilot.Connection.Settings
{
    internal interface IConnectionSettingsReader
    {
        ConnectionSettings Read();
        void Save(ConnectionSettings connectionSettings);
    }
}
