// Starts one stand-in for a party that can't be had here, bound to the 127.0.0.1 URL given:
//   editor  <url> <build path> [file ...]                       (Editor.cs)
//   service <url> <app id> <access token> <output folder>       (AssetService.cs)
//   sdksite <url> <folder>                                       (SdkSite.cs)
using Stubs;

var app = args[0] switch
{
    "editor" => new Editor(args[2], args.Skip(3).ToList()).Start(args[1]),
    "service" => new AssetService(long.Parse(args[2]), args[3], args[4]).Start(args[1]),
    "sdksite" => SdkSite.Start(args[1], args[2]),
    _ => throw new ArgumentException("unknown stand-in " + args[0]),
};
Console.WriteLine("{0} listening on {1}", args[0], app.Urls.First());
app.WaitForShutdown();

namespace Stubs
{
    static class StandIn
    {
        public static WebApplication Create(string url)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            return builder.Build();
        }
    }
}
