using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace XR.ManageCache
{
    /// <summary>
    /// Writes the listing off the main thread. It polls every 500 ms and only writes the latest
    /// text, so intermediate saves can be skipped.
    /// </summary>
    public class ServerCacheFileWriter
    {
        private readonly CancellationTokenSource _cancelSource = new CancellationTokenSource();
        private readonly CancellationToken _cancelToken;

        private readonly object _textToWriteLock = new object();
        private string _textToWrite;

        private readonly object _cacheUnderstandingFileLock = new object();
        private string _cacheUnderstandingFile;
        
        // Because of concurrency issues we have to use a cheeky method of writing the file. We pass text in as we would when using File.WriteAllText,
        // but what is given is placed within a lock. The file writer goes into it's own lock, takes out the text, then asynchronously writes the
        // contents to the file. This means that any opens of the file should be fine in trying to read from it.

        public ServerCacheFileWriter(string cacheUnderstandingFile)
        {
            _cacheUnderstandingFile = cacheUnderstandingFile;
            _cancelToken = _cancelSource.Token;
            // The loop runs for the life of the process; nothing here ever cancels the token
            // source.
            Task.Run(WriteCacheUnderstandingToFile, _cancelToken);
        }


        public void AlterCacheUnderstandingFilePath(string newCacheUnderstandingFile)
        {
            lock (_cacheUnderstandingFileLock)
            {
                _cacheUnderstandingFile = newCacheUnderstandingFile;
            }
        }


        public void WriteToCacheUnderstanding(string newUnderstanding)
        {
            lock (_textToWriteLock)
            {
                _textToWrite = newUnderstanding;
            }
        }


        private async void WriteCacheUnderstandingToFile()
        {
            string fileName; // get a localised copy in case someone updates the filename
            string textToWrite = null;
            lock (_cacheUnderstandingFileLock) { fileName = _cacheUnderstandingFile; }

            while (true)
            {
                if (_cancelToken.IsCancellationRequested) { return; }

                bool writeUnderstanding = false;
                lock (_textToWriteLock)
                {
                    if (!string.IsNullOrEmpty(_textToWrite))
                    {
                        textToWrite = _textToWrite;
                        // The slot is reset to empty, which works as the "nothing pending" marker,
                        // so an empty listing text would never be written.
                        _textToWrite = string.Empty;
                        writeUnderstanding = true;
                    }
                }

                lock (_cacheUnderstandingFileLock)
                {
                    if (fileName != _cacheUnderstandingFile)
                    {
                        fileName = _cacheUnderstandingFile;
                        // need to force a write if the filename has changed
                        writeUnderstanding = !string.IsNullOrEmpty(textToWrite);
                    }
                }

                if (writeUnderstanding)
                {
                    try
                    {
                        using (var sw = new StreamWriter(fileName, false))
                        {
                            await sw.WriteAsync(textToWrite);
                            await sw.FlushAsync();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        UnityEngine.Debug.LogError(ex.Message);
                    }
                }

                // This delay sets the write rate. A save made right before the process exits may
                // be lost.
                await Task.Delay(500);
            }
        }
    }
}
