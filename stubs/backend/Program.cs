// Stand-in for the Dralevex game backend and its sign-in service (see StandInBackend.cs).
//   --port N            loopback port (default 5171, the one the launcher's environment.json names)
//   --release DIR --version V --seq N --exe PATH
//                       the folder served as the one signed release, and its launch exe
//   --news DIR          news.json (a list of items) and their images
//   --invite CODE[,MAX_INSTALLS[,BETA_ENDS_ISO8601]]   an invite (repeatable; default 1 install, 30 days)
//   --closed            the Closed Beta is closed
//   --key PEM           the release signing key (default release-key.pem beside the program)
using Dralevex.Backend.StandIn;

var opt = new Dictionary<string, List<string>>();
for (int i = 0; i < args.Length; i++)
{
    if (!args[i].StartsWith("--")) continue;
    var key = args[i][2..];
    if (!opt.ContainsKey(key)) opt[key] = new();
    if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) opt[key].Add(args[++i]);
}
string? One(string key) => opt.TryGetValue(key, out var v) ? v.LastOrDefault() : null;

var backend = new StandInBackend(File.ReadAllText(One("key") ?? Path.Combine(AppContext.BaseDirectory, "release-key.pem")), One("news"))
{
    Closed = opt.ContainsKey("closed"),
};
foreach (var invite in opt.GetValueOrDefault("invite") ?? new())
{
    var part = invite.Split(',');
    backend.AddInvite(part[0], part.Length > 1 ? int.Parse(part[1]) : 1,
        part.Length > 2 ? DateTimeOffset.Parse(part[2]) : DateTimeOffset.UtcNow.AddDays(30));
}
if (One("release") is { } release)
    backend.Publish(release, One("version") ?? "0.1.0", long.Parse(One("seq") ?? "1"), One("exe") ?? "Dralevex.exe");

var url = $"http://127.0.0.1:{One("port") ?? "5171"}";
Console.WriteLine($"Stand-in backend on {url}");
backend.Build(url).Run();
