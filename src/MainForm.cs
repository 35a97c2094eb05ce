/*
 * A single window that joins this PC to a company, lists the companies it belongs to and the other
 * devices of the chosen company, and starts a remote session to one of them through the engine.
 * Every event handler goes through Run, so server failures end up as text in StatusLine. The
 * companies and devices lists back CompanyList and DeviceList by index, so each list must stay in
 * the same order as its control's items. Showing a company also brings the engine ID and the
 * connect password in step with the server.
 */
namespace PeltaNia.Client.WinForms;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Field initializers run before the constructor body, so the UUID is ready when the api client
    /// is built with it.
    /// </summary>
    internal readonly string DeviceUuid = LoadDeviceUuid();
    internal readonly Label StatusLine = new() { Width = 380, Height = 32 }, CapabilityLine = new() { Width = 380 };
    internal readonly TextBox CompanyIdBox = new(), JoinPinBox = new();
    internal readonly Button JoinButton = new() { Text = "Join" }, RefreshButton = new() { Text = "Refresh" }, ConnectButton = new() { Text = "Connect" };
    internal readonly ComboBox CompanyList = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
    internal readonly ListBox DeviceList = new() { Width = 380 };
    private readonly ZenraLioApi api;
    /// <summary>
    /// Index-aligned with CompanyList.Items; ShowCompanyAsync and ConnectAsync look entries up by
    /// CompanyList.SelectedIndex.
    /// </summary>
    private List<CompanySummaryInfo> companies = new();
    /// <summary>
    /// Index-aligned with DeviceList.Items; ConnectAsync picks its target by
    /// DeviceList.SelectedIndex.
    /// </summary>
    private List<RemoteDeviceInfo> devices = new();

    public MainForm()
    {
        Text = "ZenraLio";
        ClientSize = new(400, 480);
        api = new ZenraLioApi(Environment.GetEnvironmentVariable("ZENRALIO_API") ?? "http://localhost:5080/", DeviceUuid);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Parent = this };
        panel.Controls.AddRange([StatusLine, new Label { Text = "Company ID" }, CompanyIdBox, new Label { Text = "Join PIN" }, JoinPinBox,
            JoinButton, CompanyList, RefreshButton, CapabilityLine, DeviceList, ConnectButton]);
        // Load fetches the companies once; the first company's view then loads through
        // SelectedIndexChanged.
        Load += async (_, _) => await Run(LoadCompaniesAsync);
        JoinButton.Click += async (_, _) => await Run(JoinAsync);
        CompanyList.SelectedIndexChanged += async (_, _) => await Run(ShowCompanyAsync);
        RefreshButton.Click += async (_, _) => await Run(ShowCompanyAsync);
        ConnectButton.Click += async (_, _) => await Run(ConnectAsync);
    }

    private static string LoadDeviceUuid()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraLio", "device-uuid.txt");
        // Only the first run writes a new random GUID; later runs reuse the file, so the UUID
        // stays the same for this user account.
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Guid.NewGuid().ToString());
        }
        return File.ReadAllText(path).Trim();
    }

    // Server failures are shown; anything else goes to Program's crash handlers.
    private async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) when (ex is HttpRequestException or ZenraLioApiException or InvalidOperationException) { StatusLine.Text = ex.Message; }
    }

    private async Task LoadCompaniesAsync()
    {
        companies = await api.GetCompaniesAsync(DeviceUuid);
        CompanyList.Items.Clear();
        foreach (var company in companies)
            CompanyList.Items.Add($"{company.Name} ({company.Memberships.FirstOrDefault(m => m.DeviceUuid == DeviceUuid)?.Status})");
        // Setting index 0 raises SelectedIndexChanged, which runs ShowCompanyAsync for the first
        // company.
        if (companies.Count == 0) StatusLine.Text = "This PC has not joined a company yet.";
        else CompanyList.SelectedIndex = 0;
    }

    private async Task JoinAsync()
    {
        // Both fields are trimmed, so whitespace-only input counts as empty and no request is
        // sent.
        var (companyId, pin) = (CompanyIdBox.Text.Trim(), JoinPinBox.Text.Trim());
        if (companyId == "" || pin == "")
        {
            StatusLine.Text = "Enter the Company ID and Join PIN.";
            return;
        }
        // A blank engine ID is sent when the engine reports none; the local engine password is
        // offered, but the password the server returns is the one adopted.
        var result = await api.RegisterDeviceAsync(new DeviceRegistrationRequest(companyId, DeviceUuid,
            Environment.MachineName, EngineSetup.GetId() ?? "", EnginePasswordStore.ReadOrCreate(), pin));
        // A wrong PIN sets the message and then stops at the Registered check; only a registered
        // result adopts the password and reloads the list.
        if (result.WrongPin) StatusLine.Text = "Wrong join PIN.";
        if (!result.Registered) return;
        Adopt(result.ConnectPassword);
        await LoadCompaniesAsync();
        // Set after the reload, so this text is what remains even if the reload wrote the "not
        // joined" message.
        StatusLine.Text = "Membership: " + result.MembershipStatus;
    }

    private async Task ShowCompanyAsync()
    {
        // An empty company list leaves the index at -1, and nothing is requested.
        if (CompanyList.SelectedIndex < 0) return;
        var companyId = companies[CompanyList.SelectedIndex].Id;
        var launcher = await api.GetLauncherAsync(DeviceUuid, companyId);
        var online = await api.GetOnlineAsync(companyId);
        CapabilityLine.Text = $"View: {Describe(launcher.CurrentView)}; be viewed: {Describe(launcher.CurrentBeViewed)}";
        devices = launcher.Devices;
        DeviceList.Items.Clear();
        // A device missing from the online map counts as offline, as does one mapped to false.
        foreach (var device in devices)
            DeviceList.Items.Add($"{device.DisplayName} - {(online.TryGetValue(device.DeviceUuid, out var on) && on ? "online" : "offline")}");

        var oldId = launcher.CurrentDevice.CurrentRustDeskId;
        // The server is told both old and new IDs only when the engine reports an ID that differs
        // from the one the server holds; a null from GetId skips the sync.
        if (EngineSetup.GetId() is { } newId && newId != oldId) await api.SyncRustDeskIdAsync(DeviceUuid, oldId, newId);
        var password = await api.GetConnectPasswordAsync(DeviceUuid);
        // With no password on the server, the local one is uploaded; otherwise the server's is
        // adopted, which may relaunch the setup elevated.
        if (password == null) await api.SetConnectPasswordAsync(DeviceUuid, EnginePasswordStore.ReadOrCreate());
        else Adopt(password);
    }

    /// <summary>
    /// Null means no current capability and shows as "none".
    /// </summary>
    private static string Describe(CapabilityInfo? capability) =>
        capability == null ? "none" : $"{capability.SponsorCompanyId} until {capability.RenewDate}";

    // The server's password wins; the elevated setup gives it to the engine.
    private void Adopt(string? password)
    {
        // AdoptFromServer receives "" for a null password; only when it returns true is the
        // trimmed password handed to an elevated relaunch, and a refused prompt or a nonzero exit
        // shows the refusal.
        if (EnginePasswordStore.AdoptFromServer(password ?? "") && !EngineSetup.RelaunchElevated(password!.Trim()))
            StatusLine.Text = "The engine refused the new connect password.";
    }

    private async Task ConnectAsync()
    {
        if (DeviceList.SelectedIndex < 0)
        {
            StatusLine.Text = "Choose a device first.";
            return;
        }
        var target = devices[DeviceList.SelectedIndex];
        // The session is checked against whichever company is selected in CompanyList at the
        // moment of the click.
        var decision = await api.ValidateSessionAsync(
            new SessionValidationRequest(DeviceUuid, target.DeviceUuid, companies[CompanyList.SelectedIndex].Id));
        // The target's password is fetched only after the server allows the session; a missing
        // engine ID or password stops before anything is launched.
        if (!decision.Allowed)
            StatusLine.Text = "Not allowed: " + decision.Reason;
        else if (target.CurrentRustDeskId == null || await api.GetConnectPasswordAsync(target.DeviceUuid) is not { } password)
            StatusLine.Text = "No engine ID or connect password yet.";
        else
        {
            // The engine is started without waiting, so the status only reports that the attempt
            // began.
            EngineSetup.Connect(target.CurrentRustDeskId, password);
            StatusLine.Text = "Connecting to " + target.DisplayName;
        }
    }
}
