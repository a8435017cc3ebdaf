/*
 * Contract for handling a change of a given type, either asynchronously for a change record or
 * synchronously for an object.
 */
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection
{
    public interface IChangeProcessor
    {
        Task Process(ChangeType changeType, DChange change);

        void Process(ChangeType changeType, DObject document);
    }
}
