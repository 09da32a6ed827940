using System.Security.Cryptography;
using System.Text.Json;
using VelteTix.Updates;
using Xunit;

namespace VelteTix.Updater.Tests;

public class StorageTests
{
    [Fact]
    public void PackageTrustRefusesAWrongLengthOrDigestBeforeAnyWindowsCheck()
    {
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, [1, 2, 3, 4, 5, 6, 7, 8, 9, 10]);
            string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
            List<PackageVerificationTrace> traces = [];
            Assert.Throws<InvalidDataException>(() => PackageTrust.Verify(file, PolicyTests.Package("Viewer", bytes: 11, sha: sha), traces.Add));
            Assert.Equal(
                [(PackageVerificationPhase.VerifyEnter, null), (PackageVerificationPhase.HashEnter, null), (PackageVerificationPhase.HashExit, false), (PackageVerificationPhase.VerifyExit, false)],
                traces.Select(t => (t.Phase, t.Succeeded)));
            Assert.All(traces, t => Assert.Equal("Viewer", t.Role));
            Assert.Throws<InvalidDataException>(() => PackageTrust.Verify(file, PolicyTests.Package("Viewer", bytes: 10, sha: new string('b', 64)), _ => { }));
            traces.Clear();
            // Length and digest pass; here the Authenticode and MSI checks cannot run.
            if (!OperatingSystem.IsWindows())
                Assert.Throws<PlatformNotSupportedException>(() => PackageTrust.Verify(file, PolicyTests.Package("Viewer", bytes: 10, sha: sha), traces.Add));
            Assert.Equal((PackageVerificationPhase.HashExit, true), traces.Select(t => (t.Phase, t.Succeeded)).ElementAt(2));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ReadWriteRoundTripsAtomically()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string path = Path.Combine(directory, "job.json");
            Assert.Null(UpdateStorage.Read<UpdateJob>(path));
            UpdateJob job = RecoveryTests.Job() with { InstallerPid = 4, InstallerStartedUtc = DateTimeOffset.UtcNow, NextAttemptUtc = DateTimeOffset.UtcNow };
            UpdateStorage.Write(path, job with { Attempts = 1 });
            UpdateStorage.Write(path, job);
            UpdateJob read = UpdateStorage.Read<UpdateJob>(path)!;
            Assert.Equal(JsonSerializer.Serialize(job), JsonSerializer.Serialize(read));
            Assert.Equal([path], Directory.GetFiles(directory));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void StatusWritesThePublicFileTheViewerReads()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelteTix");
        string path = Path.Combine(root, "Updates", "status.json");
        bool existed = Directory.Exists(root);
        byte[]? previous = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            UpdateStorage.Ensure();
            DateTimeOffset deadline = new(2030, 1, 2, 3, 4, 5, TimeSpan.FromHours(2));
            UpdateStorage.Status("completed", "1.2.3", deadline, "Updated.");
            using JsonDocument status = JsonDocument.Parse(File.ReadAllBytes(path));
            Assert.Equal(
                """{"Schema":1,"State":"completed","Version":"1.2.3","DeadlineUtc":"2030-01-02T01:04:05+00:00","Message":"Updated."}""",
                status.RootElement.GetRawText());
            Assert.Equal(status.RootElement.GetRawText(), JsonSerializer.Serialize(UpdateStorage.Read<UpdateStatus>(path)));
            Assert.True(Directory.Exists(UpdateStorage.Private));
        }
        finally
        {
            if (!existed) Directory.Delete(root, true);
            else if (previous is null) File.Delete(path);
            else File.WriteAllBytes(path, previous);
        }
    }
}
