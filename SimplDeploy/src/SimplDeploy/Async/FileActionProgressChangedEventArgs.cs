using System;

namespace SimplDeploy.Async
{
    /// <summary>
    /// Progress of a file download or deletion.
    /// </summary>
    public class FileActionProgressChangedEventArgs : EventArgs
    {
        public FileActionProgressChangedEventArgs(long bytesProcessed, long? totalBytes)
        {
            BytesProcessed = bytesProcessed;
            TotalBytes = totalBytes;
        }

        public long BytesProcessed { get; }

        /// <summary>
        /// Null when the total is unknown.
        /// </summary>
        public long? TotalBytes { get; }

        /// <summary>
        /// 0 to 100; 0 while the total is unknown or zero.
        /// </summary>
        public int PercentageCompleted => TotalBytes > 0 ? (int)(BytesProcessed * 100 / TotalBytes.Value) : 0;
    }
}
