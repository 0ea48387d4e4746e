/*
 * Reads three required environment variables, then builds a list of SDK version names from the
 * built-in package's SDK subfolders plus a remotely fetched JSON list cached on disk. Each listed
 * name that is not already installed is downloaded as an archive and extracted by an external
 * program. The result is checked against the ivy.xml of the first built-in SDK and copied into the
 * shared SDKs folder. Main must set the static fields before any path property that reads them is
 * used, and it maps failures to exit codes 1, 2 and 3.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Xml.Linq;
using Newtonsoft.Json;


		
/// <summary>
/// Shape of the remote JSON list, which Json.NET fills by matching the field name, so the key must
/// be "versions".
/// </summary>
[Serializable]
public class AvailableSDKVersions
{
    public string[] versions;
}

/// <summary>
/// Only GetEnvVariable throws this, and Main turns it into exit code 1.
/// </summary>
class SDKUploaderException : Exception
{
    public SDKUploaderException(string message) : base(message)
    {
    }

    public SDKUploaderException(string message, Exception inner) : base(message, inner)
    {
    }
}

class SDKUpdater
{
	/// <summary>
	/// Set once by Main from environment variables; BuiltinSDKLocation and SDKSupportedListLocation
	/// combine these fields, so reading them before Main assigns the fields fails.
	/// </summary>
	private static string unityVersion;
	private static string playerPackage;
	private static string sevenZPath;

    /// <summary>
    /// The Unity version is appended directly to this value, so a custom URL must end where that
    /// query value starts.
    /// </summary>
    public static string RemoteSDKSupportedVersionsUrl {
        get {
            var url = Environment.GetEnvironmentVariable("UNITY_FACEBOOK_SUPPORTED_SDK_URL");
            if (!string.IsNullOrEmpty(url)) {
                return url;
            }
            return "https://www.facebook.com/unitysdk/available_versions?unity_version=";
        }
    }

    /// <summary>
    /// The SDK name is appended directly to this value when downloading.
    /// </summary>
    public static string RemoteSDKDownloadUrl {
        get {
            var url = Environment.GetEnvironmentVariable("UNITY_FACEBOOK_SDK_DOWNLOAD_URL");
            if (!string.IsNullOrEmpty(url)) {
                return url;
            }
            return "https://www.facebook.com/unitysdk/download?sdk_version=";
        }
    }

	/// <summary>
	/// Resolution order is the environment override, then the common application data folder on
	/// non-Unix platforms, then a Library path under the user's personal folder.
	/// </summary>
	private static string FacebookDataLocation {
		get {
			var locationOverride = Environment.GetEnvironmentVariable ("UNITY_FACEBOOK_SDK_PATH");
			if (!string.IsNullOrEmpty (locationOverride)) {
				return locationOverride;
			} else if (Environment.OSVersion.Platform != PlatformID.Unix) {
				var commonAppDataPath = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
				return Path.Combine (commonAppDataPath, "Unity/Facebook");
			} else {
				var personalPath = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
				return Path.Combine (personalPath, "Library/Unity/Facebook");
			}
		}
	}

    private static string SDKLocation {
        get {
			return Path.Combine(FacebookDataLocation, "SDKs");
        }
    }

    private static string BuiltinSDKLocation {
        get {
            return Path.Combine(playerPackage, "SDK");
        }
    }

	public static string BuiltinDefaultSDKVersion {
		get {
			// Takes the first entry Directory.GetDirectories returns, which is not guaranteed to
			// be sorted; with no subfolder the indexing throws and Main reports exit code 2.
			return Path.GetFullPath(Directory.GetDirectories(BuiltinSDKLocation)[0]);
		}
	}

    private static string SDKSupportedListLocation {
        get {
			// One cache file per Unity version, named by the version string itself.
			return Path.Combine(FacebookDataLocation, Path.Combine("SupportedSDKVersions", unityVersion));
        }
    }

    /// <summary>
    /// Stays null unless the list download succeeds, because GetSupportedSDKs is only called from
    /// UpdateSupportedSDKList; null makes UpdateAvailableSDKs do nothing.
    /// </summary>
    private static string[] supportedSDKs = null;
    private static readonly XNamespace extraNs =
            "http://ant.apache.org/ivy/extra";

    private static string[] ParseSupportedSDKList(string data) {
        return JsonConvert.DeserializeObject<AvailableSDKVersions>(data).versions;
    }

    /// <summary>
    /// Built-in names come first and Distinct keeps first occurrences, so built-in {A} plus cached
    /// [A, B] gives {A, B}.
    /// </summary>
    private static void GetSupportedSDKs() {
        var buildinSDKs = Directory.GetDirectories(BuiltinSDKLocation);

        supportedSDKs = buildinSDKs.Select(path => Path.GetFileName(path)).ToArray();

        if (File.Exists(SDKSupportedListLocation)) {
            var content = File.ReadAllText(SDKSupportedListLocation);
            supportedSDKs = supportedSDKs.Concat(ParseSupportedSDKList(content)).Distinct().ToArray();
        }
    }

    /// <summary>
    /// A built-in SDK wins over a downloaded one with the same name; null means neither folder
    /// exists.
    /// </summary>
    public static string GetSDKPath(string sdk) {
		var builtinSdkPath = Path.Combine(BuiltinSDKLocation, sdk);
        if (Directory.Exists(builtinSdkPath)) {
            return builtinSdkPath;
        }

		var sdkPath = Path.Combine (SDKLocation, sdk);
        if (Directory.Exists(sdkPath)) {
            return sdkPath;
        }

        return null;
    }

    /// <summary>
    /// The raw response overwrites the cache before it is parsed. Only WebException is caught here,
    /// so file or JSON errors reach Main as exit code 2.
    /// </summary>
    private static void UpdateSupportedSDKList() {
        try {
            var webClient = new WebClient ();
            webClient.Headers.Add("user-agent", "Mozilla/5.0 (Macintosh; Intel Mac OS X 10.11; rv:46.0) Gecko/20100101 Firefox/46.0");
            Console.WriteLine ("[UpdateSupportedSDKList] Download <{0}>", RemoteSDKSupportedVersionsUrl + unityVersion);
            var data = webClient.DownloadString (RemoteSDKSupportedVersionsUrl + unityVersion);
            Console.WriteLine ("[UpdateSupportedSDKList] Received <{0}> to <{1}>", data, SDKSupportedListLocation);
            Directory.CreateDirectory (Path.GetDirectoryName (SDKSupportedListLocation));
            File.WriteAllText (SDKSupportedListLocation, data);
            GetSupportedSDKs ();
        } catch(WebException ex) {
            Console.WriteLine ("[UpdateSupportedSDKList] Failed to get SDK list " + ex);
        }
    }

    /// <summary>
    /// Paths are wrapped in quotes so spaces survive. The call blocks until the extractor exits,
    /// and exit code 0 is the only success.
    /// </summary>
    private static bool UnZip(string file, string destFolder) {
		var startInfo = new ProcessStartInfo(sevenZPath) {
            Arguments = "x -o\"" + destFolder + "\" \"" + file + "\"",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using (var process = Process.Start(startInfo)) {
            process.WaitForExit();

            return (process.ExitCode == 0);
        }
    }

    /// <summary>
    /// Passes when the origin has no ivy.xml. Only publications matching by both name and ext are
    /// compared, so new entries absent from the origin pass. A missing attribute throws, and the
    /// loop in UpdateAvailableSDKs does not catch that.
    /// </summary>
    private static bool ValidateSDK(string originSdkPath, string newSdkPath) {
		Console.WriteLine("ValidateSDK {0} - {1}", originSdkPath, newSdkPath);
		var originSdkPubFile = Path.Combine (originSdkPath, "ivy.xml");
		if (!File.Exists (originSdkPubFile)) {
			Console.WriteLine ("[UpdateAvailableSDKs] Validation skipped: origin SDK file {0} doesn't exist.", originSdkPubFile);
			return true;
		}
		var originSdkPub = XDocument.Load(originSdkPubFile);
		var originPublications = originSdkPub.Element("ivy-module").Element("publications");

		var newSdkPub = XDocument.Load(Path.Combine(newSdkPath, "ivy.xml"));
        var newPublications = newSdkPub.Element("ivy-module").Element("publications");
        foreach (var pub in newPublications.Elements()) {
            var name = pub.Attribute("name").Value;
            var ext = pub.Attribute("ext").Value;
            var guid = pub.Attribute(extraNs + "guid").Value;

            foreach (var originPublication in originPublications.Elements())  {
                var originName = originPublication.Attribute("name").Value;
                var originExt = originPublication.Attribute("ext").Value;
                var originGuid = originPublication.Attribute(extraNs + "guid").Value;

                if (name == originName && ext == originExt) {
                    if (guid != originGuid) {
						Console.WriteLine("[UpdateAvailableSDKs] Validation failed {0}.{1} has different GUID : {2}, but {3} expected", name, ext, guid, originGuid);
                        return false;
                    }
                }
            }
        }

		return true;
	}

    private static bool IsInsideFolder(string baseFolder, string name) {
        // The trailing separator stops a sibling such as "SDKsOther" from matching "SDKs" as a
        // prefix.
        var basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(baseFolder, name));
        // With base /d/SDKs, the name "../x" resolves to /d/x, which lacks the prefix /d/SDKs/, so
        // the result is false.
        return fullPath.StartsWith(basePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// File.Copy is called without overwrite, so an existing destination file throws.
    /// </summary>
    private static void CopyFolder(string sourceFolder, string destFolder) {
        if (!Directory.Exists(destFolder))
            Directory.CreateDirectory(destFolder);

		var files = Directory.GetFiles(sourceFolder);
        foreach (var file in files) {
            var name = Path.GetFileName(file);
            var dest = Path.Combine(destFolder, name);
            File.Copy(file, dest);
        }

		var folders = Directory.GetDirectories(sourceFolder);
        foreach (var folder in folders) {
            var name = Path.GetFileName(folder);
            var dest = Path.Combine(destFolder, name);
            CopyFolder(folder, dest);
        }
    }

    private static void UpdateAvailableSDKs() {
        UpdateSupportedSDKList();

        if (supportedSDKs == null) {
            return;
        }

        Directory.CreateDirectory(SDKLocation);

        foreach (var sdk in supportedSDKs) {
            // Rejects list entries that would escape the SDKs folder after path resolution.
            if (!IsInsideFolder(SDKLocation, sdk)) {
                Console.WriteLine("[UpdateAvailableSDKs] SDK name {0} does not resolve inside {1}, skipped", sdk, SDKLocation);
                continue;
            }

            if (GetSDKPath(sdk) != null) {
                continue;
            }

			// The temp file is removed in finally whether the download, extraction or validation
			// succeeds or not.
			var file = Path.GetTempFileName();
            try {
                var webClient = new WebClient();
                webClient.Headers.Add("user-agent", "Mozilla/5.0 (Macintosh; Intel Mac OS X 10.11; rv:46.0) Gecko/20100101 Firefox/46.0");
                Console.WriteLine ("[UpdateAvailableSDKs] Download {0}{1} to {2}", RemoteSDKDownloadUrl, sdk, file);
                webClient.DownloadFile(RemoteSDKDownloadUrl + sdk, file);
				var destFolder = file + "_unzipped";

				// Short-circuit order means validation runs only after a successful extraction;
				// both must pass before anything reaches SDKLocation.
				if(UnZip(file, destFolder) && ValidateSDK(BuiltinDefaultSDKVersion, destFolder)){
					CopyFolder(destFolder, Path.Combine(SDKLocation, sdk));
					Directory.Delete(destFolder, true);
					Console.WriteLine("[UpdateAvailableSDKs] Moved downloaded SDK {0} ---> {1}", destFolder, Path.Combine(SDKLocation, sdk));
				} else {
					Console.WriteLine("[UpdateAvailableSDKs] SDK {0} is not valid. Cannot move it to {1}", destFolder, Path.Combine(SDKLocation, sdk));
					if (Directory.Exists(destFolder))
						Directory.Delete(destFolder, true);
				}

            } catch (WebException ex) {
                Console.WriteLine ("UpdateAvailableSDK [{0}] failed to get SDK: {1}", sdk, ex);
            } finally {
                File.Delete(file);
            }
        }
    }

    private static string GetEnvVariable(string name) {
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrEmpty(value)) {
            throw new SDKUploaderException("Failed to get environment variable `" + name + "`");
        }
        return value;
    }

    /// <summary>
    /// Exit codes are 0 for success, 1 for a missing variable, 3 for a WebException escaping the
    /// inner handlers and 2 for anything else.
    /// </summary>
    public static int Main() {
        try {
            sevenZPath = GetEnvVariable("UNITY_7Z_PATH");
            unityVersion = GetEnvVariable("UNITY_VERSION");
            playerPackage = GetEnvVariable("UNITY_FACEBOOK_PACKAGE");

            UpdateAvailableSDKs();
        }
        catch (SDKUploaderException ex) {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        catch (WebException webException) {
            Console.Error.WriteLine("WebException error: " + webException + " ResponseUri = " + webException.Response.ResponseUri);
            return 3;
        }                
        catch (Exception ex) {
            Console.Error.WriteLine("Unhandled sdkuploader error: " + ex);
            return 2;
        }

        return 0;
    }
}
