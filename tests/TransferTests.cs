/*
 * Upload tests. Each test builds files in a fresh folder under the fixture root and queues files
 * or folders on a QuatrixUploader. Run points the destination at a new service folder named after
 * that local folder, starts the upload and waits up to 60 seconds for Finished. The tests cover
 * matching bytes behind a share link, progress steps, release of a finished upload, one failing
 * file not stopping the rest, suspend and resume across a lost network, stop on a folder, and
 * contact creation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Welrovan.Quatrix;
using Welrovan.Quatrix.Operations;
using Welrovan.Quatrix.Transfer;
using Xunit;

namespace Welrovan.Tests
{
    [Collection("service")]
    public class TransferTests
    {
        readonly ServiceFixture service;
        readonly QApi api;
        readonly string dir;

        public TransferTests(ServiceFixture service)
        {
            this.service = service;
            // xUnit builds a new instance per test, so each test gets its own signed-in QApi and
            // folder.
            api = service.SignIn();
            dir = Path.Combine(service.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "docs", "sub"));
        }

        string Write(string name, int size)
        {
            var bytes = new byte[size];
            // Seeding Random with the size makes the same size give the same bytes on every run.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
            return Path.Combine(dir, name);
        }

        QuatrixUploader Run(QuatrixUploader uploader)
        {
            var done = new ManualResetEvent(false);
            // The handler is attached before Start, so a fast finish is not missed.
            uploader.Finished += (sender, e) => done.Set();
            uploader.DestinationFolder = FileOperations.CreateFolder(api.Profile.home, Path.GetFileName(dir));
            uploader.Start();
            // WaitOne returns false after 60000 ms, which fails the test instead of hanging it.
            Assert.True(done.WaitOne(60000));
            return uploader;
        }

        [Fact]
        public void FilesAndAFolderReachTheServiceWithTheSameBytesAndAShareLinkServesThem()
        {
            var big = Write("big.bin", 9000000);
            Write("docs/readme.txt", 7);
            Write("docs/empty.txt", 0);
            Write("docs/sub/deep.txt", 5);
            var uploader = new QuatrixUploader();
            var file = uploader.Add(big);
            var folder = uploader.Add(Path.Combine(dir, "docs"));
            Assert.Equal(2, uploader.InQueue);
            // A folder counts as one queue entry, but its bytes are the sum of every file below
            // it: 9000000 + 7 + 0 + 5 = 9000012.
            Assert.Equal(9000012, uploader.ByteToSendLenght);
            var progress = new List<long>();
            file.ProgressChanged += (sender, e) => progress.Add(e.BytesSent);
            Run(uploader);
            // Progress for the 9000000-byte file comes after each 4000000-byte step and at the
            // end: 4000000, 8000000, then the last 1000000 brings it to 9000000.
            Assert.Equal(new long[] { 4000000, 8000000, 9000000 }, progress);
            Assert.Equal(UploadStatus.Uploaded, folder.Status);
            // Result holds one entry per queued item, the file and the folder, not one per file
            // inside the folder.
            Assert.Equal(2, uploader.Result.Count());
            Assert.Empty(uploader.ErrorLog);
            Assert.Equal(0, uploader.InQueue);

            // The share link's page lists one "name url" line per file, and the empty file does
            // not appear. Each url must serve the same bytes as the local file of that name.
            var link = FileOperations.Share(uploader.Result, ContactActions.GetContacts(api));
            var client = new WebClient();
            var lines = client.DownloadString(link).Trim().Split('\n').Select(l => l.Split(' ')).ToList();
            Assert.Equal(new[] { "big.bin", "docs/readme.txt", "docs/sub/deep.txt" }, lines.Select(l => l[0]).OrderBy(n => n));
            foreach (var line in lines)
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, line[0])), client.DownloadData(line[1]));
        }

        /// <summary>
        /// NoInlining keeps the uploader and upload locals in their own frame. After it returns,
        /// only the WeakReference points at the upload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        WeakReference Finished()
        {
            var uploader = new QuatrixUploader();
            var upload = uploader.Add(Write("once.txt", 4));
            Run(uploader);
            return new WeakReference(upload);
        }

        [Fact]
        public void AFinishedUploadIsNotKeptAlive()
        {
            var weak = Finished();
            // Collect, wait for finalizers, then collect again, so objects released by finalizers
            // are also reclaimed before IsAlive is checked.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.False(weak.IsAlive);
        }

        [Fact]
        public void AFileThatFailsGoesToTheErrorLogAndTheOthersStillUpload()
        {
            var gone = Write("gone.txt", 5);
            var uploader = new QuatrixUploader();
            uploader.Add(Write("kept.txt", 3));
            var failing = uploader.Add(gone);
            // The file is deleted after it was queued, so it fails only when the uploader reaches
            // it.
            File.Delete(gone);
            Run(uploader);
            Assert.Single(uploader.Result);
            // ErrorLog holds tuples whose first item is the failed upload object itself.
            Assert.Same(failing, uploader.ErrorLog.Single().Item1);
        }

        class Probe : FileUploadSlim
        {
            public Probe(string path) : base(path)
            {
            }

            /// <summary>
            /// What a lost network does to the upload.
            /// </summary>
            public void LoseNetwork()
            {
                // Disconnect is protected on FileUploadSlim, so this subclass exposes it to the
                // test.
                Disconnect();
            }
        }

        [Fact]
        public void SuspendHoldsTheUploadAndResumeFinishesIt()
        {
            var uploader = new QuatrixUploader();
            var file = new Probe(Write("held.bin", 12000000));
            uploader.Add(file);
            var whileHeld = UploadStatus.None;
            var held = new ManualResetEvent(false);
            file.ProgressChanged += (sender, e) =>
            {
                // Suspend is called from the progress handler at the first 4000000-byte step, so
                // the position while held is known.
                if (e.BytesSent == 4000000)
                {
                    uploader.Suspend();
                    held.Set();
                }
            };
            new Thread(() =>
            {
                held.WaitOne();
                // Losing the network while suspended must leave the status Suspended. That status
                // is kept in whileHeld and checked after Run, and Resume then carries the upload
                // from 4000000 to 12000000 bytes.
                Thread.Sleep(500);
                Assert.Equal(UploadStatus.Suspended, file.Status);
                Assert.Equal(4000000, file.Position);
                file.LoseNetwork();
                whileHeld = file.Status;
                uploader.Resume();
            }).Start();
            Run(uploader);
            Assert.Equal(UploadStatus.Suspended, whileHeld);
            Assert.Equal(12000000, file.Position);
            Assert.Equal(UploadStatus.Uploaded, file.Status);
            // Once the upload is Uploaded, a lost network leaves its status unchanged.
            file.LoseNetwork();
            Assert.Equal(UploadStatus.Uploaded, file.Status);
        }

        [Fact]
        public void StopOnAFolderDeletesTheFolderItMade()
        {
            Write("docs/a.bin", 9000000);
            Write("docs/sub/b.bin", 9000000);
            var uploader = new QuatrixUploader();
            var folder = uploader.Add(Path.Combine(dir, "docs"));
            // Calling Stop at the folder's first progress event cancels it, and the service folder
            // it made is removed. Deleting folder.Result afterwards therefore fails with code 40.
            folder.ProgressChanged += (sender, e) => uploader.Stop();
            Run(uploader);
            Assert.Equal(UploadStatus.Canceled, folder.Status);
            Assert.Empty(uploader.Result);
            Assert.Equal(40, Assert.Throws<QuatrixException>(() => FileOperations.Delete(folder.Result)).Code);
        }

        [Fact]
        public void ContactsAreCreatedOnceAndMalformedOnesRefused()
        {
            // A new random address on each run, so the first create cannot hit an existing
            // contact.
            var email = Guid.NewGuid().ToString("N") + "@example.com";
            var contact = ContactActions.CreateContact(api.Profile, email, "New One");
            Assert.Contains(ContactActions.GetContacts(api), c => c.id == contact.id && c.email == email);
            // The same email again throws QuatrixContactExistsException, and a malformed address
            // throws FormatException.
            Assert.Throws<QuatrixContactExistsException>(() => ContactActions.CreateContact(api.Profile, email, "Again"));
            Assert.Throws<FormatException>(() => ContactActions.CreateContact(api.Profile, "bad@@example", "Bad"));
        }
    }
}
