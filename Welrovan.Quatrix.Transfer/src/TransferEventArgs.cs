/*
 * Event data for transfer progress and for a single transferred item.
 */
using System;
using System.ComponentModel;

namespace Welrovan.Quatrix.Transfer
{
	/// <summary>
	/// Event	args for upload.
	/// </summary>
	public class TransferEventArgs: ProgressChangedEventArgs
	{
        /// <summary>
        /// Percentage is bytes sent times 100 over the total, truncated, and 0 for a zero total;
        /// for example 1500000 of 4000000 gives 37.
        /// </summary>
        internal TransferEventArgs(long bytesSent, long totalBytesToSend, int blockSize, TimeSpan sentTime)
            : base(totalBytesToSend == 0 ? 0 : (int)(bytesSent * 100 / totalBytesToSend), true)
		{
            BytesSent = bytesSent;
            TotalBytesToSend = totalBytesToSend;
			BlockSize = blockSize;
            SentTime = sentTime;
		}
		public TimeSpan SentTime { get; internal set; }
		/// <summary>
		/// Speed of the last block only; a 4000000-byte block sent in 2 seconds gives 2000000 bytes
		/// per second, and a zero time gives 0.
		/// </summary>
		public long UploadSpeed { get { return SentTime == TimeSpan.Zero ? 0 : (long)(BlockSize / SentTime.TotalSeconds); } }

        public long BytesSent { get; private set; }
		public int  BlockSize { get; private set; }
		public long TotalBytesToSend { get; private set; }
        public string TotalBytesToSendFormated { get { return Formatting.FormatByteSizeString(TotalBytesToSend); } }
	}

    public class ItemTransferEventArgs : EventArgs
    {
        public string Path{ get; private set;}
        public Metadata Data { get; private set; }

        internal ItemTransferEventArgs(string path, Metadata data)
        {
            Data = data;
            Path = path;
        }
    }
}
