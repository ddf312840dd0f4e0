/*
 * Exercises SpacesLib's file transfers against the test server: chunked upload, the per-user size
 * limit, resending a refused chunk through a proxy, new revisions, download into a folder,
 * download retries and deletion. The results are checked through TestServer's direct API calls and
 * downloads rather than through SpacesLib. Every test writes its files into its own temporary
 * folder, which DisposeAsync deletes after signing out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SpacesLib;
using SpacesLib.Proxy;
using Xunit;

namespace Express.Tests
{
    public class FilesTests : ServerTest
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets a folder
        /// named by a fresh Guid.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "express-tests-" + Guid.NewGuid())).FullName;

        public override async Task DisposeAsync()
        {
            await base.DisposeAsync();
            // The recursive delete also removes the target subfolders that the download tests
            // create inside the folder.
            Directory.Delete(folder, true);
        }

        private string WriteFile(string name, int size)
        {
            var bytes = new byte[size];
            // Seeding Random with the size makes the content the same each time for a given size.
            // The tests compare against the file written on disk, so the seed is never needed
            // again.
            new Random(size).NextBytes(bytes);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private async Task<SpaceFile> UploadAsync(string name, int size)
        {
            await TestServer.SignInAsync(Alice);
            // Each upload goes into a new space named after the file, so FilesOf on its SpaceId
            // lists only this upload.
            return await new UploadFile(WriteFile(name, size)).UploadToSpaceAsync(TestServer.CreateSpace(name));
        }

        private static JToken FilesOf(string spaceId)
        {
            // The listing comes straight from the server API with the current session's token, and
            // "children" holds the files of the space.
            return TestServer.Call("GET", "/v1/files/" + spaceId)["children"];
        }

        [Fact]
        public async Task UploadOfSeveralChunksKeepsEveryByte()
        {
            // 5 MiB plus 1234 bytes gives an upload of several chunks that ends in a partial one.
            SpaceFile spaceFile = await UploadAsync("big.bin", 5 * 1024 * 1024 + 1234);

            Assert.Equal("big.bin", spaceFile.Name);
            Assert.Equal(5 * 1024 * 1024 + 1234, spaceFile.Size);
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "big.bin")), TestServer.Download(spaceFile));
        }

        [Fact]
        public async Task UploadOverTheUsersLimitIsRefused()
        {
            await TestServer.SignInAsync(Bob);
            // 1048577 is one byte more than 1024 * 1024, which this test expects to exceed Bob's
            // upload limit.
            var upload = new UploadFile(WriteFile("over.bin", 1048577));

            Exception error = await Assert.ThrowsAsync<Exception>(() => upload.UploadToSpaceAsync(TestServer.CreateSpace("over")));

            // The refusal reaches the caller wrapped, so the server's message is on the inner
            // exception.
            Assert.StartsWith("Upload size exceeds maximum", error.InnerException.Message);
        }

        /// <summary>
        /// Through a proxy that refuses the first chunk with its own error page, the chunk is sent
        /// again and the upload completes.
        /// </summary>
        [Fact]
        public async Task UploadSendsAgainAChunkThatFailed()
        {
            await TestServer.SignInAsync(Alice);
            string spaceId = TestServer.CreateSpace("proxied");
            string path = WriteFile("proxied.bin", 1000);
            using (var proxy = new RefusingProxy())
            {
                // The proxy is set before Environments.Init, so the clients built there go through
                // it. The session token is then handed to API again for those clients.
                ApplicationProxyConfiguration.SetConfiguration(new ProxyConfiguration { Proxy = proxy.Url });
                try
                {
                    Environments.Init("LOCAL");
                    API.SetToken(Session.CurrentSession.SessionToken);

                    SpaceFile spaceFile = await new UploadFile(path).UploadToSpaceAsync(spaceId);

                    // One request was refused and yet every byte arrived, so the refused chunk was
                    // sent again rather than skipped.
                    Assert.Equal(1, proxy.Refused);
                    Assert.Equal(File.ReadAllBytes(path), TestServer.Download(spaceFile));
                }
                finally
                {
                    // This state is static, so the proxy is cleared and Init and the token are run
                    // again, which gives later tests direct clients.
                    ApplicationProxyConfiguration.SetConfiguration(null);
                    Environments.Init("LOCAL");
                    API.SetToken(Session.CurrentSession.SessionToken);
                }
            }
        }

        [Fact]
        public async Task NewRevisionAddsAVersion()
        {
            SpaceFile spaceFile = await UploadAsync("revised.bin", 1000);

            await spaceFile.UploadNewRevisionAsync(WriteFile("revised2.bin", 2000));

            JToken file = FilesOf(spaceFile.SpaceId).Single();
            Assert.Equal(spaceFile.FileId, (string)file["fileId"]);
            // The fileId stays the same but the versionId changes, so the listing still holds a
            // single file, now 2000 bytes long.
            Assert.NotEqual(spaceFile.VersionId, (string)file["versionId"]);
            Assert.Equal(2000, (long)file["size"]);
        }

        [Fact]
        public async Task DownloadWritesTheSameBytesInsideTheFolderOnly()
        {
            SpaceFile spaceFile = await UploadAsync("down.bin", 3000);
            string target = Directory.CreateDirectory(Path.Combine(folder, "target")).FullName;

            FileInfo written = await spaceFile.DownloadAsync(target);

            Assert.Equal(Path.Combine(target, "down.bin"), written.FullName);
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "down.bin")), File.ReadAllBytes(written.FullName));

            // A name that climbs out of the target with ../ must be refused and must leave nothing
            // in the parent folder.
            spaceFile.Name = "../climbed.bin";
            await Assert.ThrowsAsync<Exception>(() => spaceFile.DownloadAsync(target));
            Assert.False(File.Exists(Path.Combine(folder, "climbed.bin")));
        }

        /// <summary>
        /// The server refuses a version whose upload is not complete; the download tries again
        /// and gets the file once the upload has finished.
        /// </summary>
        [Fact]
        public async Task DownloadRetriesUntilTheUploadIsComplete()
        {
            await TestServer.SignInAsync(Alice);
            string spaceId = TestServer.CreateSpace("retried");
            var upload = new UploadFile(WriteFile("retried.bin", 5 * 1024 * 1024 + 100));
            // Setting Abort on a progress report stops the upload part way, so the server holds an
            // incomplete version and UploadToSpaceAsync returns null.
            EventHandler<UploadFile.TransferredBytesEventArgs> pause = (sender, e) => e.Abort = true;
            upload.TransferredBytes += pause;
            Assert.Null(await upload.UploadToSpaceAsync(spaceId));
            upload.TransferredBytes -= pause;
            // The abort leaves ShouldAbort set, so it is cleared before the same UploadFile is
            // used to finish the upload.
            upload.ShouldAbort = false;
            JToken file = FilesOf(spaceId).Single();
            // The SpaceFile is built from the listing because the aborted upload returned none.
            // Its versionId is that of the incomplete version.
            var spaceFile = new SpaceFile { Name = "retried.bin", SpaceId = spaceId, FileId = (string)file["fileId"], VersionId = (string)file["versionId"] };
            // The download reports 0 bytes at its start and again after each failed attempt.
            int reports = 0;
            var refused = new TaskCompletionSource<bool>();
            // The second report comes after the first refused attempt. The upload is finished only
            // after this point, so the download has been refused at least once.
            spaceFile.TransferredBytes += (sender, e) => { if (++reports == 2) refused.TrySetResult(true); };
            string target = Directory.CreateDirectory(Path.Combine(folder, "target")).FullName;

            Task<FileInfo> download = spaceFile.DownloadAsync(target);
            await refused.Task;
            // Calling UploadToSpaceAsync again on the same UploadFile completes the version that
            // the download keeps asking for.
            await upload.UploadToSpaceAsync(spaceId);

            Assert.Equal(File.ReadAllBytes(upload.Path), File.ReadAllBytes((await download).FullName));
        }

        [Fact]
        public async Task DeleteRemovesTheFileFromTheSpace()
        {
            SpaceFile spaceFile = await UploadAsync("gone.bin", 1000);

            await spaceFile.DeleteAsync();

            // The check asks the server for the space's listing.
            Assert.Empty(FilesOf(spaceFile.SpaceId));
        }
    }
}
