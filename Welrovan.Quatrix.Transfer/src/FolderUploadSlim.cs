/*
 * Uploads a directory tree as one transfer whose status, progress and pause control live on the
 * top-level instance. Before each nested file or folder upload is created, the code returns null
 * if canceled and otherwise blocks on a manual-reset event shared with nested folders, so Suspend
 * and Disconnect pause the walk while Resume and Stop release it. Nested uploads get this instance
 * as owner and report each chunk through ChangePosition, which advances Position and raises
 * ProgressChanged. Status changes raise UploadStatusChanged, and a canceled upload may delete the
 * remote folder it created.
 */
using System;
using System.IO;
using System.Threading;

using Welrovan.Quatrix.Operations;


namespace Welrovan.Quatrix.Transfer
{
    public class FolderUploadSlim : FolderUpload<FileUploadSlim>, IQuatrixUpload
    {

        /// <summary>
        /// Signaled means nested item creation may proceed; reset means callers block in WaitOne.
        /// </summary>
        protected ManualResetEvent ResetEvent { get; private set; }

        public bool CleanUpOnCancel { get; set; }

        public override long Position
        {
            get
            {
                return base.Position;
            }
            protected set
            {
                base.Position = value;
                if (ProgressChanged != null)
                    ProgressChanged(this, new TransferEventArgs(value, Length, ChunkSize, sent_time));
            }
        }

        private TimeSpan sent_time = TimeSpan.Zero;
        protected internal FolderUploadSlim(string path)
            : base(path, Settings.DEFAULT_CHUNK_SIZE)
        {
            Status = UploadStatus.None;
            // Starts signaled, so nested items are created without waiting until Suspend resets
            // it.
            ResetEvent = new ManualResetEvent(true);
            CleanUpOnCancel = true;
        }

        internal FolderUploadSlim(DirectoryInfo dirInfo, ManualResetEvent mre) : base(dirInfo, Settings.DEFAULT_CHUNK_SIZE)
        {
            this.Status = UploadStatus.None;
            // Nested folders receive the owner's event here, so one Suspend on the top-level
            // upload pauses the whole tree.
            this.ResetEvent = mre;
            this.CleanUpOnCancel = true;
        }

        protected override FileUploadSlim OnFileUploadInitialize(string filePath, Metadata parent)
        {
            if (Status == UploadStatus.Canceled)
                return null;
            // Blocks the walking thread while suspended or disconnected.
            ResetEvent.WaitOne();
            return new ChildFileUpload(filePath, ResetEvent, this);
        }

        protected override FolderUpload<FileUploadSlim> OnFolderUploadInitialize(System.IO.DirectoryInfo folder, Metadata parent)
        {
            if (Status == UploadStatus.Canceled)
                return null;
            ResetEvent.WaitOne();
            return new ChildFolderUpload(this, folder, ResetEvent);
        }

        protected override void OnFinish()
        {
            // Any state other than Canceled, such as Disconnected or Suspended, is reported as
            // Uploaded.
            if (Status != UploadStatus.Canceled)
            {
                Status = UploadStatus.Uploaded;
                base.OnFinish();
                return;
            }
            if (!CleanUpOnCancel)
            {
                base.OnFinish();
                return;
            }
            // With cleanup on, the created remote folder is deleted only when a result with a
            // non-empty id exists.
            if (Result != null && !string.IsNullOrEmpty(Result.id))
            {
                FileOperations.Delete(Result);
            }
            base.OnFinish();
        }

        public override void Start()
        {
            if (Status == UploadStatus.Canceled)
                return;
            // A missing source directory sets Disconnected and throws, with the directory path
            // carried in HelpLink.
            if (base.CurrentDirectory.Exists == false)
            {
                Status = UploadStatus.Disconnected;
                throw new DirectoryNotFoundException() { HelpLink = CurrentDirectory.FullName };
            }
            Status = UploadStatus.Upload;
            base.Start();
        }

        public virtual void Suspend()
        {
            if (Status == UploadStatus.Suspended || Status == UploadStatus.Canceled)
                return;
            ResetEvent.Reset();
            Status = UploadStatus.Suspended;
        }

        public virtual void Resume()
        {
            if (Status == UploadStatus.Upload || Status == UploadStatus.Canceled)
                return;
            ResetEvent.Set();
            Status = UploadStatus.Upload;
        }

        public virtual void Stop()
        {
            if (Status == UploadStatus.Canceled)
                return;
            Status = UploadStatus.Canceled;
            // Set after marking Canceled, so threads blocked in WaitOne wake and later creation
            // calls see Canceled and return null.
            ResetEvent.Set();
        }
        /// <summary>
        /// Called by nested files on disconnect; it pauses like Suspend but records Disconnected,
        /// and Resume clears it because Resume only skips Upload and Canceled.
        /// </summary>
        internal void Disconnect()
        {
            ResetEvent.Reset();
            Status = UploadStatus.Disconnected;
        }

        /// <summary>
        /// Example: with Position 8000000, a 4000000-byte chunk sets ChunkSize to 4000000 and
        /// Position to 12000000, and the setter raises ProgressChanged with these values.
        /// </summary>
        internal void ChangePosition(int blockSize, TimeSpan sentTime)
        {
            this.ChunkSize = blockSize;
            this.sent_time = sentTime;
            this.Position += blockSize;
        }

        public event UploadStatusChangedEventHandler UploadStatusChanged;

        public event UploadProgressChangedEventHandler ProgressChanged;

        private UploadStatus state;
        public virtual UploadStatus Status
        {
            get
            {
                return state;
            }
            private set
            {
                // Setting the current value raises no event, and once Uploaded the status never
                // changes again.
                if (state != value)
                {
                    if (UploadStatus.Uploaded != state)
                    {
                        state = value;
                        if (UploadStatusChanged != null)
                            UploadStatusChanged(this, value);
                    }
                }

            }
        }

        /* Notes: QuatrixUploader require access for this two members.
         * So I express their in the interface. 
         */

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
    }
}
