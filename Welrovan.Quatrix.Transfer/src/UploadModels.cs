/*
 * Defines upload states and the delegates for status and progress events.
 */
namespace Welrovan.Quatrix.Transfer
{
	using System;
	
	[Flags]
	public enum UploadStatus { None, Upload, Suspended, Disconnected, Uploaded, Canceled }
	public delegate void UploadStatusChangedEventHandler(object sender, UploadStatus e);

	public delegate void UploadProgressChangedEventHandler(object sender, TransferEventArgs e);
}
