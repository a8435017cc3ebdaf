using System.IO;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using DraftRecognizer.Common;

namespace Pilot.Connection.Remote
{
    /// <summary>
    /// Writes a file's body from the archive into the server directory's Files folder, named by the
    /// file's id plus its extension (the name the recognizer keys index rows and thumbnails by), and
    /// returns the path. The file is outside the database directory, which clearing the index
    /// deletes.
    /// </summary>
    public class FileLoader : IFileLoader
    {
        private readonly IFileArchiveApi _fileArchiveApi;
        private readonly IDirectoryProvider _directoryProvider;

        public FileLoader(IFileArchiveApi fileArchiveApi, IDirectoryProvider directoryProvider)
        {
            _fileArchiveApi = fileArchiveApi;
            _directoryProvider = directoryProvider;
        }

        public string Download(INFile inFile)
        {
            var directory = Directory.CreateDirectory(Path.Combine(_directoryProvider.GetServerDirectory(), "Files"));
            var path = Path.Combine(directory.FullName, inFile.Id + Path.GetExtension(inFile.Name));
            File.WriteAllBytes(path, _fileArchiveApi.GetFile(inFile.Id));
            return path;
        }
    }
}
