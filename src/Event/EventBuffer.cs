using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DRAVETIA.Event
{
    /// <summary>
    /// Two-file event queue. New events are appended to the "in" file and batches are read from the
    /// "out" file. Once the out file is emptied, Swap exchanges the roles. Each file's role is kept
    /// in PlayerData so it survives a restart. Each record is a 4-byte BitConverter length followed
    /// by its UTF-8 bytes.
    /// </summary>
    internal class EventBuffer : IDisposable
    {
        private static readonly string PF_IN_FILE = "DRAVETIA_EVTBUFF_IN";
        private static readonly string PF_OUT_FILE = "DRAVETIA_EVTBUFF_OUT";
        private static readonly string PF_OUT_OFFSET = "DRAVETIA_EVTBUFF_OFFSET";

        private static readonly string FILE_ONE = "EventsA";
        private static readonly string FILE_TWO = "EventsB";

        private static readonly long MAX_EVENT_SIZE_BYTES = 9999;      // 9999 bytes.
        private static readonly short EVENT_BLOCK_SIZE_LENGTH = 4;     // Int32.

        private bool _initialised = false;
        private bool _disposed = false;
        /// <summary>
        /// Static, like RecoveryOffset and the lock, so every instance shares one read position.
        /// </summary>
        static private int readOffset = 0;  // no need for persistance, RecoveryOffset handles it.

        private Stream _infs = null;
        private Stream _outfs = null;

        private static readonly object _lock = new object();

        internal EventBuffer(string dir)
        {
            Logger.LogDebug("Starting EventBuffer");
            if (InitialiseFileStreams(dir))
            {
                _initialised = true;
            }
            else
            {
                Logger.LogError("Failed to initialise EventBuffer in " + dir);
            }
        }

        internal bool IsInitialised
        {
            get
            {
                return _initialised;
            }
        }

        /// <summary>
        /// Persisted copy of the read position, so a restart resumes where reading stopped.
        /// </summary>
        private static int RecoveryOffset
        {
            get { return PlayerData.GetInt(PF_OUT_OFFSET, 0); }
            set { PlayerData.SetInt(PF_OUT_OFFSET, value); }
        }

        internal bool Push(string evt)
        {
            lock (_lock)
            {
                if (!_initialised)
                {
                    Logger.LogError("EventBuffer not initialised");
                    return false;
                }
                return PushEvent(evt, _infs);
            }
        }

        internal bool Swap()
        {
            lock (_lock)
            {
                // Swaps only when the out file is fully drained, so unread events are never
                // overwritten.
                if (_initialised && _outfs.Length == 0)
                {
                    SwapStreams(ref _infs, ref _outfs);
                    // Keys are read crosswise: the old in name becomes the out name and vice
                    // versa, mirroring the stream swap.
                    string outFile = PlayerData.GetString(PF_IN_FILE, "");
                    string inFile = PlayerData.GetString(PF_OUT_FILE, "");
                    if (string.IsNullOrEmpty(outFile) || string.IsNullOrEmpty(inFile))
                    {
                        Logger.LogWarning("File path from PlayerPrefs is missing, did you DeleteAll?");
                    }
                    else
                    {
                        PlayerData.SetString(PF_IN_FILE, inFile);
                        PlayerData.SetString(PF_OUT_FILE, outFile);
                    }
                    ClearOffset();
                    PlayerData.Save();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Events are only read here, not removed; ClearOut removes them. Returns an empty list
        /// when there is nothing to read, or null when reading threw, in which case the whole out
        /// file is wiped.
        /// </summary>
        internal List<string> ReadBatch()
        {
            lock (_lock)
            {
                List<string> events = new List<string>();

                try
                {
                    if (_initialised && _outfs.Length > 0)
                    {
                        // If the stream length is shorter than the recover offset, the file must have been 
                        // swapped. We can safely clear the recovery offset and start from 0.
                        if (RecoveryOffset > _outfs.Length)
                        {
                            ClearOffset();
                        }

                        // if our recover offset is larger or equal then we accept it. This may happen if PlayerPrefs are somehow shuffled
                        // and recover offset is not in sync with current stream. Worse case scenario is that it will try to read 
                        // past EOF and it will restart reading.
                        if (readOffset >= RecoveryOffset)
                        {
                            RecoveryOffset = readOffset;
                        }
                        else
                        {
                            // Player prefs are out of sync, but we still have a valid offset in memory. If application did not crash since the last read,
                            // we can safely restore the expected readOffset.
                            readOffset = RecoveryOffset;
                            Logger.LogInfo("Restoring readOffset to last RecoverOffset");
                        }

                        var nextOffset = ReadEvents(_outfs, events, offset: readOffset);
                        // Zero means nothing was taken, so the next call starts again from the
                        // beginning.
                        if (nextOffset == 0)
                        {
                            // Reached EOF, restart
                            ClearOffset();
                        }
                        else
                        {
                            readOffset = nextOffset;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Problem reading this specific batch. Lets clear this buffer as it may be corrupted;
                    Logger.LogError("Problem reading events: " + ex.Message);
                    ClearStream(_outfs);
                    ClearOffset();
                    return null;
                }

                return events;
            }
        }
        internal void ClearOut()
        {
            lock (_lock)
            {
                if (_initialised)
                {
                    ClearStream(_outfs);
                    ClearOffset();
                }
            }
        }

        #region Private
        static bool PushEvent(string evt, Stream stream)
        {
            byte[] eventBytes = Encoding.UTF8.GetBytes(evt);
            byte[] lengthBytes = BitConverter.GetBytes(eventBytes.Length);

            // Check we have enough capacity to push this event, and that it is no longer than
            // ExtractEventFromStream accepts, which would otherwise clear the file.
            if (eventBytes.Length <= MAX_EVENT_SIZE_BYTES - EVENT_BLOCK_SIZE_LENGTH && stream.Length + eventBytes.Length < CytaTo.Instance.Settings.EventBufferMaxFileSizeBytes)
            {
                List<byte> list = new List<byte>();
                list.AddRange(lengthBytes);
                list.AddRange(eventBytes);

                byte[] data = list.ToArray();

                stream.Write(data, 0, data.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the offset just past the last event taken, or 0 when none was taken or a
        /// corrupt record cleared the stream. At EOF the stream is rewound to 0.
        /// </summary>
        static int ReadEvents(Stream stream, IList<string> events, int offset = 0)
        {
            byte[] bytes = new byte[EVENT_BLOCK_SIZE_LENGTH];

            int batchSize = 0;
            stream.Seek(offset, SeekOrigin.Begin);
            while (stream.Read(bytes, 0, bytes.Length) > 0)
            {
                int eventLength = BitConverter.ToInt32(bytes, 0);
                // batchSize already includes each earlier prefix. Example with a 1048576
                // limit: after 1048000 bytes, a 600-byte event makes 1048600 > 1048572, so it is
                // left for the next batch.
                if (batchSize + eventLength > (CytaTo.Instance.Settings.EventBufferMaxBatchSizeBytes - EVENT_BLOCK_SIZE_LENGTH))
                {
                    // We are going to increment batch size with this event, so lets make sure it is still within 
                    // our given limit. If not, stop here.
                    return offset;
                }
                string evt = ExtractEventFromStream(stream, eventLength);
                if (evt == null)
                {
                    return 0;
                }
                events.Add(evt);
                batchSize = batchSize + eventLength + EVENT_BLOCK_SIZE_LENGTH;
                offset = offset + eventLength + EVENT_BLOCK_SIZE_LENGTH;
            }
            // re wind strema to start
            stream.Seek(0, SeekOrigin.Begin);
            if (events.Count > 0)
            {
                return offset;
            }
            else
            {
                return 0;
            }
        }

        static string ExtractEventFromStream(Stream stream, int eventLength)
        {
            // Valid lengths are 1 to 9995, which is 9999 minus the prefix.
            if (eventLength <= 0 || eventLength > (MAX_EVENT_SIZE_BYTES - EVENT_BLOCK_SIZE_LENGTH))
            {
                Logger.LogError("EventBuffer file corruption while reading event length.");
                ClearStream(stream);
                ClearOffset();
                return null;
            }

            byte[] eventBytes = new byte[eventLength];

            int readBytes = stream.Read(eventBytes, 0, eventBytes.Length);
            if (readBytes != eventBytes.Length)
            {
                Logger.LogError("EventBuffer file corruption while reading event.");
                ClearStream(stream);
                ClearOffset();
                return null;
            }

            // Warning, this will not complain. It will simply return the first readBytes in the buffer
            return Encoding.UTF8.GetString(eventBytes, 0, eventBytes.Length);
        }

        /// <summary>
        /// The old in stream is flushed before it becomes the out stream, so its buffered writes
        /// can be read. The new in stream is truncated to empty.
        /// </summary>
        static void SwapStreams(ref Stream sin, ref Stream sout)
        {
            sin.Flush();
            Stream tmp = sin;

            // Swap
            sin = sout;
            sout = tmp;

            // Prepare
            sin.Seek(0, SeekOrigin.Begin);
            sin.SetLength(0);

            sout.Seek(0, SeekOrigin.Begin);
        }

        static void ClearStream(Stream stream)
        {
            if (stream != null)
            {
                if (stream.CanSeek)
                {
                    stream.Seek(0, SeekOrigin.Begin);
                }
                stream.SetLength(0);
                stream.Flush();
            }
        }

        static void ClearOffset()
        {
            readOffset = 0;
            RecoveryOffset = 0;
        }

        #endregion

        #region IO
        private bool InitialiseFileStreams(string dir)
        {
            try
            {
                string inPath = null;
                string outPath = null;

                // On first run EventsA is the in file and EventsB the out file. Later runs reuse
                // the stored roles.
                string inFile = PlayerData.GetString(PF_IN_FILE, FILE_ONE);
                string outFile = PlayerData.GetString(PF_OUT_FILE, FILE_TWO);

                if (!string.IsNullOrEmpty(dir))
                {
                    if (!Utils.DirectoryExists(dir))
                    {
                        Logger.LogDebug("Directory not found, creating " + dir);
                        Utils.CreateDirectory(dir);
                    }
                    inPath = Path.Combine(dir, inFile);
                    outPath = Path.Combine(dir, outFile);
                }

                _infs = Utils.CreateStream(inPath);
                // Pushes append after events kept from a previous run, and reads start at the
                // beginning.
                _infs.Seek(0, SeekOrigin.End);
                _outfs = Utils.CreateStream(outPath);
                _outfs.Seek(0, SeekOrigin.Begin);
                PlayerData.SetString(PF_IN_FILE, inFile);
                PlayerData.SetString(PF_OUT_FILE, outFile);
                PlayerData.Save();

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to initialise file stream: " + ex.Message);
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Passes false, which releases nothing. The streams are closed only by an explicit
        /// Dispose.
        /// </summary>
        ~EventBuffer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_lock)
            {
                try
                {
                    if (!_disposed && disposing)
                    {
                        if (_infs != null)
                        {
                            _infs.Dispose();
                        }
                        if (_outfs != null)
                        {
                            _outfs.Dispose();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("Failed to dispose EventBuffer cleanly. " + e.Message);
                }
                finally
                {
                    // Set even when disposal threw, so a second Dispose does nothing.
                    _disposed = true;
                }
            }
        }
    }
}
