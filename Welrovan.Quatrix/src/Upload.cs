using System;
using System.IO;
using System.Linq;
using System.Net;
using Welrovan.Quatrix.Operations;

namespace Welrovan.Quatrix
{
    public interface IQuatrixTransfer
    {
        string FullName { get; }

        void Start();
    }

    /// <summary>
    /// An upload as the service holds it: its id and how many bytes it has.
    /// </summary>
    public class UploadInfo
    {
        public string id;
        public long offset;
    }

    /// <summary>
    /// Uploads one file into Parent in ChunkSize pieces. A network failure once the upload exists
    /// on the service goes to OnUploadException, then the upload goes on from the offset the
    /// service holds.
    /// </summary>
    public class FileChunkUpload : IQuatrixTransfer
    {
        readonly FileInfo file;
        UploadInfo upload;

        public string FullName { get { return file.FullName; } }
        public int ChunkSize { get; private set; }
        public long Length { get; private set; }
        public long Position { get; protected set; }
        public Metadata Parent { get; set; }
        public Metadata Result { get; protected set; }

        public FileChunkUpload(string path, int chunkSize)
        {
            file = new FileInfo(path);
            Length = file.Exists ? file.Length : 0;
            ChunkSize = chunkSize;
        }

        protected virtual bool MoveNext { get { return Position < Length; } }

        /// <summary>
        /// Opens the upload on the service, or after a failure asks for the offset it holds.
        /// </summary>
        protected virtual UploadInfo GetUploadInfo()
        {
            var answer = upload == null
                ? Parent.Api.Call("POST", "/api/upload", new { parent = Parent.id, name = file.Name, size = Length })
                : Parent.Api.Call("GET", "/api/upload/" + upload.id, null);
            upload = answer.ToObject<UploadInfo>();
            Position = upload.offset;
            return upload;
        }

        protected virtual byte[] GetChunk()
        {
            using (var stream = file.OpenRead())
            {
                stream.Position = Position;
                var buffer = new byte[Math.Min(ChunkSize, Length - Position)];
                int read = 0, count;
                while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
                    read += count;
                Array.Resize(ref buffer, read);
                return buffer;
            }
        }

        protected virtual void OnError(HttpWebRequest request, Exception ex)
        {
            request.Abort();
        }

        protected virtual void OnUploadException(Exception ex)
        {
        }

        protected virtual void OnPositionChange(long position)
        {
        }

        protected virtual void OnUploadFinilize(UploadInfo uploadInfo)
        {
            Result = Parent.Api.Call("POST", "/api/upload/" + uploadInfo.id + "/finish", null).ToObject<Metadata>();
            Result.Api = Parent.Api;
        }

        public virtual void Start()
        {
            while (true)
            {
                UploadInfo info;
                try
                {
                    info = GetUploadInfo();
                    while (MoveNext)
                    {
                        var chunk = GetChunk();
                        var request = Parent.Api.CreateRequest("PUT", "/api/upload/" + info.id + "?offset=" + Position);
                        request.ContentType = "application/octet-stream";
                        try
                        {
                            QApi.Send(request, chunk);
                        }
                        catch (Exception ex)
                        {
                            OnError(request, ex);
                            throw;
                        }
                        Position += chunk.Length;
                        OnPositionChange(Position);
                    }
                }
                catch (WebException ex) when (upload != null)
                {
                    OnUploadException(ex);
                    continue;
                }
                OnUploadFinilize(info);
                return;
            }
        }
    }

    /// <summary>
    /// Creates the folder under Parent, then uploads each file and, when Recursive, each
    /// subfolder into it; empty files are skipped unless AllowZeroSize.
    /// </summary>
    public abstract class FolderUpload<T> : IQuatrixTransfer where T : FileChunkUpload
    {
        long length = -1;

        public DirectoryInfo CurrentDirectory { get; private set; }
        public string FullName { get { return CurrentDirectory.FullName; } }
        public int ChunkSize { get; protected set; }
        public bool AllowZeroSize { get; set; }
        public bool Recursive { get; set; }
        public Metadata Parent { get; set; }
        public Metadata Result { get; protected set; }
        public virtual long Position { get; protected set; }

        /// <summary>
        /// Bytes of all the files it uploads.
        /// </summary>
        public virtual long Length
        {
            get
            {
                if (length < 0)
                    length = CurrentDirectory.Exists
                        ? CurrentDirectory.GetFiles("*", Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Sum(f => f.Length)
                        : 0;
                return length;
            }
        }

        protected FolderUpload(string path, int chunkSize) : this(new DirectoryInfo(path), chunkSize)
        {
        }

        protected FolderUpload(DirectoryInfo dirInfo, int chunkSize)
        {
            CurrentDirectory = dirInfo;
            ChunkSize = chunkSize;
            Recursive = true;
        }

        protected abstract T OnFileUploadInitialize(string filePath, Metadata parent);

        protected abstract FolderUpload<T> OnFolderUploadInitialize(DirectoryInfo folder, Metadata parent);

        protected virtual void OnFinish()
        {
        }

        public virtual void Start()
        {
            Result = FileOperations.CreateFolder(Parent, CurrentDirectory.Name);
            UploadContent();
            OnFinish();
        }

        /// <summary>
        /// Stops at the first child the hooks refuse (null).
        /// </summary>
        void UploadContent()
        {
            foreach (var file in CurrentDirectory.GetFiles())
            {
                if (file.Length == 0 && !AllowZeroSize)
                    continue;
                var upload = OnFileUploadInitialize(file.FullName, Result);
                if (upload == null)
                    return;
                upload.Parent = Result;
                upload.Start();
            }
            if (!Recursive)
                return;
            foreach (var dir in CurrentDirectory.GetDirectories())
            {
                var folder = OnFolderUploadInitialize(dir, Result);
                if (folder == null)
                    return;
                folder.Parent = Result;
                folder.Start();
            }
        }
    }
}
