using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PeltaNia.Client.WinForms;
using ZenraLio.Stubs;

namespace ZenraLio.Tests;

// One class, so the tests run one at a time: they share the server stand-in and the program's static stores.
public class LauncherTests
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), Engine = Path.Combine(Root, "engine");
    static readonly string Url;
    static readonly ZenraLioServer Server;
    static readonly HttpClient Http = new();
    // Mono's WinForms posts every await continuation to the thread of its first control, so all forms live on one thread.
    static readonly BlockingCollection<Action> UiWork = new();

    static LauncherTests()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = $"http://localhost:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        Directory.CreateDirectory(Engine);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("RUSTDESK_STATE", Engine);
        Environment.SetEnvironmentVariable("ZENRALIO_ENGINE", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/rustdesk")));
        Environment.SetEnvironmentVariable("ZENRALIO_API", Url);
        (Server = new(Url, Path.Combine(AppContext.BaseDirectory, "companies.json"))).Start();
        new Thread(() => { foreach (var work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true }.Start();
    }

    static void Ui(Action test)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() => { try { test(); } catch (Exception e) { error = e; } done.Set(); });
        done.Wait();
        if (error != null) throw error;
    }

    static void Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
        }
    }

    static string Read(string file) => File.Exists(Path.Combine(Engine, file)) ? File.ReadAllText(Path.Combine(Engine, file)).Trim() : "";

    static void Post(string path, string json) => Http.PostAsync(Url + path, new StringContent(json)).Result.EnsureSuccessStatusCode();

    static void Click(MainForm form, Button button)
    {
        form.StatusLine.Text = "";
        button.PerformClick();
        Until(() => form.StatusLine.Text != "");
    }

    // Opens the window and, given a company, joins it with the Join button.
    static MainForm Open(string? companyId = null, string pin = "4321")
    {
        var form = new MainForm();
        form.Show();
        Until(() => form.StatusLine.Text != "" || form.CompanyList.Items.Count > 0);
        form.CompanyIdBox.Text = companyId;
        form.JoinPinBox.Text = pin;
        if (companyId != null) Click(form, form.JoinButton);
        return form;
    }

    // A second PC joins with a plain POST, so that this PC's token file stays its own.
    static string OtherPc(string name)
    {
        var uuid = Guid.NewGuid().ToString();
        Post("api/device/register", $$"""{"company_id":"acme","device_uuid":"{{uuid}}","display_name":"{{name}}","rustdesk_id":"{{name}}-id","connect_password":"{{name}}-pw","join_pin":"4321"}""");
        return uuid;
    }

    [Fact]
    public void StartListsTheJoinedCompany() => Ui(() =>
    {
        Open("acme").Dispose();
        using var form = Open();
        Assert.Equal("Acme Ltd (active)", form.CompanyList.Items[0]);
    });

    [Fact]
    public void JoinNeedsTheRightPin() => Ui(() =>
    {
        using var form = Open("acme", "0000");
        Assert.Equal("Wrong join PIN.", form.StatusLine.Text);
        form.JoinPinBox.Text = "4321";
        Click(form, form.JoinButton);
        Assert.Equal("Acme Ltd (active)", form.CompanyList.Items[0]);
        Assert.NotEmpty(DeviceTokenStore.Read());
    });

    [Fact]
    public void JoinShowsTheServersReasonForAnUnknownCompany() => Ui(() =>
    {
        using var form = Open("nowhere");
        Assert.Contains("Unknown company 'nowhere'", form.StatusLine.Text);
    });

    [Fact]
    public void SetupEngineAppliesTheGivenOrTheStoredPassword()
    {
        foreach (var (args, password) in new[] { ("abc", "abc"), ("", EnginePasswordStore.ReadOrCreate()) })
        {
            using var setup = Process.Start(typeof(MainForm).Assembly.Location, "--setup-engine " + args);
            setup.WaitForExit();
            Assert.Equal(0, setup.ExitCode);
            Assert.Equal(password, Read("password"));
        }
    }

    [Fact]
    public void CompanyViewListsOtherPcsAndSyncsTheEngineId() => Ui(() =>
    {
        var other = OtherPc("Second");
        using var form = Open("acme");
        File.WriteAllText(Path.Combine(Engine, "id"), "987654321");
        form.RefreshButton.PerformClick();
        Until(() => form.DeviceList.Items.Contains("Second - online")
            && Http.GetStringAsync($"{Url}api/launcher/{other}/company/acme").Result.Contains("987654321"));
    });

    [Fact]
    public void RefreshAppliesTheServersConnectPasswordToTheEngine() => Ui(() =>
    {
        using var form = Open("acme");
        Post($"api/device/{form.DeviceUuid}/connect-password", """{"connect_password":"from-server"}""");
        form.RefreshButton.PerformClick();
        Until(() => Read("password") == "from-server");
    });

    [Fact]
    public void ConnectNeedsBothCapabilitiesThenStartsTheEngine() => Ui(() =>
    {
        var target = OtherPc("Target");
        // A new window after the join has one list load in flight, which a selection then outlives.
        Open("acme").Dispose();
        using var form = Open();
        Until(() => form.DeviceList.Items.Contains("Target - online"));
        form.DeviceList.SelectedItem = "Target - online";
        Click(form, form.ConnectButton);
        Assert.Equal("Not allowed: This device has no view capability.", form.StatusLine.Text);
        Assert.Equal("", Read("connections.log"));
        Server.Grant("acme", form.DeviceUuid, "view", DateTime.Today);
        Server.Grant("acme", target, "be_viewed", DateTime.Today);
        Click(form, form.ConnectButton);
        Until(() => Read("connections.log") == "Target-id Target-pw");
    });

    [Fact]
    public async Task ApiCallsOnUnknownDevicesAndCompaniesDegrade()
    {
        var api = new ZenraLioApi(Url, "unknown");
        Assert.Null(await api.SyncRustDeskIdAsync("unknown", null, "1"));
        Assert.False(await api.SetConnectPasswordAsync("unknown", "p"));
        Assert.Empty(await api.GetOnlineAsync("unknown"));
    }

    [Fact]
    public void EnginePasswordStoreReplacesBlankAndAdoptsOnlyNewValues()
    {
        var file = Path.Combine(Root, "ZenraLio", "engine-password.txt");
        EnginePasswordStore.ReadOrCreate();
        File.WriteAllText(file, " ");
        var created = EnginePasswordStore.ReadOrCreate();
        Assert.Equal(14, created.Length);
        Assert.False(EnginePasswordStore.AdoptFromServer(" "));
        Assert.False(EnginePasswordStore.AdoptFromServer($" {created} "));
        Assert.True(EnginePasswordStore.AdoptFromServer("next"));
        Assert.Equal("next", File.ReadAllText(file));
    }

    [Fact]
    public void CapabilityRenewDateIsAnIsoDateOnly()
    {
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        CapabilityInfo? Parse(string date) => JsonSerializer.Deserialize<CapabilityInfo>(
            $$"""{"device_uuid":"d","capability_type":"view","sponsor_company_id":"acme","renew_date":"{{date}}"}""", options);
        Assert.Equal("2025-01-31", Parse("2025-01-31")!.RenewDate.ToString());
        Assert.Throws<JsonException>(() => Parse("2025-01-31T10:00:00"));
    }
}
