/*
 * Writes timestamped log lines to a file that is created or truncated at construction, and
 * prefixes errors and debug lines with a tag. One lock serializes every write with Dispose. After
 * disposal the writer is null, so later log calls write nothing.
 */
using System;
using System.IO;

namespace Syvidor.Daltavia.Stubble
{
    class FileLog : ILog, IDisposable
    {
        private FileStream _stream;
        private StreamWriter _writer;
        private readonly object _syncObj = new object();

        public FileLog(string path)
        {
            // Create truncates an existing file, so no bytes of an older log remain.
            _stream = System.IO.File.Create(path);
            _writer = new StreamWriter(_stream);
        }

        public void Message(string msg)
        {
            lock (_syncObj)
            {
                // The timestamp uses local time in the current culture's long time format; text
                // can stay buffered until Dispose flushes it.
                _writer?.WriteLine("[{0}] {1}", DateTime.Now.ToLongTimeString(), msg);
            }
        }

        public void Error(string msg)
        {
            lock (_syncObj)
            {
                _writer?.WriteLine("[{0}] ERROR: {1}", DateTime.Now.ToLongTimeString(), msg);
            }
        }

        public void Debug(string msg)
        {
            lock (_syncObj)
            {
                _writer?.WriteLine("[{0}] DEBUG: {1}", DateTime.Now.ToLongTimeString(), msg);
            }
        }

        public void Dispose()
        {
            lock (_syncObj)
            {
                if (_writer != null)
                {
                    _writer.Flush();
                    _writer.Dispose();
                    _writer = null;
                }
                _stream?.Dispose();
                _stream = null;
            }
        }
    }
}
