using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Welrovan.Quatrix;
using Welrovan.Quatrix.Diagnostics;
using Welrovan.Quatrix.Operations;

namespace Welrovan.Quatrix.Transfer
{
	public class QuatrixUploader: QuatrixTransfer<IQuatrixUpload>, IQuatrixTransferActions
	{

		/// <summary>
		/// Save the result metadata of the transfer to the Result property.
		/// Default value is set to true.
		/// </summary>
		public bool SaveResult { get; set; }

		/// <summary>
		/// Items that were canceled stay in the queue, so they are filtered out rather than
		/// counted.
		/// </summary>
		public int InQueue { get {
				try
				{
					this.locker.EnterUpgradeableReadLock();
					return this.ForTransfer.Count(x => x.Status != UploadStatus.Canceled);
				}
				finally
				{
					this.locker.ExitUpgradeableReadLock();
				}
			} }

        public IEnumerable<Metadata> Result { get { return result; } }

        public IEnumerable<Tuple<IQuatrixUpload, Exception>> ErrorLog
        {
			get
			{
				return error_data;
			}
        }
		/// <summary>
		/// Get the combine data size of files to transfer.
		/// </summary>
		public long   ByteToSendLenght { get {
				try
				{
					locker.EnterUpgradeableReadLock();
					// Sums lengths of every queued item that is not canceled, including those
					// already started or finished.
					return this.ForTransfer.Where(m => m.Status != UploadStatus.Canceled).Select(b=>b.Length).Sum();
				}
				finally
				{
					locker.ExitUpgradeableReadLock();
				}
			} }

		public UploadStatus State { get; private set; }

		private Metadata destinationFolder;
		/// <summary>
		/// Gets or sets the destination folder for files tranferring.
		/// </summary>
		public Metadata DestinationFolder { 
			get 
			{
				return destinationFolder;
			} 
			// A null value is ignored and keeps the previous folder; a new folder is pushed to
			// every queued item.
			set 
			{
				if (value == null)
					return;
				this.destinationFolder = value;
				foreach (var item in this.ForTransfer)
					item.Parent = this.destinationFolder;
			} 
		}

		private readonly Queue<Metadata> result = new Queue<Metadata>();
		private readonly List<Tuple<IQuatrixUpload, Exception>> error_data = new List<Tuple<IQuatrixUpload, Exception>>();

		/// <summary>
		/// Create new QuatrixUploader;
		/// </summary>
		public QuatrixUploader()
		{
			this.SaveResult = true;
			this.State = UploadStatus.None;
		}

		/// <summary>
		/// Adds a file or folder to transfer queue.
		/// </summary>
		/// <param name="path">This parameter can contain a relative or absolute path for the file or folder to add. </param>
		/// <returns>IQuatrixUpload with info about a file or folder.</returns>
		public IQuatrixUpload Add(string path)
		{
			return Add(path, null);
		}

		public IQuatrixUpload Add(string path, Metadata parent)
		{
			IQuatrixUpload upload = null;
			// File.GetAttributes throws if the path does not exist, so Add fails before anything
			// is queued.
			if ((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
				upload = new FolderUploadSlim(path);
			else
				upload = new FileUploadSlim(path);
			upload.Parent = parent;
			base.Add(upload);
			return upload;
		}

		protected override void OnStart()
		{
			State = UploadStatus.Upload;
			base.OnStart();
		}

		protected override bool IsItemReady(IQuatrixUpload item)
		{
			// After Stop no queued item is ready, so MoveNext drops the rest of the queue without
			// starting them.
			return stopped == false && item.Status == UploadStatus.None;
		}

		protected override void FileNotAddedToTransfer(IQuatrixUpload item)
		{
			
		}

		protected override void OnItemStart(IQuatrixUpload item)
		{
			if (stopped)
				return;
			// The destination folder set at start time overrides any parent given to Add.
			item.Parent = DestinationFolder;
			base.OnItemStart(item);
		}

		protected override void OnFinish(IQuatrixUpload item)
		{
			// Only items that finished uploaded and whose parent is still the destination folder
			// are recorded in Result.
			if (SaveResult && UploadStatus.Uploaded == item.Status)
				if (string.Compare(destinationFolder.id, item.Parent.id) == 0) 
				{
					try
					{
						locker.EnterWriteLock();
						result.Enqueue(item.Result);
					}
					finally
					{
						locker.ExitWriteLock();
					}
				}
			base.OnFinish(item);
		}

		protected override void OnError(IQuatrixUpload item, Exception ex)
		{
			try
			{
				locker.EnterWriteLock();
				error_data.Add(Tuple.Create(item, ex));
			}
			finally
			{
				locker.ExitWriteLock();
			}
			Debug.Logger.Info(Settings.APP_LOG_NAME, item.FullName, "failed with exception:", ex.Message);
			
		}

		/// <summary>
		/// Suspends Tranfer
		/// </summary>
		public void Suspend()
		{
			State = UploadStatus.Suspended;
			ForEachInTransfer(file => file.Suspend());
		}

		/// <summary>
		/// Resume Transfer
		/// </summary>
		public void Resume()
		{
			State = UploadStatus.Upload;
			ForEachInTransfer(file => file.Resume());
		}

        /// <summary>
        /// Once set, Stop returns early on later calls and no further items start for this
        /// uploader.
        /// </summary>
        private bool stopped;
		/// <summary>
		/// Stop Transfer
		/// </summary>
		public void Stop()
		{
			if (stopped)
				return;
			State = UploadStatus.Canceled;
			stopped = true;
			ForEachInTransfer(file => file.Stop());
		}

		/// <summary>
		/// Runs the action on each item in transfer that is not canceled.
		/// </summary>
		private void ForEachInTransfer(Action<IQuatrixUpload> action)
		{
			try
			{
				locker.EnterWriteLock();
				// Iterates a copy so that items can leave InTransfer while each one is stopped.
				var copy = new Queue<IQuatrixUpload>(InTransfer);
				while (copy.Count > 0)
				{
					var file = copy.Dequeue();
					if (file == null || file.Status == UploadStatus.Canceled)
						continue;
					action(file);
				}
			}
			catch (Exception ex)
			{
				Debug.Logger.Error(Settings.APP_LOG_NAME, ex);
			}
			finally
			{
				locker.ExitWriteLock();
			}
		}
	}
}
