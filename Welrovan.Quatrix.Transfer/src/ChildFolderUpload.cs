/*
 * A subfolder upload nested under a top-level folder upload. It copies the owner's AllowZeroSize
 * and Recursive settings, reports the owner's Length and Status, and waits on the event it is
 * given, which the owner passes as its own, so a suspend on the owner pauses creation of nested
 * items here too. Nested files and folders created here are bound to the top-level owner rather
 * than to this instance, so progress and status gather in one place.
 */
using System.IO;
using System.Threading;

using Welrovan.Quatrix;


namespace Welrovan.Quatrix.Transfer
{
	internal class ChildFolderUpload: FolderUploadSlim
	{
        private readonly FolderUploadSlim owner;
		internal ChildFolderUpload(FolderUploadSlim owner, DirectoryInfo dirInfo, ManualResetEvent mre)
            : base(dirInfo, mre)
		{
			this.owner = owner;
            this.AllowZeroSize = owner.AllowZeroSize;
            this.Recursive = owner.Recursive;
		}

        public override long Length { get { return owner.Length; } }
        public override long Position { get { return base.Position; } protected set { base.Position = value; } }

		protected override FileUploadSlim OnFileUploadInitialize(string filePath, Metadata parent)
		{
			if (Status == UploadStatus.Canceled)
				return null;
			ResetEvent.WaitOne();
			return new ChildFileUpload(filePath, ResetEvent, owner);
		}

		protected override FolderUpload<FileUploadSlim> OnFolderUploadInitialize(System.IO.DirectoryInfo folder, Metadata parent)
		{
			if (Status == UploadStatus.Canceled)
				return null;
			ResetEvent.WaitOne();
			return new ChildFolderUpload(owner, folder, ResetEvent);
		}

		public override UploadStatus Status
		{
			get {
                return owner.Status;
			}
		}

		public override void Suspend() { }

		public override void Resume() { }

		public override void Stop() { }

		/// <summary>
		/// Left empty, so the owner-level steps in FolderUploadSlim.OnFinish, marking Uploaded or
		/// deleting on cancel, are skipped for a subfolder.
		/// </summary>
		protected override void OnFinish() { }

	}
}
