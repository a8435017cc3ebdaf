// Stand-in for the document server's data classes: plain in-memory types with only the members
// that this project and the stand-in server call. Not the server's own library.
using System;
using System.Collections.Generic;

namespace Ascon.Pilot.DataClasses
{
    public enum ChangeType
    {
        Added,
        Updated,
        Deleted
    }

    public interface INObject
    {
    }

    public interface INFile
    {
        Guid Id { get; }
        string Name { get; }
    }

    public class DFile : INFile
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class DFilesSnapshot
    {
        public List<DFile> Files { get; } = new List<DFile>();
    }

    public class DObject : INObject
    {
        public Guid Id { get; set; }
        public int TypeId { get; set; }
        public DFilesSnapshot ActualFileSnapshot { get; } = new DFilesSnapshot();
    }

    public class DChange
    {
        public DObject New { get; set; }
    }

    public class DChangeset
    {
    }

    public class DChangesetData
    {
        public List<DChange> Changes { get; } = new List<DChange>();
    }

    public enum SearchKind
    {
        Full
    }

    public class DSearchRequest
    {
        public SearchKind SearchKind { get; set; }
        public string SearchString { get; set; }
    }

    public class DSearchDefinition
    {
        public Guid Id { get; set; }
        public DSearchRequest Request { get; } = new DSearchRequest();
    }

    public class DSearchResult
    {
        public Guid SearchDefinitionId { get; set; }
        public List<Guid> Found { get; } = new List<Guid>();
    }

    public class DDatabaseInfo
    {
        public Guid DatabaseId { get; set; }
        public long MetadataVersion { get; set; }
    }

    public class MType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool HasFiles { get; set; }
    }

    public interface INMetadata
    {
        IReadOnlyList<MType> Types { get; }
    }

    public class DMetadata : INMetadata
    {
        public DMetadata(IReadOnlyList<MType> types)
        {
            Types = types;
        }

        public IReadOnlyList<MType> Types { get; }
    }

    /// <summary>
    /// Asks the server for a change notice whenever an object of the given change type carries a
    /// file with the given extension.
    /// </summary>
    public class DRule
    {
        public Guid Id { get; set; }
        public ChangeType ChangeType { get; set; }
        public string FileExtension { get; set; }
    }
}
