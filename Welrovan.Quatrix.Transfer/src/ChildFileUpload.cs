/*
 * A file upload nested inside a folder upload; it reports the owning folder's status, ignores its
 * own suspend, resume and stop calls, and forwards disconnects and position changes to that owner.
 */
using System.Threading;
using Welrovan.Quatrix;

namespace Welrovan.Quatrix.Transfer
{    
	internal class ChildFileUpload: FileUploadSlim
	{		
        private readonly FolderUploadSlim owner;
        
		internal ChildFileUpload(string path, ManualResetEvent mre, FolderUploadSlim owner) : base(path, mre)
		{
			this.owner = owner;
		}
				
		public override UploadStatus Status { get { return owner.Status; } }
        
        public override void Stop(){}
		
		public override void Resume(){}
		
		public override void Suspend(){}

		protected override void Disconnect()
		{
			owner.Disconnect();
		}
        
		protected override void OnPositionChange(long position)
		{
			base.OnPositionChange(position);
			// Adds this chunk's size to the owner's total, so folder progress covers every nested
			// file.
			owner.ChangePosition(ChunkSize, SentTime);
		}
	}
}
