/*
 * Turns Pilot object changes into search-index jobs. Each added, updated or deleted object becomes
 * a model that holds the object id and, except for deletions, the local path of its first
 * supported file. The matching index operation on that model is then queued as a Hangfire
 * background job. The task-returning overload runs the synchronous one on the thread pool with the
 * change's new object state. Objects that have no supported file are skipped without any error.
 */
using Ascon.Pilot.DataClasses;
using Hangfire;
using Pilot.Connection;
using Pilot.Connection.Remote;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using DraftSearch.Server.Processor;

namespace DraftSearch.Server
{
    /// <summary>
    /// class  handlers actions with base objects in Pilot (add, update etc..) 
    /// </summary>
    internal class ChangeProcessor : IChangeProcessor
    {
        private readonly IFileLoader _fileLoader;

        public ChangeProcessor(IFileLoader fileLoader)
        {
            _fileLoader = fileLoader;
        }

        public Task Process(ChangeType changeType, DChange change)
        {
            // Only the New state of the change is passed on, so deletions are also judged by the
            // object's new snapshot.
            return Task.Run(() => Process(changeType, change.New));
        }

        public void Process(ChangeType changeType, DObject document)
        {
            switch (changeType)
            {
                case ChangeType.Added:
                    var addingModel = CreateModel(document);
                    if (addingModel == null)
                        return;
               
                    BackgroundJob.Enqueue<ISearchIndex>(j => j.AddDocument(addingModel));
                    break;
                case ChangeType.Updated:
                    var updatingModel = CreateModel(document);
                    if (updatingModel == null)
                        return;
               
                    BackgroundJob.Enqueue<ISearchIndex>(j => j.UpdateDocument(updatingModel));
                    break;
                case ChangeType.Deleted:
                    // Deletion passes false, so no file is downloaded and the model carries only
                    // the object id.
                    var deletingModel = CreateModel(document, false);
                    if (deletingModel == null)
                        return;
               
                    BackgroundJob.Enqueue<ISearchIndex>(j => j.DeleteDocument(deletingModel));
                    break;
                default:
                    // Any ChangeType value other than the three handled above is rejected here.
                    throw new ArgumentOutOfRangeException("changeType", changeType, null);
            }
        }

        private Model CreateModel(DObject document, bool downloadFile = true)
        {
            // Only the first file whose name passes SupportedFiles.IsSupported is used; for a
            // snapshot holding "a.pdf" and "b.xps", b.xps is chosen.
            var file = document.ActualFileSnapshot.Files.FirstOrDefault(f => SupportedFiles.IsSupported(f.Name));
            if (file == null)  return null;
          
            var extension = Path.GetExtension(file.Name);
            if (string.IsNullOrEmpty(extension)) return null;
          
            var model = new Model { ObjectId = document.Id };

            if (downloadFile)
            {
                // When downloadFile is false, FilePath stays unset on the model.
                model.FilePath = _fileLoader.Download(file);
            }
            return model;
        }
    }
}
