/*
 * Uploads one file in chunks and lets callers suspend, resume or stop it, and reacts to network
 * loss. A ManualResetEvent, which may be shared with other uploads through the constructor, gates
 * the sending thread. GetChunk, OnPositionChange and OnTimerReset wait on it, so resetting it in
 * Suspend or Disconnect pauses at the next wait, and setting it in Resume or Stop releases the
 * thread. A stopwatch times each chunk from the end of the wait in GetChunk to the position
 * change, and that time goes out with ProgressChanged. The Canceled status ends MoveNext and skips
 * finalization.
 */
using System;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using System.Diagnostics;

using Welrovan.Quatrix.Diagnostics;


namespace Welrovan.Quatrix.Transfer
{
    public class FileUploadSlim : FileChunkUpload, IQuatrixUpload
    {

        public event UploadStatusChangedEventHandler UploadStatusChanged;

        public event UploadProgressChangedEventHandler ProgressChanged;

        protected TimeSpan SentTime { get; private set; }

        protected ManualResetEvent ResetEvent { get; private set; }


        private UploadStatus status;
        public virtual UploadStatus Status
        {
            get
            {
                return status;
            }
            private set
            {
                // The event fires only on a real change, so assigning the same status again
                // notifies no one.
                if (status != value)
                {
                    status = value;
                    // Handlers run on whichever thread changes the status, which is either the
                    // sending thread or the caller of Suspend, Resume or Stop.
                    if (UploadStatusChanged != null)
                        UploadStatusChanged(this, status);
                }
            }
        }

        /// <summary>
        /// A canceled upload stops sending after the current chunk.
        /// </summary>
        protected override bool MoveNext
        {
            get
            {
                return base.MoveNext == true && this.Status != UploadStatus.Canceled;
            }
        }

		/// <summary>
		/// The event is not exclusively owned, so a caller can pass one that is shared with other
		/// uploads and pause them all together.
		/// </summary>
		protected internal FileUploadSlim(string path, ManualResetEvent mre) : base(path, Settings.DEFAULT_CHUNK_SIZE)
        {
            this.status = UploadStatus.None;
            this.ResetEvent = mre;
        }

        /// <summary>
        /// The event starts signaled, so sending proceeds until something resets it.
        /// </summary>
        protected internal FileUploadSlim(string path) : this(path, new ManualResetEvent(true))
        {
        }

        readonly Stopwatch timer = new Stopwatch();

        protected override UploadInfo GetUploadInfo()
        {
			try
			{
				var upload = base.GetUploadInfo();
                this.Status = UploadStatus.Upload;
				return upload;
			}
			catch (Exception ex)
			{
				Status = UploadStatus.Disconnected;
                Debug.Logger.Error(Settings.APP_LOG_NAME,  ex);
				// The exception is rethrown after the status becomes Disconnected, so callers
				// still see the failure.
				throw;
			}
        }
        
        /// <summary>
        /// Blocks here while suspended or disconnected; timing starts only once sending resumes.
        /// </summary>
        protected override byte[] GetChunk()
        {
            ResetEvent.WaitOne();
            timer.Start();
			return base.GetChunk();
        }

        protected override void OnError(HttpWebRequest request, Exception ex)
        {
            // OnTimerReset ends with a wait, so error handling also blocks while the upload is
            // suspended or disconnected.
            OnTimerReset();
            base.OnError(request, ex);
        }
		protected override void OnUploadException(Exception ex)
		{

            OnTimerReset();
            // The event is reset here, so the next GetChunk blocks until Resume or the network's
            // return sets it.
            Disconnect();
            Debug.Logger.Error(Settings.APP_LOG_NAME, ex); 
            base.OnUploadException(ex);
		}
        
		/// <summary>
		/// Waits first so a suspend during a chunk holds progress until resumed; progress is
		/// reported only in Upload state.
		/// </summary>
		protected override void OnPositionChange(long position)
        {
            ResetEvent.WaitOne();
            // Elapsed covers only the current chunk because the timer is reset after every
            // position change.
            SentTime = timer.Elapsed;
            if (this.Status == UploadStatus.Upload)
            {
                base.OnPositionChange(position);
                if (ProgressChanged != null)
                {
                    var args = new TransferEventArgs(this.Position, this.Length, ChunkSize, SentTime);
                    ProgressChanged(this, args);
                }
            }
            // Without this reset, SentTime would accumulate across chunks. For example, two
            // one-second chunks would report one and then two seconds instead of one each.
            OnTimerReset();
        }

        protected virtual void OnTimerReset()
        {
            timer.Stop();
			Debug.Logger.Debug(Settings.APP_LOG_NAME, "upload time:", timer.Elapsed.ToString());
            timer.Reset();
            ResetEvent.WaitOne();
        }
        
        protected override void OnUploadFinilize(UploadInfo uploadInfo)
        {
			// A canceled upload stays Canceled and never reaches Uploaded.
			if (Status == UploadStatus.Canceled)
				return;
			try
			{
	            base.OnUploadFinilize(uploadInfo);
                Status = UploadStatus.Uploaded;
			}
			catch (Exception ex)
			{
                Status = UploadStatus.Disconnected;
				Debug.Logger.Error(Settings.APP_LOG_NAME,  ex);
				throw;
            }
        }

        public override void Start()
        {
            // An upload stopped before it starts never begins sending.
            if (Status == UploadStatus.Canceled)
                return;
            // Attached only while sending, so the static event keeps no finished upload alive.
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            try
            {
                base.Start();
            }
            finally
            {
                NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
            }
        }

        public virtual void Suspend()
        {
            if (Status == UploadStatus.Suspended)
                return;
            // Stopping the timer keeps paused time out of SentTime.
            timer.Stop();
            ResetEvent.Reset();
            Status = UploadStatus.Suspended;
        }

        /// <summary>
        /// After a disconnect the status stays Disconnected until the next chunk info succeeds and
        /// sets Upload again.
        /// </summary>
        public virtual void Resume()
        {
            if (Status == UploadStatus.Upload)
                return;
            if (Status == UploadStatus.Disconnected)
            {
                timer.Start();
                // Setting the event releases the sending thread blocked in a wait.
                ResetEvent.Set();
            }
            else if (Status == UploadStatus.Suspended)
            {
                timer.Start();
                ResetEvent.Set();
                Status = UploadStatus.Upload;
            }
        }
	
        public virtual void Stop()
        {
            if (Status == UploadStatus.Canceled)
                return;
            // The status is set before the event, so the released thread already sees Canceled and
            // MoveNext ends the loop.
            Status = UploadStatus.Canceled;
            ResetEvent.Set();
        }
  

        protected virtual void Disconnect()
        {
            // A suspended upload is left Suspended when the network drops. Network return
            // therefore does not resume it, because only Disconnected triggers Resume.
            if (Status == UploadStatus.Canceled || Status == UploadStatus.Disconnected || Status == UploadStatus.Uploaded || Status == UploadStatus.Suspended)
                return;
			Debug.Logger.Error(Settings.APP_LOG_NAME, new WebException("Upload disconnected"));
            ResetEvent.Reset();
            Status = UploadStatus.Disconnected;
        }

        /// <summary>
        /// Network loss pauses the upload and reports zero send time, so listeners show a speed of
        /// 0; its return resumes only an upload it paused, never one the user suspended.
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable)
            {
                Disconnect();
                if (ProgressChanged != null)
                {
                    // Position and Length are unchanged here; only the zero time differs from a
                    // normal progress report.
                    var args = new TransferEventArgs(this.Position, this.Length, ChunkSize, TimeSpan.Zero);
                    ProgressChanged(this, args);
                }

            }
            else if (Status == UploadStatus.Disconnected)
                Resume();
        }


        /// <summary>
        /// These explicit interface members forward to the base class so IQuatrixUpload callers can
        /// reach them.
        /// </summary>
        Metadata IQuatrixUpload.Parent
        {
            get
            {
                return base.Parent;
            }
            set
            {
                base.Parent = value;
            }
        }

        Metadata IQuatrixUpload.Result { get { return base.Result; } }

        long IQuatrixUpload.Length { get { return base.Length; } }

    }
}
