using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Stubs;
using Uploader;
using Xunit;

/// <summary>
/// Runs Program.Main as the editor does, with the real WebClientProvider against the stand-ins of
/// the editor and the asset service.
/// </summary>
public class UploaderTests : IDisposable
{
    const string Token = "access-token-of-the-tests";
    readonly string root = Directory.CreateTempSubdirectory("uploader").FullName;
    readonly AssetService service;
    readonly WebApplication serviceApp;
    /// <summary>
    /// This holds only the editor of the latest Run, so report checks cover that run alone.
    /// </summary>
    Editor editor;

    public UploaderTests()
    {
        service = new AssetService(123, Token, Path.Combine(root, "out"));
        serviceApp = service.Start("http://127.0.0.1:0");
        Environment.SetEnvironmentVariable("UNITY_FACEBOOK_GRAPH_URL", serviceApp.Urls.First() + "/");
    }

    public void Dispose()
    {
        serviceApp.StopAsync().Wait();
        Directory.Delete(root, true);
    }

    string Write(string relativePath, byte[] content)
    {
        var path = Path.Combine(root, "build", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, content);
        return path;
    }

    string[] Files(string folder)
    {
        var full = Path.Combine(root, folder);
        // Ordinal sorting gives a fixed order to compare with literal arrays; a folder that
        // doesn't exist, such as out when nothing was confirmed, reads as no files.
        return Directory.Exists(full) ? Directory.GetFiles(full, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(full, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
    }

    int Run(string path, Func<string, string[]> args, List<string> files = null)
    {
        editor = new Editor(path, files ?? new List<string>());
        var app = editor.Start("http://127.0.0.1:0");
        try
        {
            return Uploader.Program.Main(args(app.Urls.First()));
        }
        finally
        {
            // The editor is stopped in finally, so a throwing Main still frees the editor's port.
            app.StopAsync().Wait();
        }
    }

    int Upload(string path, List<string> files = null)
    {
        return Run(path, url => new[] { url, "123", Token, "WIN_64" }, files);
    }

    string PlayerBuild()
    {
        foreach (var file in new[] { "Game_Data/level0", "Game_Data/Managed/Game.dll", "Mono/mono.dll", "manifest.txt", "UnityPlayer.dll", "UnityCrashHandler64.exe", "notes.txt", "Other_Data/level0" })
            Write(file, new byte[] { 1, (byte)file.Length });
        return Write("Game.exe", new byte[] { 2 });
    }

    /// <summary>
    /// These are the files sent for Game.exe, in ordinal order: Game.exe sorts before Game_Data
    /// because '.' comes before '_'. notes.txt and Other_Data are in the build but are left out.
    /// </summary>
    static readonly string[] PlayerFiles = { "Game.exe", "Game_Data/Managed/Game.dll", "Game_Data/level0", "Mono/mono.dll", "UnityCrashHandler64.exe", "UnityPlayer.dll", "manifest.txt" };

    [Fact]
    public void ScanSplitsFilesIntoHashedParts()
    {
        // The file is one byte over the part size, so it splits into one full part and one
        // one-byte part.
        var big = new byte[FilePartEntity.PartSize + 1];
        new Random(1).NextBytes(big);
        Write("big.bin", big);
        Write("empty.dat", new byte[0]);
        Write("a.txt", new byte[] { 7 });
        Write("sub/b.txt", new byte[] { 7 });

        var files = Scanner.FindAllFiles(Path.Combine(root, "build"), out int errors);

        Assert.Equal(0, errors);
        Assert.Equal(new[] { FilePartEntity.PartSize, 1 }, files["big.bin"].parts.Select(p => p.size));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(big)), files["big.bin"].sha256);
        Assert.Empty(files["empty.dat"].parts);
        // The count is 3: two parts of big.bin plus one for a.txt and sub/b.txt, which have the
        // same content; empty.dat adds none.
        Assert.Equal(3, Utils.UniqShaSegments(files).Count);
    }

    [Fact]
    public void ReplyWithoutRequiredFieldReadsAsNull()
    {
        Assert.Null(Utils.FromJSON<SegmentId>("{\"id\": 5}"));
        Assert.Equal(5, Utils.FromJSON<SegmentId>("{\"segment_id\": 5}").segment_id);
    }

    [Fact]
    public void UploadsBuildFolderSegmentsOnce()
    {
        var big = new byte[FilePartEntity.PartSize + 1];
        new Random(2).NextBytes(big);
        Write("big.bin", big);
        Write("a.txt", new byte[] { 7, 7 });
        Write("sub/b.txt", new byte[] { 7, 7 });
        Write("empty.dat", new byte[0]);

        Assert.Equal(0, Upload(Path.Combine(root, "build")));

        Assert.Equal(Files("build"), Files("out"));
        foreach (var file in Files("build"))
            Assert.Equal(File.ReadAllBytes(Path.Combine(root, "build", file)), File.ReadAllBytes(Path.Combine(root, "out", file)));
        // The count is 3: the two parts of big.bin and one part shared by the matching a.txt and
        // sub/b.txt.
        Assert.Equal(3, service.Uploads);
        var reports = editor.Reports.ToArray();
        // Only the first two reports, the last two and the total of seven are fixed here; a null
        // message is serialized as null.
        Assert.Equal(new[] { "{\"progress\":0.1}", "{\"progress\":0.2}" }, reports.Take(2));
        Assert.Equal(new[] { "{\"progress\":0.9}", "{\"success\":true,\"message\":null}" }, reports.TakeLast(2));
        Assert.Equal(7, reports.Length);

        Assert.Equal(0, Upload(Path.Combine(root, "build")));

        // The same service instance still knows every hash, so the second upload sends no segment.
        Assert.Equal(3, service.Uploads);
    }

    [Fact]
    public void UploadsPlayerBuildOfExecutable()
    {
        Assert.Equal(0, Upload(PlayerBuild()));

        Assert.Equal(PlayerFiles, Files("out"));
    }

    [Fact]
    public void UploadsOnlyTheEditorsFileList()
    {
        var list = new List<string> { Write("a.txt", new byte[] { 1 }), Write("sub/b.txt", new byte[] { 2 }) };
        Write("c.txt", new byte[] { 3 });

        Assert.Equal(0, Upload(Path.Combine(root, "build"), list));

        // c.txt is in the folder but not in the list; the listed files keep their paths relative
        // to the build folder.
        Assert.Equal(new[] { "a.txt", "sub/b.txt" }, Files("out"));
    }

    [Fact]
    public void TestModeDeletesTheSelectedFilesAndSendsNothing()
    {
        var exe = PlayerBuild();

        // With the flag ahead of the URL, the files an upload would select are deleted instead of
        // sent.
        Assert.Equal(0, Run(exe, url => new[] { "--test-mode-delete", url }));

        Assert.Equal(new[] { "Other_Data/level0", "notes.txt" }, Files("build"));
        Assert.Empty(editor.Reports);
        Assert.Equal(0, service.Uploads);
    }

    [Fact]
    public void ArgumentsTakeTheAppIdInEachForm()
    {
        Write("a.txt", new byte[] { 1 });
        var build = Path.Combine(root, "build");

        // Three arguments are too few and 12a is no number, so both give 1; 123/assets and a URL
        // ending in /123 (with a fifth argument) both pass.
        Assert.Equal(1, Run(build, url => new[] { url, "123", Token }));
        Assert.Equal(1, Run(build, url => new[] { url, "12a", Token, "WIN_64" }));
        Assert.Equal(0, Run(build, url => new[] { url, "123/assets", Token, "WIN_64" }));
        Assert.Equal(0, Run(build, url => new[] { url, "https://graph-video.facebook.com/123", Token, "WIN_64", "a description" }));
        Assert.Equal(new[] { "a.txt" }, Files("out"));
    }

    [Fact]
    public void FailuresEndWithTheirExitCodes()
    {
        var build = Path.Combine(root, "build");
        var list = new List<string> { Write("a.txt", new byte[] { 1 }), Path.Combine(build, "gone.txt") };

        // A missing build folder and a list naming a file that doesn't exist each give 2; in test
        // mode the same list also gives 2 and deletes nothing.
        Assert.Equal(2, Upload(Path.Combine(root, "missing")));
        Assert.Equal(2, Upload(build, list));
        Assert.Equal(2, Run(build, url => new[] { "--test-mode-delete", url }, list));
        Assert.True(File.Exists(list[0]));
        Assert.Empty(editor.Reports);

        Assert.Equal(250, Run(build, url => new[] { url, "123", "wrong-token", "WIN_64" }));
        Assert.Equal(new[] { "{\"success\":false,\"message\":\"Please check your Upload Access Token and Application Id\"}" }, editor.Reports);
        Assert.Equal(0, service.Uploads);

        Assert.Equal(252, Run(build, url => new[] { url, "123", Token, "" }));
        Assert.Equal("{\"success\":false,\"message\":\"Failed to confirm upload\"}", editor.Reports.Last());
        Assert.Empty(Files("out"));
    }
}
