/*
 * Command-line entry point that turns a build path into a set of hashed files and uploads them as
 * a segmented asset. Main parses the arguments, asks UnityIntercom for artifact paths, builds the
 * files dictionary from the first path, and then either deletes the files in test mode or runs
 * Upload. Upload sets FB's static credentials and then drives the session steps in order,
 * reporting progress to the intercom. Exit codes: 0 success, 1 bad arguments, 2 scan errors, 250
 * no session, 252 confirm failed, -99 unhandled exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Uploader
{
    public class Program
    {
        /// <summary>
        /// Accepts either "--test-mode-delete url" or "url appId token assetType [description]";
        /// IsValid stays false for any other shape.
        /// </summary>
        private class Arguments
        {
            public bool IsValid = false;
            public string ArtifactsUrl = "";
            public long AppId = 0;
            public string AccessToken = "";
            public string AssetType = "";
            public string Description = "";
            public bool DebugTestDeleteMode = false;

            public Arguments(string[] args)
            {
                IsValid = false;
                if (args.Length == 0)
                    return;

                // for simplicity test mode uses the same file lookup algorithms
                DebugTestDeleteMode = args[0] == "--test-mode-delete";
                // Test mode sets the text fields to DEBUG and appId to -1; it is valid only with
                // exactly two arguments.
                if (DebugTestDeleteMode)
                {
                    if (args.Length == 2)
                    {
                        ArtifactsUrl = args[1];
                        IsValid = true;
                        AppId = -1;
                    }
                    Description = AccessToken = AssetType = "DEBUG";
                }
                else if (args.Length == 4 || args.Length == 5)
                {
                    string appIdStr = "";
                    try
                    {
                        ArtifactsUrl = args[0];
                        appIdStr = args[1];
                        AccessToken = args[2];
                        AssetType = args[3];
                        Description = (args.Length == 5) ? args[4] : "";
                        AppId = 0;
                        // Accepts a bare numeric id, or one carrying the URL prefix or the /assets
                        // suffix shown here; e.g. "123/assets" becomes 123.
                        string appIdStrClean = appIdStr.Replace("https://graph-video.facebook.com/", "") // raw upload
                            .Replace("/assets", ""); // from studio
                        AppId = Convert.ToInt64(appIdStrClean);
                        IsValid = true;
                    }
                    catch (Exception e)
                    {
                        // Only number-format and overflow errors are logged, but any exception
                        // leaves the arguments invalid.
                        if (e is FormatException || e is OverflowException)
                        {
                            Console.WriteLine("appId <{0}> is not valid appId. e = {1}", appIdStr, e);
                        }
                        IsValid = false;
                    }
                }
            }
        }

        /// <summary>
        /// A file maps to its directory, a directory to itself, and anything else to null.
        /// </summary>
        private static String GetClosestFolder(String path)
        {
            if (File.Exists(path))
                return Path.GetDirectoryName(path);
            if (Directory.Exists(path))
                return path;
            return null;
        }

        /// <summary>
        /// Picks the files to upload. A list supplied by the intercom comes first. Otherwise a file
        /// path selects the player build layout beside it, and a directory path takes everything
        /// under it. errors counts files that could not be read, and is 1 for a missing path.
        /// </summary>
        private static ConcurrentDictionary<string, FileEntity> CreateFilesDictionary(UnityIntercom intercom, string path, out int errors)
        {
            string closestFolder = GetClosestFolder(path);
            if (closestFolder == null)
            {
                errors = 1;
                Console.WriteLine("{0} is not a valid/existing file or directory.", path);
                return null;
            }
            List<string> customFileList = intercom.ExtractListOfFiles();
            if (customFileList != null)
            {
                return Scanner.FindAllFilesFromArray(closestFolder, customFileList, out errors);
            }
            if (File.Exists(path))
            {
                string shortPath = Path.GetFileName(path);
                string shortPathWithoutExtension = Path.GetFileNameWithoutExtension(path);

                // E.g. Game.exe gives the Game_Data folder; keys are relative to the executable's
                // folder.
                string dataFolderRelName = shortPathWithoutExtension + "_Data";

                // Unlike the optional additions below, this throws if the data folder is missing,
                // and Main turns that into -99.
                var filesMap = Scanner.FindAllFiles(closestFolder, dataFolderRelName, out errors);
                Scanner.AppendFolderIfExists(closestFolder, "Mono", filesMap, ref errors);
                Scanner.AppendFileIfExists(closestFolder, shortPath, filesMap, ref errors);
                Scanner.AppendFileIfExists(closestFolder, "manifest.txt", filesMap, ref errors);
                Scanner.AppendFileIfExists(closestFolder, "UnityPlayer.dll", filesMap, ref errors);
                Scanner.AppendFileIfExists(closestFolder, "UnityCrashHandler64.exe", filesMap, ref errors);
                Scanner.AppendFileIfExists(closestFolder, "UnityCrashHandler32.exe", filesMap, ref errors);
                return filesMap;
            }
            return Scanner.FindAllFiles(closestFolder, out errors);
        }

        /// <summary>
        /// Credentials must be set on FB first, because every URL and request reads them. Returns 0
        /// on success, 250 when no session could be created, and 252 when confirmation fails.
        /// Results from CheckSegments and AssetSegments do not stop the run; the confirm step
        /// decides the outcome.
        /// </summary>
        public static int Upload(UnityIntercom intercom, ConcurrentDictionary<string, FileEntity> filesDict, string accessToken, long appId, string assetType, string description)
        {
            FB.accessToken = accessToken;
            FB.appId = appId;
            int result = 0;

            // The result is a HashSet of parts that compare by sha256, so each distinct content is
            // checked and uploaded once.
            var uniqSegmentsList = Utils.UniqShaSegments(filesDict);
            long sessionId = FB.CreateSession();
            if (sessionId != 0)
            {
                // Progress runs 0.1 after the session, 0.2 after the check, up to 0.6 during
                // DoUpload, 0.9 before confirming, then done.
                if (intercom != null) intercom.ReportStatus(0.1f);
                FB.CheckSegments(uniqSegmentsList);
                if (intercom != null) intercom.ReportStatus(0.2f);
                var segIds = FB.DoUpload(sessionId, uniqSegmentsList, filesDict, intercom);
                FB.AssetSegments(sessionId, segIds);
                // Built after DoUpload, so each report carries the ids written onto every file's
                // parts.
                var confirmDict = new Dictionary<string, FileEntityConfirmReport>();
                foreach (var fs in filesDict)
                {
                    confirmDict[fs.Key] = fs.Value.Report();
                }

                if (intercom != null) intercom.ReportStatus(0.9f);
                bool success = FB.ConfirmUpload(sessionId, confirmDict, assetType, description);
                if (!success)
                {
                    if (intercom != null) intercom.ReportStatus(false, "Failed to confirm upload");
                    return 252;
                }
            }
            else
            {
                if (intercom != null) intercom.ReportStatus(false, "Please check your Upload Access Token and Application Id");
                return 250;
            }
            if (intercom != null) intercom.ReportStatus(true, null);
            return result;
        }

        /// <summary>
        /// Test mode only: deletes every scanned file from disk and returns 0.
        /// </summary>
        private static int DebugTestDelete(IDictionary<string, FileEntity> filesDict)
        {
            foreach (var file in filesDict.Values)
            {
                File.Delete(file.fullPath);
            }
            return 0;
        }

        // --test-mode-delete artifactsUrl
        public static int Main(string[] args)
        {
            Console.WriteLine("Segment Uploader. Starting...");

            Arguments arguments = new Arguments(args);
            if (!arguments.IsValid)
            {
                Console.Error.WriteLine("Usage: Uploader path_to_file url access_token upload_type description");
                return 1;
            }
            try
            {
                UnityIntercom intercom = new UnityIntercom(arguments.ArtifactsUrl);
                UnityIntercom.Artifacts artifacts = intercom.RequestArtifacts();
                int filesParsingErrors = 0;
                // Only the first artifact path is used.
                var filesDict = CreateFilesDictionary(intercom, artifacts.paths[0], out filesParsingErrors);
                // Any unreadable file or an invalid path stops the run before a session is opened.
                if (filesParsingErrors != 0 || filesDict == null)
                    return 2; // ERR CODE: 2 - Invalid or empty files list

                if (arguments.DebugTestDeleteMode)
                {
                    return DebugTestDelete(filesDict);
                }
                return Upload(intercom, filesDict, arguments.AccessToken, arguments.AppId, arguments.AssetType, arguments.Description);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unhandled uploader error: " + ex);
                return -99;
            }
        }
    }
}
