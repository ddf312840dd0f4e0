/*
 * Uploads random files through SpacesLib into spaces made with TestServer's API, then runs
 * DownloadFile and UploadFile transfers directly and checks their state, byte counts and the bytes
 * that arrive. Every test but the last must sign in first, because CreateSpace, the upload and the
 * download all use the current session. Temporary files and download targets collect in one list
 * that DisposeAsync deletes before the base class signs out. The last test only round-trips a
 * transfer queue through ObjectPersister and checks that types, positions and statistics come
 * back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using SpacesLib;
using SpacesLib.Utilities;
using VelraTix;
using VelraTix.Transfer;
using Xunit;

namespace Express.Tests
{
    /// <summary>
    /// Runs transfers as TransferManager's thread does, by calling Transfer on another thread.
    /// TransferManager itself can't run under Mono, whose WindowsBase lacks
    /// Dispatcher.Invoke(Action), and SendBatch.HandleTransfer can't load, since it uses
    /// SpacesLib.Space. DownloadFile writes into the user's Downloads folder, which Mono reads
    /// once at start, so the tests delete what they download there.
    /// </summary>
    public class TransferTests : ServerTest
    {
        private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>
        /// Temporary files and download targets alike; File.Delete does not throw on a path that
        /// was never written.
        /// </summary>
        private readonly List<string> paths = new List<string>();

        public override Task DisposeAsync()
        {
            // Deletion comes first, then the base class's sign-out task is returned.
            paths.ForEach(File.Delete);
            return base.DisposeAsync();
        }

        /// <summary>
        /// Writes a file of the given size under a unique name and returns its path.
        /// </summary>
        private string WriteFile(int size)
        {
            // The Guid keeps every file's name distinct, so runs and tests never share or
            // overwrite one.
            string path = Path.Combine(Path.GetTempPath(), "transfer-" + Guid.NewGuid() + ".bin");
            byte[] bytes = new byte[size];
            // Random content makes the byte-for-byte comparisons meaningful; a size of 0 gives an
            // empty file.
            new Random().NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            paths.Add(path);
            return path;
        }

        /// <summary>
        /// Puts a file in a new space of the signed-in user through SpacesLib's upload and returns
        /// the space file; where it downloads to is deleted after the test.
        /// </summary>
        private async Task<SpaceFile> UploadAsync(string path)
        {
            // A fresh SEND space per upload, so no test sees another's files.
            SpaceFile spaceFile = await new UploadFile(path).UploadToSpaceAsync(TestServer.CreateSpace("Transfers"));
            Directory.CreateDirectory(Downloads);
            // Recorded before any download, so the target is removed even when the test fails
            // early.
            paths.Add(Path.Combine(Downloads, spaceFile.Name));
            return spaceFile;
        }

        /// <summary>
        /// Sets a property through its non-public setter, as HandleTransfer would.
        /// </summary>
        private static void Set(object target, string property, object value)
        {
            // GetProperty sees only public properties, though SetValue can use a private setter; a
            // misspelled name yields null and fails the test.
            target.GetType().GetProperty(property).SetValue(target, value);
        }

        [Fact]
        public async Task DownloadFileDownloadsIntoDownloadsOnlyWhenSignedIn()
        {
            await TestServer.SignInAsync(Alice);
            string path = WriteFile(40000);
            SpaceFile spaceFile = await UploadAsync(path);

            // The second and third arguments become FileNumber and TotalFiles, as the queue test
            // checks with 2 and 3.
            var download = new DownloadFile(new SpaceFile(spaceFile, 2, 3));
            // Awaiting Task.Run surfaces Transfer's exception, which the signed-out case below
            // relies on.
            await Task.Run(download.Transfer);

            Assert.Equal(TransferObject.TransferState.Finished, download.State);
            Assert.Equal(100, download.TransferStats.PercentComplete);
            Assert.Equal(40000, download.TransferStats.BytesTransferred);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(Downloads, spaceFile.Name)));

            await TestServer.SignOutAsync();
            var signedOut = new DownloadFile(new SpaceFile(spaceFile, 1, 1));
            // Without a session, Transfer throws a plain Exception and the download never leaves
            // Create.
            Exception e = await Assert.ThrowsAsync<Exception>(() => Task.Run(signedOut.Transfer));
            Assert.Equal("User not logged in.", e.Message);
            Assert.Equal(TransferObject.TransferState.Create, signedOut.State);
        }

        [Fact]
        public async Task DownloadFilePausesResumesAndCancels()
        {
            await TestServer.SignInAsync(Alice);
            string path = WriteFile(200000);
            SpaceFile spaceFile = await UploadAsync(path);
            var download = new DownloadFile(new SpaceFile(spaceFile, 1, 1));
            bool resumed = false;
            download.Resumed += (sender, e) => resumed = true;
            // Pauses at the first block written, as the Transfers tab's pause would.
            download.PropertyChanged += (sender, e) =>
            {
                // The resumed and IsPaused checks keep this to one pause, so the second Transfer
                // runs to the end.
                if (e.PropertyName == "BytesTransferred" && download.BytesTransferred > 0 && !resumed && !download.IsPaused)
                {
                    download.Pause();
                }
            };

            await Task.Run(download.Transfer);

            // Transfer returns once paused, leaving state at Download with some but not all of the
            // 200000 bytes.
            Assert.True(download.IsStopped);
            Assert.Equal(TransferObject.TransferState.Download, download.State);
            Assert.InRange(download.BytesTransferred, 1, 199999);

            // Resumed fires synchronously inside Resume, which also disarms the pause handler
            // before the second run.
            download.Resume();
            Assert.True(resumed);
            await Task.Run(download.Transfer);

            Assert.Equal(TransferObject.TransferState.Finished, download.State);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(Downloads, spaceFile.Name)));

            var cancelled = new DownloadFile(new SpaceFile(spaceFile, 1, 1));
            bool cancelledRaised = false;
            cancelled.Cancelled += (sender, e) => cancelledRaised = true;
            // Cancelled before it starts: Transfer then returns without leaving Create.
            cancelled.Cancel();
            await Task.Run(cancelled.Transfer);

            Assert.True(cancelledRaised);
            Assert.Equal(TransferObject.TransferState.Create, cancelled.State);
        }

        /// <summary>
        /// The file's upload is driven as SendBatch.HandleTransfer's loop drives it, with the
        /// batch's own progress handler, and the Transfers tab's Pause comes after its first chunk.
        /// </summary>
        [Fact]
        public async Task SendBatchPausedInsideAFileUploadsTheRestAfterResume()
        {
            await TestServer.SignInAsync(Alice);
            // 12 MiB uploads in chunks of 5 MiB, as the assertion below shows: 5 + 5 + 2 MiB, so
            // pausing after the first leaves 7 MiB for the resumed call.
            string path = WriteFile(12 * 1024 * 1024);
            var file = new UploadFile(path);
            // Bob is the only recipient and the expiry is a week out.
            var batch = new SendBatch(null, "Resumed", "", new List<string> { Bob }, new List<UploadFile> { file }, DateTime.Now.AddDays(7), null, false, false);
            bool paused = false;
            file.TransferredBytes += (sender, e) =>
            {
                if (!paused)
                {
                    paused = true;
                    batch.Pause();
                }
            };
            // The batch's private handler is attached by name; handlers run in subscription order,
            // so it runs after the pausing one and sees the batch already stopped.
            file.TransferredBytes += (EventHandler<UploadFile.TransferredBytesEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<UploadFile.TransferredBytesEventArgs>), batch, "UploadFile_TransferredBytes");
            string spaceId = TestServer.CreateSpace("Resumed");

            // A null result means the upload stopped, not failed; exactly one chunk counts as
            // uploaded.
            Assert.Null(await file.UploadToSpaceAsync(spaceId));
            Assert.True(batch.IsStopped);
            Assert.Equal(5 * 1024 * 1024, file.BytesUploaded);

            batch.Resume();
            // The same UploadFile continues from BytesUploaded, and the server's copy must then
            // equal the whole file.
            SpaceFile spaceFile = await file.UploadToSpaceAsync(spaceId);

            Assert.NotNull(spaceFile);
            Assert.Equal(File.ReadAllBytes(path), TestServer.Download(spaceFile));
        }

        /// <summary>
        /// Needs no server: the queue is saved and loaded with the same calls and element type as
        /// TransferManager's SaveQueue and LoadQueue, while handlers are attached as during a
        /// transfer.
        /// </summary>
        [Fact]
        public void SavedQueueLoadsBackWithTypesAndState()
        {
            // An UploadedFile with no Size adds nothing, so TotalBytesToTransfer later is 30 + 50
            // = 80.
            var kept = new UploadedFile(new SpaceFile { Name = "kept.txt" });
            var done = new UploadFile(WriteFile(30));
            // ShouldAbort is set here to show that Unabort after loading clears it.
            var current = new UploadFile(WriteFile(50)) { BytesUploaded = 20, ShouldAbort = true };
            string resumableId = current.ResumableId;
            var batch = new SendBatch("sp-forwarded", "Quarterly", "Figures", new List<string> { Bob },
                new List<UploadFile> { kept, done, current }, new DateTime(2030, 1, 2), "Abcdef1$", true, false);
            // A handler capturing the batch is attached, as during a transfer, so persisting must
            // cope with it.
            current.TransferredBytes += (sender, e) => e.Abort = batch.IsStopped;
            // Where HandleTransfer leaves a batch stopped in the third file's upload at shutdown.
            Set(batch, "State", TransferObject.TransferState.Upload);
            Set(batch, "SendSpaceId", "sp-new");
            batch.CurrentFileIndex = 2;
            Set(batch, "BytesTransferred", 30L);
            // Abort leaves the batch stopped; after loading, Unabort on each item restarts it,
            // which IsStopped being false confirms.
            batch.Abort();

            var download = new DownloadFile(new SpaceFile(new SpaceFile { Name = "report.pdf", SpaceId = "sp-1", FileId = "f-1", VersionId = "v-1", Size = 1000 }, 2, 3));
            download.SpaceFile.TransferredBytes += (sender, e) => e.Abort = download.IsStopped;
            Set(download, "State", TransferObject.TransferState.Download);
            // 250 of the 1000-byte file gives 25 percent after loading; 500 later gives 50.
            Set(download, "BytesTransferred", 250L);
            download.Pause();

            // An empty temp file serves as the persister's target and is deleted with the rest.
            string file = WriteFile(0);
            // The element type is TransferObject, so each concrete subclass must come back as
            // itself.
            ObjectPersister.WriteToFile(file, new ObservableCollection<TransferObject> { batch, download });
            ObservableCollection<TransferObject> loaded = ObjectPersister.LoadFromFile<ObservableCollection<TransferObject>>(file);
            foreach (TransferObject transferObject in loaded)
            {
                transferObject.Unabort();
            }

            var loadedBatch = Assert.IsType<SendBatch>(loaded[0]);
            // _spaceIdToForward is private, so it is read through reflection.
            Assert.Equal(new[] { "Quarterly", "Figures", Bob, "sp-new", "sp-forwarded" }, new[] { loadedBatch.Subject, loadedBatch.Message,
                loadedBatch.RecipientsText, loadedBatch.SendSpaceId, (string)typeof(SendBatch).GetField("_spaceIdToForward", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(loadedBatch) });
            Assert.Equal(TransferObject.TransferState.Upload, loadedBatch.State);
            Assert.Equal(new[] { typeof(UploadedFile), typeof(UploadFile), typeof(UploadFile) }, loadedBatch.Files.ConvertAll(f => f.GetType()));
            Assert.Equal(new[] { "kept.txt", done.Path, current.Path }, loadedBatch.Files.ConvertAll(f => f.Path));
            Assert.Equal(2, loadedBatch.CurrentFileIndex);
            Assert.Equal(20, loadedBatch.CurrentFile.BytesUploaded);
            Assert.Equal(resumableId, loadedBatch.CurrentFile.ResumableId);
            Assert.False(loadedBatch.CurrentFile.ShouldAbort);
            Assert.False(loadedBatch.IsStopped);
            Assert.Equal(batch.PercentComplete, loadedBatch.PercentComplete);
            // FileNumber is one-based: CurrentFileIndex 2 gives 3.
            Assert.Equal(3, loadedBatch.TransferStats.FileNumber);
            Assert.Equal(80, loadedBatch.TransferStats.TotalBytesToTransfer);
            // The restored batch feeds its TransferStats again.
            Set(loadedBatch, "Status", SendBatch.StatusUploading);
            Assert.Equal(SendBatch.StatusUploading, loadedBatch.TransferStats.Status);

            var loadedDownload = Assert.IsType<DownloadFile>(loaded[1]);
            // The inner SpaceFile's three ids must survive the round trip unchanged.
            Assert.Equal("sp-1/f-1/v-1", loadedDownload.SpaceFile.SpaceId + "/" + loadedDownload.SpaceFile.FileId + "/" + loadedDownload.SpaceFile.VersionId);
            Assert.Equal(new int?[] { 2, 3 }, new[] { loadedDownload.SpaceFile.FileNumber, loadedDownload.SpaceFile.TotalFiles });
            Assert.Equal(TransferObject.TransferState.Download, loadedDownload.State);
            Assert.True(loadedDownload.IsPaused);
            Assert.Equal(25, loadedDownload.TransferStats.PercentComplete);
            Set(loadedDownload, "BytesTransferred", 500L);
            Assert.Equal(50, loadedDownload.TransferStats.PercentComplete);
        }
    }
}
