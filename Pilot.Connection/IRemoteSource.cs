/*
 * Internal contract for reading a database's id, versioned metadata and objects by id from a
 * remote source, opening the database and submitting a changeset.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection
{
    internal interface IRemoteSource
    {
        Guid GetDatabaseId();
        /// <summary>
        /// Metadata is requested for a specific version number.
        /// </summary>
        INMetadata GetMetadata(long version);
        IEnumerable<INObject> GetObjects(Guid[] ids);
        DDatabaseInfo OpenDatabase();
        DChangeset Change(DChangesetData changes);
    }
}
