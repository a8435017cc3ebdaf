/*
 * Implements the search index by running a separate recognizer console process for each job and
 * waiting for it to exit. Adding, updating, deleting and clearing pass the database name and
 * document arguments on the command line, and all but clearing then delete the document's
 * temporary file. Searching opens a named pipe and starts the recognizer with the search command.
 * Once it connects, the request goes out as JSON, a SearchResult comes back, thumbnails are
 * attached from the thumbnail folder and the result is published for the request id. Init must be
 * called before any job, since each job reads the directory provider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using Ascon.Pilot.Server.Api.Contracts;
using DraftRecognizer.Common;
using log4net;
using Newtonsoft.Json;
using Pilot.Connection.Remote;

namespace DraftSearch.Server.Processor
{
    public class DraftSearchIndex : ISearchIndex
    {
        /// <summary>
        /// Looked up under a DraftRecognizer folder beside this assembly; the constructor fails
        /// with FileNotFoundException if it is missing.
        /// </summary>
        private static readonly string RecognizerFileName = Path.Combine("DraftRecognizer", "DraftRecognizer.Console.exe");

        private static readonly ILog Logger = LogManager.GetLogger(typeof(DraftSearchIndex));
        private readonly string _recognizerExePath;
        private IDirectoryProvider _directoryProvider;
        private IRemoteCommandsApi _remoteCommandsApi;

        public DraftSearchIndex()
        {
            _recognizerExePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, RecognizerFileName);
            if (!File.Exists(_recognizerExePath))
                throw new FileNotFoundException(null, _recognizerExePath);
        }

        public void Init(IDirectoryProvider directoryProvider, IRemoteCommandsApi remoteCommandsApi)
        {
            _directoryProvider = directoryProvider;
            _remoteCommandsApi = remoteCommandsApi;
        }

        public void AddDocument(Model model)
        {
            Logger.Info($"Add document {model.ObjectId}");
            RunCmd(CommandNames.RECOGNIZE_COMMAND_NAME, _directoryProvider.DatabaseName, model.FilePath, model.ObjectId.ToString());
            // Runs only after a zero exit code, since RunCmd throws otherwise and the file then
            // stays.
            CleanupModel(model);
        }

        public void UpdateDocument(Model model)
        {
            Logger.Info($"Update document {model.ObjectId}");
            RunCmd(CommandNames.RECOGNIZE_COMMAND_NAME, _directoryProvider.DatabaseName, model.FilePath, model.ObjectId.ToString());
            CleanupModel(model);
        }

        public void DeleteDocument(Model model)
        {
            Logger.Info($"Delete document {model.ObjectId}");
            // Deletion passes only the object id, but the file at FilePath is still removed if one
            // exists.
            RunCmd(CommandNames.DELETE_COMMAND_NAME, _directoryProvider.DatabaseName, model.ObjectId.ToString());
            CleanupModel(model);
        }

        public void Search(DraftSearchRequest request, Guid requestId)
        {
            // Waiting starts before the recognizer process is launched, so a connection can be
            // accepted while RunCmd blocks until the process exits. The exchange itself runs in
            // the callback on another thread.
            var pipe = new NamedPipeServerStream(CommandNames.RECOGNIZER_PIPE_NAME, PipeDirection.InOut);
            var requestState = new SearchRequestState
            {
                Pipe = pipe,
                RequestId = requestId,
                Request = request
            };
            pipe.BeginWaitForConnection(WaitForConnectionCallBack, requestState);
            try
            {
                RunCmd(CommandNames.SEARCH_COMMAND_NAME, _directoryProvider.DatabaseName);
            }
            catch (Exception)
            {
                // Closing ends the pending wait, so the next search can open the pipe again; the
                // callback then finds the pipe not connected and publishes Failed with no payload,
                // the requester's one result.
                pipe.Close();
            }
        }

        private void CleanupModel(Model model)
        {
            if (File.Exists(model.FilePath))
                File.Delete(model.FilePath);
        }

        private void WaitForConnectionCallBack(IAsyncResult ar)
        {
            var state = (SearchRequestState) ar.AsyncState;
            if (state == null) return;

            if (state.Pipe == null || !state.Pipe.IsConnected)
            {
                _remoteCommandsApi.PublishCommandResults(state.RequestId, null, ServerCommandResult.Failed);
            }
            else
            {
                try
                {
                    var stream = new StreamString(state.Pipe);
                    stream.SendCommand(JsonConvert.SerializeObject(state.Request));
                    // The answer is read after the request is sent on the same stream, so both
                    // sides take turns on one connection.
                    var answer = stream.ReadAnswer();
                    var searchResult = JsonConvert.DeserializeObject<SearchResult>(answer);
                    LoadThumbnail(searchResult.Found);
                    // The result is serialized again as UTF-8 JSON bytes after the thumbnails are
                    // filled in.
                    var search = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(searchResult));
                    _remoteCommandsApi.PublishCommandResults(state.RequestId, search, ServerCommandResult.Success);
                }
                catch (Exception ex)
                {
                    Logger.Error("Unable to receive search result", ex);
                    _remoteCommandsApi.PublishCommandResults(state.RequestId, null, ServerCommandResult.Failed);
                }
                finally
                {
                    state.Pipe.Close();
                    state.Pipe.EndWaitForConnection(ar);
                }
            }
        }

        private void LoadThumbnail(IList<SearchResultItem> searchResult)
        {
            foreach (var resultItem in searchResult)
            {
                // For a ThumbName "a1", the file read is a1.xps in the directory provider's
                // thumbnail folder.
                var thumbPath = Path.Combine(_directoryProvider.GetThumbDirectory(), resultItem.ThumbName + ".xps");
                byte[] content = null;
                try
                {
                    using (var thumb = new FileStream(thumbPath, FileMode.Open, FileAccess.Read))
                    {
                        // An empty file leaves a zero-length array and is logged, and a file that
                        // cannot be opened leaves null. Either way the item stays in the result.
                        content = new byte[thumb.Length];
                        if (thumb.Length > 0)
                            thumb.Read(content, 0, (int)thumb.Length);
                        else
                            Logger.Error($"Cannot load thumbnail {thumbPath}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"Cannot open thumbnail {thumbPath}", ex);
                }
                resultItem.Thumbnail = content;
            }
        }

        public void Clear()
        {
            Logger.Info("Clear index");
            RunCmd(CommandNames.CLEAR_INDEX_COMMAND_NAME, _directoryProvider.DatabaseName);
        }

        private void RunCmd(params string[] args)
        {
            var startInfo = new ProcessStartInfo(_recognizerExePath);
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg ?? string.Empty);
            using var process = new Process
            {
                StartInfo = startInfo
            };
            process.Start();
            process.WaitForExit();

            // A non-zero exit code is logged and thrown, which fails the Hangfire job for good,
            // since no retries are set.
            if (process.ExitCode != 0)
            {
                var errorMessage = $"{Path.GetFileName(_recognizerExePath)} exited with code {process.ExitCode}";
                Logger.Error(errorMessage);
                throw new InvalidOperationException(errorMessage);
            }
        }

        public void Dispose() {}
    }
}
