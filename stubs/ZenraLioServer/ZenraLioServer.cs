// Stand-in for the ZenraLio server: the endpoints that ZenraLioApi calls, in memory, over HttpListener.
// Capabilities are the company's paid sponsorship: only a test's own Grant sets one.
using System.Net;
using System.Text;
using System.Text.Json;

namespace ZenraLio.Stubs;

public class ZenraLioServer
{
    // Properties go on the wire, fields stay here.
    private record Device(string DeviceUuid)
    {
        public string? DisplayName { get; set; }
        public string? CurrentRustDeskId { get; set; }
        public string Token = Guid.NewGuid().ToString("N");
        public string? Password;
        public DateTime Seen = DateTime.UtcNow;
    }

    private record Company(string Name, string JoinPin) { public HashSet<string> Members = new(); }

    private record Capability(string DeviceUuid, string CapabilityType, string SponsorCompanyId, string RenewDate);

    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, Company> companies;
    private readonly Dictionary<string, Device> devices = new();
    private readonly List<Capability> capabilities = new();

    public ZenraLioServer(string prefix, string companiesFile)
    {
        listener.Prefixes.Add(prefix);
        companies = JsonSerializer.Deserialize<Dictionary<string, Company>>(File.ReadAllText(companiesFile), Json)!;
    }

    public static void Main(string[] args)
    {
        new ZenraLioServer(args.FirstOrDefault() ?? "http://localhost:5080/",
            args.ElementAtOrDefault(1) ?? Path.Combine(AppContext.BaseDirectory, "companies.json")).Start();
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; } // Stop ends the wait.
                (int status, object body) result;
                lock (capabilities) result = Handle(context.Request);
                context.Response.StatusCode = result.status;
                context.Response.Close(Encoding.UTF8.GetBytes(result.body as string ?? JsonSerializer.Serialize(result.body, Json)), false);
            }
        });
    }

    public void Stop() => listener.Stop();

    public void Grant(string companyId, string deviceUuid, string type, DateTime renewDate)
    {
        lock (capabilities) capabilities.Add(new(deviceUuid, type, companyId, renewDate.ToString("yyyy-MM-dd")));
    }

    private (int, object) Handle(HttpListenerRequest request)
    {
        var text = new StreamReader(request.InputStream).ReadToEnd();
        var body = text.Length > 0 ? JsonSerializer.Deserialize<Dictionary<string, string?>>(text)! : new();
        if (request.Headers["X-ZenraLio-Device"] is { } caller && devices.TryGetValue(caller, out var known))
        {
            if (request.Headers["X-ZenraLio-Token"] != known.Token) return (401, "Wrong device token.");
            known.Seen = DateTime.UtcNow;
        }
        switch (request.HttpMethod, request.Url.AbsolutePath.Trim('/').Split('/'))
        {
            case ("POST", [_, _, "register"]):
                if (!companies.TryGetValue(body["company_id"]!, out var joined)) return (404, $"Unknown company '{body["company_id"]}'.");
                if (body["join_pin"] != joined.JoinPin) return (200, new { Registered = false, WrongPin = true });
                var deviceUuid = body["device_uuid"]!;
                if (!devices.TryGetValue(deviceUuid, out var device)) devices[deviceUuid] = device = new(deviceUuid);
                device.DisplayName = body["display_name"];
                device.CurrentRustDeskId = body["rustdesk_id"];
                device.Password ??= body["connect_password"];
                joined.Members.Add(deviceUuid);
                return (200, new { Registered = true, WrongPin = false, MembershipStatus = "active", DeviceToken = device.Token, ConnectPassword = device.Password });
            case ("GET", [_, _, var uuid, "companies"]):
                return (200, companies.Where(c => c.Value.Members.Contains(uuid))
                    .Select(c => new { Id = c.Key, c.Value.Name, Memberships = new[] { new { CompanyId = c.Key, DeviceUuid = uuid, Status = "active" } } }));
            case ("GET", [_, "launcher", var uuid, _, var id]):
                if (!companies.TryGetValue(id, out var company) || !company.Members.Contains(uuid)) return (403, "Not a member.");
                return (200, new { CurrentDevice = devices[uuid], CurrentView = Find(id, uuid, "view"), CurrentBeViewed = Find(id, uuid, "be_viewed"),
                    Company = new { Id = id, company.Name }, Devices = company.Members.Where(m => m != uuid).Select(m => devices[m]) });
            case ("GET", [_, "company", var id, "online"]):
                if (!companies.TryGetValue(id, out var listed)) return (404, "Unknown company.");
                return (200, listed.Members.ToDictionary(m => m, m => DateTime.UtcNow - devices[m].Seen < TimeSpan.FromMinutes(2)));
            case (_, [_, "device", var uuid, _]) when !devices.ContainsKey(uuid):
                return (404, "Unknown device.");
            case (_, [_, _, var uuid, "connect-password"]):
                if (request.HttpMethod == "POST") devices[uuid].Password = body["connect_password"];
                return (200, new { ConnectPassword = devices[uuid].Password });
            case ("POST", [_, _, var uuid, "rustdesk-id"]):
                devices[uuid].CurrentRustDeskId = body["new_id"];
                return (200, devices[uuid]);
            case ("POST", [_, "session", "validate"]):
                var (viewer, target, sponsor) = (body["viewer_device_uuid"]!, body["target_device_uuid"]!, body["company_id"]!);
                var reason = !companies.TryGetValue(sponsor, out var shared) || !shared.Members.Contains(viewer) || !shared.Members.Contains(target)
                    ? "Both devices must be members."
                    : Find(sponsor, viewer, "view") == null ? "This device has no view capability."
                    : Find(sponsor, target, "be_viewed") == null ? "The target has no be_viewed capability." : null;
                return (200, new { Allowed = reason == null, Reason = reason });
        }
        return (404, "No such endpoint.");
    }

    private Capability? Find(string companyId, string uuid, string type) => capabilities.FirstOrDefault(c =>
        c.SponsorCompanyId == companyId && c.DeviceUuid == uuid && c.CapabilityType == type && DateTime.Parse(c.RenewDate) >= DateTime.Today);
}
