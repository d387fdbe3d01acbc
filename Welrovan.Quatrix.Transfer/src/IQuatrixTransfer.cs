/*
 * Declares pause, resume and stop actions, and an upload contract adding status and progress
 * events, destination Parent, created Result, and byte Length and Position.
 */
namespace Welrovan.Quatrix.Transfer
{
    public interface IQuatrixTransferActions
    {
        void Suspend();

        void Resume();

        void Stop();
    }
    
    public interface IQuatrixUpload : IQuatrixTransfer, IQuatrixTransferActions
    {
        event UploadStatusChangedEventHandler UploadStatusChanged;

        event UploadProgressChangedEventHandler ProgressChanged;

        UploadStatus Status { get; }

        Metadata Parent { get; set; }

        Metadata Result { get; }

        long Length { get; }

        long Position { get; }

    }
}
