using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SpacesLib;
using Xunit;

namespace Express.Tests
{
    public class FilesTests : ServerTest
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "express-tests-" + Guid.NewGuid())).FullName;

        public override async Task DisposeAsync()
        {
            await base.DisposeAsync();
            Directory.Delete(folder, true);
        }

        private string WriteFile(string name, int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private async Task<SpaceFile> UploadAsync(string name, int size)
        {
            await TestServer.SignInAsync(Alice);
            return await new UploadFile(WriteFile(name, size)).UploadToSpaceAsync(TestServer.CreateSpace(name));
        }

        private static JToken FilesOf(string spaceId)
        {
            return TestServer.Call("GET", "/v1/files/" + spaceId)["children"];
        }

        [Fact]
        public async Task UploadOfSeveralChunksKeepsEveryByte()
        {
            SpaceFile spaceFile = await UploadAsync("big.bin", 5 * 1024 * 1024 + 1234);

            Assert.Equal("big.bin", spaceFile.Name);
            Assert.Equal(5 * 1024 * 1024 + 1234, spaceFile.Size);
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "big.bin")), TestServer.Download(spaceFile));
        }

        [Fact]
        public async Task UploadOverTheUsersLimitIsRefused()
        {
            await TestServer.SignInAsync(Bob);
            var upload = new UploadFile(WriteFile("over.bin", 1048577));

            Exception error = await Assert.ThrowsAsync<Exception>(() => upload.UploadToSpaceAsync(TestServer.CreateSpace("over")));

            Assert.StartsWith("Upload size exceeds maximum", error.InnerException.Message);
        }

        [Fact]
        public async Task NewRevisionAddsAVersion()
        {
            SpaceFile spaceFile = await UploadAsync("revised.bin", 1000);

            await spaceFile.UploadNewRevisionAsync(WriteFile("revised2.bin", 2000));

            JToken file = FilesOf(spaceFile.SpaceId).Single();
            Assert.Equal(spaceFile.FileId, (string)file["fileId"]);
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

            spaceFile.Name = "../climbed.bin";
            await Assert.ThrowsAsync<Exception>(() => spaceFile.DownloadAsync(target));
            Assert.False(File.Exists(Path.Combine(folder, "climbed.bin")));
        }

        [Fact]
        public async Task DeleteRemovesTheFileFromTheSpace()
        {
            SpaceFile spaceFile = await UploadAsync("gone.bin", 1000);

            await spaceFile.DeleteAsync();

            Assert.Empty(FilesOf(spaceFile.SpaceId));
        }
    }
}
