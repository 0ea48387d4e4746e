using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Stubs;
using Xunit;

/// <summary>
/// Runs SDKUpdater as the editor does, with its environment, against the SDK site stand-in.
/// </summary>
public class SDKUpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temporary root, and every path
    /// a run touches lies under it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("sdkupdater").FullName;
    readonly WebApplication site;

    public SDKUpdaterTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "site", "versions"));
        Directory.CreateDirectory(Path.Combine(root, "site", "sdks"));
        // Port 0 lets the OS choose a free port; site.Urls then gives the bound address that Run
        // puts into the two URL variables.
        site = SdkSite.Start("http://127.0.0.1:0", Path.Combine(root, "site"));
        WriteSdk(Path.Combine(root, "package", "SDK", "7.0.0"), "guid-a");
    }

    public void Dispose()
    {
        site.StopAsync().Wait();
        Directory.Delete(root, true);
    }

    static void WriteSdk(string folder, string guid)
    {
        Directory.CreateDirectory(Path.Combine(folder, "Plugins"));
        // The dll's text is only the guid, so a test can read back which archive an installed SDK
        // came from.
        File.WriteAllText(Path.Combine(folder, "Plugins", "Sdk.Core.dll"), guid);
        File.WriteAllText(Path.Combine(folder, "ivy.xml"), "<ivy-module version=\"2.0\" xmlns:e=\"http://ant.apache.org/ivy/extra\"><publications>" +
            "<artifact name=\"Sdk.Core\" ext=\"dll\" e:guid=\"" + guid + "\"/></publications></ivy-module>");
    }

    void Publish(string version, string guid)
    {
        var folder = Path.Combine(root, "archives", version);
        WriteSdk(folder, guid);
        // Adding "." from the folder puts Plugins and ivy.xml at the archive root; -bso0 silences
        // 7z's output, and a 7z on the PATH is required.
        var zip = Process.Start(new ProcessStartInfo("7z", "a -bso0 \"" + Path.Combine(root, "site", "sdks", version + ".7z") + "\" .") { WorkingDirectory = folder });
        zip.WaitForExit();
        Assert.Equal(0, zip.ExitCode);
    }

    (int, string) Run(string unityVersion, string leftOut = null)
    {
        var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "SDKUpdater.dll") + "\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["UNITY_7Z_PATH"] = "7z";
        start.Environment["UNITY_VERSION"] = unityVersion;
        start.Environment["UNITY_FACEBOOK_PACKAGE"] = Path.Combine(root, "package");
        start.Environment["UNITY_FACEBOOK_SDK_PATH"] = Path.Combine(root, "data");
        start.Environment["UNITY_FACEBOOK_SUPPORTED_SDK_URL"] = site.Urls.First() + "/available_versions?unity_version=";
        start.Environment["UNITY_FACEBOOK_SDK_DOWNLOAD_URL"] = site.Urls.First() + "/download?sdk_version=";
        if (leftOut != null)
            start.Environment.Remove(leftOut);
        using (var process = Process.Start(start))
        {
            // Stderr is read asynchronously while stdout is read to its end, so neither pipe can
            // fill up and block the child.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }
    }

    [Fact]
    public void InstallsEachValidListedSdkOnce()
    {
        // 7.0.0 is already installed, 7.0.9 is served as a broken archive, 7.2.0 carries guid-b
        // against the package's guid-a, and ../outside points out of the sdks folder; only 7.1.0
        // should be installed.
        var list = "{\"versions\": [\"7.0.0\", \"7.0.9\", \"7.1.0\", \"7.2.0\", \"../outside\"]}";
        File.WriteAllText(Path.Combine(root, "site", "versions", "2017.4"), list);
        File.WriteAllText(Path.Combine(root, "site", "sdks", "7.0.9.7z"), "not an archive");
        Publish("7.1.0", "guid-a");
        Publish("7.2.0", "guid-b");
        // 7.0.0 is downloadable too, so its absence from the output shows that it was skipped
        // rather than that its download failed.
        Publish("7.0.0", "guid-a");

        var (code, output) = Run("2017.4");

        Assert.Equal(0, code);
        Assert.Equal(list, File.ReadAllText(Path.Combine(root, "data", "SupportedSDKVersions", "2017.4")));
        var sdks = Path.Combine(root, "data", "SDKs");
        Assert.Equal("guid-a", File.ReadAllText(Path.Combine(sdks, "7.1.0", "Plugins", "Sdk.Core.dll")));
        Assert.Equal(new[] { Path.Combine(sdks, "7.1.0") }, Directory.GetDirectories(sdks));
        Assert.Contains("different GUID : guid-b", output);
        Assert.DoesNotContain("sdk_version=7.0.0", output);
        Assert.DoesNotContain("sdk_version=../outside", output);

        (code, output) = Run("2017.4");

        Assert.Equal(0, code);
        // The second run finds 7.1.0 already installed and doesn't fetch it again.
        Assert.DoesNotContain("sdk_version=7.1.0", output);
    }

    [Fact]
    public void MissingVariableOrListEndsTheRun()
    {
        // The run is missing one required variable, so it ends with exit code 1 and names that
        // variable.
        var (code, output) = Run("2017.4", "UNITY_FACEBOOK_PACKAGE");

        Assert.Equal(1, code);
        Assert.Contains("UNITY_FACEBOOK_PACKAGE", output);

        (code, output) = Run("unlisted");

        // There is no versions file for this editor version, so the site answers 404; the run
        // still exits with 0 and creates no SDKs folder.
        Assert.Equal(0, code);
        Assert.Contains("Failed to get SDK list", output);
        Assert.False(Directory.Exists(Path.Combine(root, "data", "SDKs")));
    }
}
