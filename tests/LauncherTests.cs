/*
 * Runs the WinForms client end to end against an in-process ZenraLioServer on a free loopback
 * port, with a stub engine executable and all local files sent into a fresh temp folder through
 * environment variables. Each UI test is queued as a Task onto one dedicated thread that runs it
 * synchronously, while the test thread blocks on its result. Helpers drive the form by setting
 * text or clicking, then pump messages until a condition holds or 30 seconds pass. Other PCs are
 * registered with plain HTTP posts.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PeltaNia.Client.WinForms;
using ZenraLio.Stubs;

namespace ZenraLio.Tests;

// One class, so one test at a time: they share the server and the static stores.
public class LauncherTests
{
    /// <summary>
    /// Root is unique to each run, so no state carries over from earlier runs; Url is filled in by
    /// the static constructor.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), Url;
    static readonly ZenraLioServer Server;
    /// <summary>
    /// Its consumer thread is a background thread, so it never keeps the test host alive.
    /// </summary>
    static readonly BlockingCollection<Task> UiWork = new();

    static LauncherTests()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped at once so that the
        // server can bind the same port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = $"http://localhost:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        // XDG_DATA_HOME moves LocalApplicationData on Unix, so the client's ZenraLio folder lands
        // under Root; RUSTDESK_STATE also points at Root, where the tests read the engine's
        // password, id and connections.log files.
        foreach (var (name, value) in new[] { ("XDG_DATA_HOME", Root), ("RUSTDESK_STATE", Root), ("ZENRALIO_API", Url),
            ("ZENRALIO_ENGINE", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/rustdesk"))) })
            Environment.SetEnvironmentVariable(name, value);
        (Server = new(Url, Path.Combine(AppContext.BaseDirectory, "companies.json"))).Start();
        // Mono's WinForms runs await continuations on its first control's thread, so all forms live on this one.
        new Thread(() => { foreach (var task in UiWork.GetConsumingEnumerable()) task.RunSynchronously(); }) { IsBackground = true }.Start();
    }

    static void Ui(Action<MainForm> test, bool join = true)
    {
        // The task is created cold and runs only when the UI thread takes it; GetResult rethrows
        // its assertion failures on the test thread.
        var run = new Task(() =>
        {
            using var form = new MainForm();
            form.Show();
            // Waits for the Load handler to finish, which either fills the company list or sets a
            // status.
            Until(() => form.StatusLine.Text != "" || form.CompanyList.Items.Count > 0);
            if (join) Join(form, "acme", "4321");
            test(form);
        });
        UiWork.Add(run);
        run.GetAwaiter().GetResult();
    }

    static void Until(Func<bool> done)
    {
        // DoEvents pumps messages so the form's awaits can resume on this thread; after 30 seconds
        // the assert fails and ends the wait.
        for (var end = DateTime.Now.AddSeconds(30); !done(); Application.DoEvents()) Assert.True(DateTime.Now < end);
    }

    static void Click(MainForm form, Button button)
    {
        // Clearing first lets the wait notice a new status even when it equals the old one, and a
        // click whose handler sets no status fails after 30 seconds.
        form.StatusLine.Text = "";
        button.PerformClick();
        Until(() => form.StatusLine.Text != "");
    }

    static void Join(MainForm form, string companyId, string pin)
    {
        form.CompanyIdBox.Text = companyId;
        form.JoinPinBox.Text = pin;
        Click(form, form.JoinButton);
    }

    /// <summary>
    /// Gives "" for a missing file, so asserts can treat "no file yet" as empty.
    /// </summary>
    static string Read(string file) => File.Exists(file = Path.Combine(Root, file)) ? File.ReadAllText(file).Trim() : "";

    /// <summary>
    /// No device headers are sent, so the server skips its token check for these posts.
    /// </summary>
    static void Post(string path, object body) => new WebClient().UploadString(Url + path, JsonSerializer.Serialize(body));

    // A plain POST, so that the token file stays this PC's.
    static string OtherPc(string name)
    {
        var uuid = Guid.NewGuid().ToString();
        // The engine ID and password are derived from the name, e.g. "Target" gives "Target-id"
        // and "Target-pw", which the connect test expects in the engine log.
        Post("api/device/register", new DeviceRegistrationRequest("acme", uuid, name, name + "-id", name + "-pw", "4321"));
        return uuid;
    }

    [Fact]
    public void JoinNeedsAKnownCompanyAndTheRightPinAndTheStartListsTheCompany()
    {
        Ui(form =>
        {
            // The server's 404 text for an unknown company is expected to reach StatusLine through
            // Run.
            Join(form, "nowhere", "4321");
            Assert.Contains("Unknown company 'nowhere'", form.StatusLine.Text);
            Join(form, "acme", "0000");
            Assert.Equal("Wrong join PIN.", form.StatusLine.Text);
            Join(form, "acme", "4321");
        }, false);
        // The restart's calls need the stored token, else 401.
        Ui(form => Assert.Equal("Acme Ltd (active)", form.CompanyList.Items[0]), false);
    }

    [Fact]
    public void SetupEngineAppliesTheGivenOrTheStoredPassword()
    {
        // Makes sure the password file exists and then blanks it; with the "" argument the setup
        // falls back to ReadOrCreate, and the final check expects a fresh 14-character password.
        EnginePasswordStore.ReadOrCreate();
        File.WriteAllText(Path.Combine(Root, "ZenraLio", "engine-password.txt"), " ");
        foreach (var args in new[] { "abc", "" })
        {
            // Runs the client executable directly with --setup-engine, as the elevated relaunch
            // would, but without the runas prompt.
            using var setup = Process.Start(typeof(MainForm).Assembly.Location, "--setup-engine " + args);
            setup.WaitForExit();
            Assert.Equal(0, setup.ExitCode);
            Assert.Equal(args == "" ? EnginePasswordStore.ReadOrCreate() : args, Read("password"));
        }
        Assert.Equal(14, Read("password").Length);
        // A blank value, and the engine's current password padded with spaces, are both expected
        // not to count as a change.
        Assert.False(EnginePasswordStore.AdoptFromServer(" "));
        Assert.False(EnginePasswordStore.AdoptFromServer($" {Read("password")} "));
    }

    [Fact]
    public void CompanyViewListsOtherPcsAndKeepsTheEngineInStep()
    {
        var other = OtherPc("Second");
        Ui(form =>
        {
            // Gives the engine stub a new ID, which the refresh should push to the server, where
            // the other PC's launcher view then shows it.
            File.WriteAllText(Path.Combine(Root, "id"), "987654321");
            // Changes the password on the server side; the refresh should adopt it and pass it on
            // to the engine's password file.
            Post($"api/device/{form.DeviceUuid}/connect-password", new ConnectPasswordUpdate("from-server"));
            form.RefreshButton.PerformClick();
            Until(() => form.DeviceList.Items.Contains("Second - online") && Read("password") == "from-server"
                && new WebClient().DownloadString($"{Url}api/launcher/{other}/company/acme").Contains("987654321"));
        });
    }

    [Fact]
    public void ConnectNeedsBothCapabilitiesThenStartsTheEngine()
    {
        var target = OtherPc("Target");
        // A window opened after the join loads the list once, so the selection stays.
        Ui(_ => { });
        Ui(form =>
        {
            // The device list fills asynchronously after Load, so the item is awaited before it is
            // selected.
            Until(() => form.DeviceList.Items.Contains("Target - online"));
            form.DeviceList.SelectedItem = "Target - online";
            Click(form, form.ConnectButton);
            Assert.Equal("Not allowed: This device has no view capability.", form.StatusLine.Text);
            // Read gives "" because no log file exists yet, so no connection was started.
            Assert.Equal("", Read("connections.log"));
            // Granting with today's date keeps the capability valid, since the server accepts
            // renew dates on or after today.
            Server.Grant("acme", form.DeviceUuid, "view", DateTime.Today);
            Server.Grant("acme", target, "be_viewed", DateTime.Today);
            Click(form, form.ConnectButton);
            Until(() => Read("connections.log") == "Target-id Target-pw");
            form.RefreshButton.PerformClick();
            // After a refresh the capability line shows the sponsor and a renew date starting with
            // the century digits.
            Until(() => form.CapabilityLine.Text.StartsWith("View: acme until 20"));
        }, false);
    }

    [Fact]
    public async Task ApiCallsOnUnknownDevicesAndCompaniesDegrade()
    {
        var api = new ZenraLioApi(Url, "unknown");
        // Each call is expected to give null, false or an empty map rather than throw on the
        // server's 404 answers.
        Assert.Null(await api.SyncRustDeskIdAsync("unknown", null, "1"));
        Assert.False(await api.SetConnectPasswordAsync("unknown", "p"));
        Assert.Empty(await api.GetOnlineAsync("unknown"));
    }

    [Fact]
    public void CapabilityRenewDateRejectsATimePart() =>
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<CapabilityInfo>("""{"renew_date":"2025-01-31T10:00:00"}"""));
}
