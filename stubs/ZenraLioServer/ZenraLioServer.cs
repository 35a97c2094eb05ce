// Stand-in for the ZenraLio server: the endpoints that ZenraLioApi calls, in memory, over HttpListener.
// Capabilities are the company's paid sponsorship: only a test's own Grant call sets one.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ZenraLio.Stubs;

public class ZenraLioServer
{
    private class Device { public string Name = "", Token = Guid.NewGuid().ToString("N"); public string? RustDeskId, Password; public DateTime Seen = DateTime.UtcNow; }
    private class Company { public string Name = "", Pin = ""; public HashSet<string> Members = new(); }

    private readonly HttpListener listener = new();
    private readonly Dictionary<string, Company> companies = new();
    private readonly Dictionary<string, Device> devices = new();
    private readonly List<(string CompanyId, string Uuid, string Type, DateTime RenewDate)> capabilities = new();

    public ZenraLioServer(string prefix, string companiesFile)
    {
        listener.Prefixes.Add(prefix);
        foreach (var c in JsonNode.Parse(File.ReadAllText(companiesFile))!.AsArray())
            companies[(string)c!["id"]!] = new() { Name = (string)c["name"]!, Pin = (string)c["join_pin"]! };
    }

    public static void Main(string[] args)
    {
        new ZenraLioServer(args.Length > 0 ? args[0] : "http://localhost:5080/",
            args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "companies.json")).Start();
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Stop ends the wait with an exception, and the loop with it.
                try { context = listener.GetContext(); } catch { return; }
                var request = context.Request;
                var text = new StreamReader(request.InputStream).ReadToEnd();
                (int status, object? body) result;
                lock (capabilities)
                    result = Handle(request.HttpMethod, request.Url.AbsolutePath.Trim('/').Split('/'), text.Length > 0 ? JsonNode.Parse(text) : null,
                        request.Headers["X-ZenraLio-Device"], request.Headers["X-ZenraLio-Token"]);
                var bytes = Encoding.UTF8.GetBytes(result.body?.ToString() ?? "null");
                context.Response.StatusCode = result.status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop() => listener.Stop();

    public void Grant(string companyId, string deviceUuid, string type, DateTime renewDate)
    {
        lock (capabilities) capabilities.Add((companyId, deviceUuid, type, renewDate));
    }

    private (int, object?) Handle(string method, string[] path, JsonNode? body, string? deviceHeader, string? token)
    {
        if (deviceHeader != null && devices.TryGetValue(deviceHeader, out var caller))
        {
            if (token != caller.Token) return (401, "Wrong device token.");
            caller.Seen = DateTime.UtcNow;
        }
        switch (method, path)
        {
            case ("POST", [_, _, "register"]):
                var companyId = (string)body!["company_id"]!;
                if (!companies.TryGetValue(companyId, out var joined)) return (404, $"Unknown company '{companyId}'.");
                if ((string?)body["join_pin"] != joined.Pin) return (200, new JsonObject { ["registered"] = false, ["wrong_pin"] = true });
                var deviceUuid = (string)body["device_uuid"]!;
                if (!devices.TryGetValue(deviceUuid, out var device)) devices[deviceUuid] = device = new();
                device.Name = (string)body["display_name"]!;
                device.RustDeskId = (string?)body["rustdesk_id"];
                device.Password ??= (string?)body["connect_password"];
                joined.Members.Add(deviceUuid);
                return (200, new JsonObject { ["registered"] = true, ["wrong_pin"] = false, ["membership_status"] = "active",
                    ["device_token"] = device.Token, ["connect_password"] = device.Password });
            case ("GET", [_, _, var uuid, "companies"]):
                return (200, new JsonArray(companies.Where(c => c.Value.Members.Contains(uuid)).Select(c => (JsonNode)new JsonObject { ["id"] = c.Key,
                    ["name"] = c.Value.Name, ["memberships"] = new JsonArray(new JsonObject { ["company_id"] = c.Key, ["device_uuid"] = uuid, ["status"] = "active" }) }).ToArray()));
            case ("GET", [_, "launcher", var uuid, _, var id]):
                if (!companies.TryGetValue(id, out var company) || !company.Members.Contains(uuid)) return (403, "Not a member.");
                return (200, new JsonObject { ["current_device"] = DeviceJson(uuid), ["current_view"] = CapabilityJson(id, uuid, "view"),
                    ["current_be_viewed"] = CapabilityJson(id, uuid, "be_viewed"), ["company"] = new JsonObject { ["id"] = id, ["name"] = company.Name },
                    ["devices"] = new JsonArray(company.Members.Where(m => m != uuid).Select(DeviceJson).ToArray()) });
            case ("GET", [_, "company", var id, "online"]):
                if (!companies.TryGetValue(id, out var listed)) return (404, "Unknown company.");
                return (200, new JsonObject(listed.Members.Select(m => new KeyValuePair<string, JsonNode?>(m, DateTime.UtcNow - devices[m].Seen < TimeSpan.FromMinutes(2)))));
            case (_, [_, "device", var uuid, _]) when !devices.ContainsKey(uuid):
                return (404, "Unknown device.");
            case (_, [_, _, var uuid, "connect-password"]):
                if (method == "POST") devices[uuid].Password = (string?)body!["connect_password"];
                return (200, new JsonObject { ["connect_password"] = devices[uuid].Password });
            case ("POST", [_, _, var uuid, "rustdesk-id"]):
                devices[uuid].RustDeskId = (string?)body!["new_id"];
                return (200, DeviceJson(uuid));
            case ("POST", [_, "session", "validate"]):
                var (viewer, target, sponsor) = ((string)body!["viewer_device_uuid"]!, (string)body["target_device_uuid"]!, (string)body["company_id"]!);
                var reason = !companies.TryGetValue(sponsor, out var shared) || !shared.Members.Contains(viewer) || !shared.Members.Contains(target)
                    ? "Both devices must belong to the company."
                    : CapabilityJson(sponsor, viewer, "view") == null ? "This device has no view capability."
                    : CapabilityJson(sponsor, target, "be_viewed") == null ? "The target device has no be-viewed capability." : null;
                return (200, new JsonObject { ["allowed"] = reason == null, ["reason"] = reason });
        }
        return (404, "No such endpoint.");
    }

    private JsonNode DeviceJson(string uuid) =>
        new JsonObject { ["device_uuid"] = uuid, ["display_name"] = devices[uuid].Name, ["current_rust_desk_id"] = devices[uuid].RustDeskId };

    private JsonNode? CapabilityJson(string companyId, string uuid, string type) => capabilities
        .Where(c => c.CompanyId == companyId && c.Uuid == uuid && c.Type == type && c.RenewDate >= DateTime.Today)
        .Select(c => new JsonObject { ["device_uuid"] = uuid, ["capability_type"] = type, ["sponsor_company_id"] = companyId,
            ["renew_date"] = c.RenewDate.ToString("yyyy-MM-dd") }).FirstOrDefault();
}
