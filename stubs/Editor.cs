// Stand-in for the editor that starts the Uploader (its UnityIntercom side): a GET answers the
// build path given at start and, when given, the explicit file list; each progress or status
// report POSTed back is printed and kept. It is not the editor.
using System.Collections.Concurrent;

namespace Stubs;

public class Editor(string buildPath, List<string> files)
{
    public readonly ConcurrentQueue<string> Reports = new();

    public WebApplication Start(string url)
    {
        var app = StandIn.Create(url);
        app.MapGet("/", () => Results.Json(new { paths = new[] { buildPath }, files = files.Count > 0 ? files : null }));
        app.MapPost("/", async (HttpRequest request) =>
        {
            var report = await new StreamReader(request.Body).ReadToEndAsync();
            Console.WriteLine("[editor] " + report);
            Reports.Enqueue(report);
        });
        app.Start();
        return app;
    }
}
