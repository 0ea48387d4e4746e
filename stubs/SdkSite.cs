// Stand-in for the SDK download site that SDKUpdater reads: the supported list of an editor
// version is the file <folder>/versions/<unity_version>, and the archive of an SDK version is
// <folder>/sdks/<sdk_version>.7z. It is not the site.
namespace Stubs;

public static class SdkSite
{
    public static WebApplication Start(string url, string folder)
    {
        var app = StandIn.Create(url);
        app.MapGet("/available_versions", (string unity_version) => Serve(Path.Combine(folder, "versions", unity_version), "application/json"));
        app.MapGet("/download", (string sdk_version) => Serve(Path.Combine(folder, "sdks", sdk_version + ".7z"), "application/octet-stream"));
        app.Start();
        return app;
    }

    static IResult Serve(string file, string contentType)
    {
        return File.Exists(file) ? Results.File(Path.GetFullPath(file), contentType) : Results.NotFound();
    }
}
