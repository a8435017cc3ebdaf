/*
 * Contract for downloading the file an INFile describes, with the result returned as a string.
 */
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection.Remote
{
    public interface IFileLoader
    {
        string Download(INFile inFile);
    }
}
