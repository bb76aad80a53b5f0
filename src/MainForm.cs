/*
 * Hosts the desktop agent's main window: a WebView2 page loaded from an embedded HTML resource, a
 * tray icon, and a set of background protection services whose events are forwarded to that page.
 * The page talks back by posting JSON text with an "action" field. HandleWebMessageAsync
 * dispatches each action to audits, remediation, sign-in, updates or chat, and replies through
 * SendToUi as camelCase JSON carrying a "type" field. Many actions are gated by RequireAuth,
 * RequirePaidAuditorPlanAsync or CheckModuleAccessAsync, and the last of these reads the cloud
 * policy that RunFullAuditAsync fetched most recently. Closing the window only hides it; the
 * tray's exit item and a launched update are the only paths that set _forceExit and tear the
 * services down.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using CalveNia.Core;
using CalveNia.Models;
using CalveNia.Services;

namespace CalveNia;

/// <summary>
/// Every service is created and subscribed in the constructor, but none of them is started there.
/// Starting happens only in response to page messages (ui_ready, toggle_shield, sign-in and the
/// clipboard toggle), so a page that never loads leaves every listener idle.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Cloud client used for three things: fetching the policy, sending telemetry to get a verdict,
    /// and relaying chat prompts. Each call receives _offline so it can decide whether to go to the
    /// network.
    /// </summary>
    private readonly CloudSyncService _cloud;
    private readonly AuthService _auth;
    private readonly RealTimeShieldService _shield;
    private readonly ProcessMonitorService _procMonitor;
    private readonly CanaryDefenseService _canaryDefense;
    private readonly LanCanarySocketService _lanCanary;
    private readonly BrowserAndClipboardShieldService _browserShield;
    private readonly UsbShieldService _usbShield;
    /// <summary>
    /// In this class the classifier is only read for IsOnnxModelLoaded, which goes into the init
    /// payload and the telemetry, and is disposed on exit or update.
    /// </summary>
    private readonly IThreatClassifier _localAi;
    private readonly WebView2 _webView;
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// A WinForms timer, so its Tick handler runs on the UI thread and can touch the form and the
    /// tray icon without marshalling.
    /// </summary>
    private readonly System.Windows.Forms.Timer _otaTimer;
    /// <summary>
    /// Starts as a default instance, which the real-time shield also receives in the constructor.
    /// Each RunFullAuditAsync replaces it with the fetched cloud policy and hands the new one to
    /// the shield through UpdatePolicy. CheckModuleAccessAsync and the folder scan read whichever
    /// instance is current.
    /// </summary>
    private CloudPolicy _currentPolicy = new();
    /// <summary>
    /// The run-key list from the latest audit, kept so that resolve_finding_target can match a
    /// finding against it. It stays empty until the first audit has finished.
    /// </summary>
    private List<RunKeyItem> _lastRunKeys = [];
    /// <summary>
    /// Set when an update check finds a newer manifest. While it is null, install_update_now does
    /// nothing.
    /// </summary>
    private UpdateManifest? _pendingUpdateManifest;
    /// <summary>
    /// Conversation history shared by send_chat and by the AI follow-up of PowerShell execution.
    /// Each exchange appends a "usuario" entry before the cloud call and an "ia" entry after it.
    /// explain_finding sends an empty history and appends nothing.
    /// </summary>
    private readonly List<object> _chatHistory = [];
    /// <summary>
    /// Starts from the constructor argument and can later be changed only by set_offline. Every
    /// cloud, auth, Wi-Fi and update call receives the current value.
    /// </summary>
    private bool _offline;
    private readonly bool _startMinimized;
    /// <summary>
    /// Read by the FormClosing handler. While it is false, closing is cancelled and the window is
    /// hidden instead.
    /// </summary>
    private bool _forceExit;
    /// <summary>
    /// The most recent context handed to the AI chat. A full audit sets it to the whole telemetry
    /// object; audit_browsers, USB forensics and the web and server audits overwrite it with their
    /// own module report until the next audit replaces it.
    /// </summary>
    private object? _lastTelemetryContext;

    /// <summary>
    /// Builds the services, the tray menu, the WebView2 control and the background update timer, in
    /// that order. The page itself is loaded only once the form raises Shown.
    /// </summary>
    public MainForm(string cloudUrl, string agentKey, bool startOffline, bool startMinimized = false)
    {
        AutoUpdateService.CleanupPreviousUpdateArtifacts();

        _offline = startOffline;
        _startMinimized = startMinimized;

        _cloud = new CloudSyncService(cloudUrl, agentKey);
        _auth = new AuthService();

        // The shield is handed the initial policy object here. Later policies arrive through
        // UpdatePolicy at the start of each audit.
        _shield = new RealTimeShieldService(_currentPolicy);
        // Handlers are attached before anything can call Start, so no event raised after starting
        // is missed. Each handler goes through SendToUi, which switches to the UI thread when an
        // event arrives on another thread.
        _shield.OnEvent += HandleRealTimeEvent;

        _procMonitor = new ProcessMonitorService();
        _procMonitor.OnProcessAlert += HandleProcessAlert;

        _canaryDefense = new CanaryDefenseService();
        _canaryDefense.OnCanaryTriggered += HandleCanaryAlert;

        _lanCanary = new LanCanarySocketService();
        _lanCanary.OnIntrusionProbe += HandleLanCanaryProbe;

        _browserShield = new BrowserAndClipboardShieldService();
        _browserShield.OnClipboardHijackDetected += HandleClipboardHijackAlert;

        _usbShield = new UsbShieldService();
        _usbShield.OnUsbDriveScanned += HandleUsbInsertedAlert;

        _localAi = new OnnxThreatClassifier();

        Text = $"RENLENO Security Sentinel v{AutoUpdateService.GetCurrentVersionString()} — Ciberseguridad Integral con IA";
        Size = new Size(1240, 800);
        MinimumSize = new Size(980, 650);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(246, 249, 252);

        // A minimized start also removes the taskbar button. The Shown handler then hides the
        // window completely, and ShowFromTray restores both settings.
        if (_startMinimized)
        {
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
        }

        // Tray Icon
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add($"Abrir CalveNia v{AutoUpdateService.GetCurrentVersionString()}", null, (_, _) => ShowFromTray());
        // The tray scan and update items first bring the window back, so that the progress and
        // result messages sent to the page are visible when they arrive.
        trayMenu.Items.Add("Ejecutar Rastreo XDR de 3 Anillos", null, async (_, _) => { ShowFromTray(); await RunFullAuditAsync(); });
        trayMenu.Items.Add("Buscar actualizaciones OTA", null, async (_, _) => { ShowFromTray(); await CheckOtaUpdatesAsync(manualRequest: true); });
        trayMenu.Items.Add(new ToolStripSeparator());
        // The exit lambda reads _trayIcon and _otaTimer only when it is clicked, by which time the
        // constructor has assigned both. _forceExit is set first so that the FormClosing handler
        // lets Application.Exit close the form instead of cancelling it.
        trayMenu.Items.Add("Salir completamente", null, (_, _) => 
        { 
            _forceExit = true; 
            _otaTimer?.Stop(); 
            _otaTimer?.Dispose();
            _shield.Dispose(); 
            _procMonitor.Dispose(); 
            _canaryDefense.Dispose(); 
            _lanCanary.Dispose();
            _browserShield.Dispose(); 
            _usbShield.Dispose();
            _localAi.Dispose();
            _trayIcon.Visible = false; 
            Application.Exit(); 
        });

        // The tray icon is visible from construction on, even before the page loads, so the tray
        // menu is the way back to a window started minimized.
        _trayIcon = new NotifyIcon
        {
            Icon = SystemIcons.Shield,
            Text = $"RENLENO Security Sentinel v{AutoUpdateService.GetCurrentVersionString()} — Protección Activa",
            ContextMenuStrip = trayMenu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();

        // WebView2 UI
        _webView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(246, 249, 252) };
        // Docked to fill the form, the WebView2 control is the only content the form shows.
        Controls.Add(_webView);

        // Unless _forceExit has been set, every close request, including the title-bar close
        // button, is cancelled. The window is hidden and a tray balloon tells the user that
        // protection keeps running.
        FormClosing += (_, e) =>
        {
            if (!_forceExit)
            {
                e.Cancel = true;
                Hide();
                _trayIcon.ShowBalloonTip(2500, "RENLENO Security Sentinel", 
                    "Escudo en tiempo real, protector de portapapeles y vigilancia USB activos junto al reloj.", 
                    ToolTipIcon.Info);
            }
        };

        // Programador de verificación OTA cada 6 horas ininterrumpido en segundo plano
        _otaTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
        // The auto-update setting is checked on every tick rather than when the timer is created,
        // so toggling it through set_auto_update takes effect at the next tick without recreating
        // the timer. The interval of 6 × 60 × 60 × 1000 = 21,600,000 ms fits in an int.
        _otaTimer.Tick += async (_, _) => 
        { 
            if (AutoUpdateService.IsAutoUpdateEnabled()) 
            {
                await CheckOtaUpdatesAsync(manualRequest: false);
            }
        };
        // The first tick arrives six hours after start. The check made at startup comes from the
        // ui_ready message instead.
        _otaTimer.Start();

        // The page is loaded even when the window is hidden straight away. This means a tray start
        // still gets its ui_ready message, which is what starts the real-time services.
        Shown += async (_, _) => 
        { 
            if (_startMinimized) 
            {
                Hide(); 
            }
            await InitWebViewAsync(); 
        };
    }

    /// <summary>
    /// Reverses what a minimized start did: the taskbar button comes back, the window is shown and
    /// restored to Normal, and then brought to the front.
    /// </summary>
    private void ShowFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The browser's user data goes to a folder under LocalApplicationData. The message handler is
    /// attached before NavigateToString, so the page's first message (ui_ready) cannot arrive
    /// before a listener exists. If anything here throws, a message box reports it and, since
    /// ui_ready never comes, the services stay stopped.
    /// </summary>
    private async Task InitWebViewAsync()
    {
        try
        {
            string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia", "WebView2Cache");
            var env = await CoreWebView2Environment.CreateAsync(null, cacheDir, null);
            await _webView.EnsureCoreWebView2Async(env);

            // With the default context menu and the developer tools switched off, the page's own
            // controls are the only way to send actions.
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;

            _webView.CoreWebView2.WebMessageReceived += async (_, e) =>
            {
                // The page is expected to post its JSON as a string, which is parsed later inside
                // HandleWebMessageAsync's try block.
                string message = e.TryGetWebMessageAsString();
                await HandleWebMessageAsync(message);
            };

            // Cargar interfaz HTML embebida leyendo desde recurso del ejecutable
            string uiHtml = LoadEmbeddedUiHtml();
            _webView.NavigateToString(uiHtml);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error iniciando interfaz moderna WebView2:\n" + ex.Message, "CalveNia", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Picks the first manifest resource whose name ends with "sentinel-ui.html", ignoring case, so
    /// the namespace prefix the build adds to the name does not matter. If none matches it throws,
    /// and InitWebViewAsync's catch shows the error.
    /// </summary>
    private static string LoadEmbeddedUiHtml()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("sentinel-ui.html", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Recurso embebido sentinel-ui.html no encontrado.");

        using Stream stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream);
        // The whole page is read into one string because NavigateToString takes the markup itself,
        // not a path or a stream.
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Safe to call from any thread. Off the UI thread it re-enters itself through a blocking
    /// Invoke. Before CoreWebView2 exists the message is dropped without notice, so nothing sent
    /// before the page initialises reaches it.
    /// </summary>
    private void SendToUi(object payload)
    {
        if (InvokeRequired) { Invoke(() => SendToUi(payload)); return; }
        if (_webView.CoreWebView2 == null) return;
        // camelCase naming applies to the nested model objects as well. A PascalCase property such
        // as Hallazgos on the verdict reaches the page as "hallazgos", while anonymous properties
        // already written in lower case are left as they are.
        string json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        _webView.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Parses one page message and switches on its "action" string. A missing "action" property
    /// makes GetProperty throw, and a null value becomes "". An unknown action matches no case and
    /// is ignored. Any exception from parsing or from a handler lands in the single catch at the
    /// end.
    /// </summary>
    private async Task HandleWebMessageAsync(string rawJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            string action = doc.RootElement.GetProperty("action").GetString() ?? "";

            switch (action)
            {
                // Sent by the page once it has loaded. This starts the four real-time services,
                // matches the browser and USB shields to the sign-in state, pushes the initial
                // state to the page, starts a background subscription refresh and update check,
                // and finally runs a full audit.
                case "ui_ready":
                    _shield.Start();
                    _procMonitor.Start();
                    _canaryDefense.Start();
                    _lanCanary.Start();
                    
                    // Iniciar escudos de navegador y USB si ya tiene sesión iniciada
                    if (_auth.IsAuthenticated)
                    {
                        _browserShield.Start();
                        _usbShield.Start();
                    }
                    else
                    {
                        // Without a session the browser and USB shields are stopped explicitly, so
                        // their state matches the free tier even if an earlier session had started
                        // them.
                        _browserShield.Stop();
                        _usbShield.Stop();
                    }

                    // The init payload combines the version, startup and update settings, the
                    // sign-in and owner state, the shield rules, the exclusions, the threat
                    // catalogue and the real-time shield figures. The "listening" value is the
                    // constant true.
                    SendToUi(new
                    {
                        type = "init",
                        version = AutoUpdateService.GetCurrentVersionString(),
                        autoUpdateEnabled = AutoUpdateService.IsAutoUpdateEnabled(),
                        startupWithWindows = ExecutiveReportService.IsStartupWithWindowsEnabled(),
                        device = Environment.MachineName,
                        offline = _offline,
                        auth = _auth.GetPublicState(),
                        owner = OwnerSecurityService.GetOwnerStatus(),
                        shirudoShields = ShirudoWindowsService.GetShields(),
                        exclusions = RemediationService.GetExclusions(),
                        threatDb = ThreatDatabaseService.GetDefaultCatalog(),
                        shield = new
                        {
                            mode = _procMonitor.Mode,
                            canariesDeployed = _canaryDefense.DeployedCanaries.Count,
                            portCanario = _lanCanary.ActivePort,
                            usaAiOnnx = _localAi.IsOnnxModelLoaded,
                            listening = true
                        }
                    });
                    
                    // The quarantine list and shield state are sent right after init, so the page
                    // can fill those panels before the audit, which is slower, reports.
                    SendToUi(new { type = "quarantine_list", items = QuarantineService.ListEntries() });
                    SendToUi(new { type = "shield_state", running = _shield.IsRunning });

                    if (_auth.IsAuthenticated)
                    {
                        // Runs on the thread pool without being awaited, so the audit below is not
                        // held up by the subscription round-trip. The auth_result it produces
                        // reaches the page through SendToUi's Invoke.
                        _ = Task.Run(async () => { await _auth.SyncSubscriptionStatusAsync(_offline); SendToUi(new { type = "auth_result", ok = true, message = "", auth = _auth.GetPublicState() }); });
                    }

                    if (AutoUpdateService.IsAutoUpdateEnabled())
                    {
                        // Discarded rather than awaited, so the audit starts while the update
                        // check is still in flight.
                        _ = CheckOtaUpdatesAsync(manualRequest: false);
                    }

                    await RunFullAuditAsync();
                    break;

                // Refreshes the subscription first and then picks one of three messages. A paid
                // subscriber gets the paid text. Otherwise an active trial gets the trial text
                // with its days remaining, for example "(3 día(s) restantes)". Everyone else gets
                // the free-tier text.
                case "refresh_subscription":
                    await _auth.SyncSubscriptionStatusAsync(_offline);
                    SendToUi(new
                    {
                        type = "auth_result",
                        ok = true,
                        message = _auth.CurrentSession?.IsPaidSubscriber == true
                            ? "Nivel Súper Avanzado ($199 MXN/mes) verificado y activo."
                            : _auth.CurrentSession?.IsTrialActive == true
                                ? $"Prueba Súper Avanzada activa ({_auth.CurrentSession.TrialDaysRemaining} día(s) restantes)."
                                : "Cuenta activa en Nivel Avanzado Gratuito.",
                        auth = _auth.GetPublicState()
                    });
                    break;

                case "set_startup_windows":
                {
                    // A missing "enabled" property means false. A value that is not a JSON boolean
                    // makes GetBoolean throw, which ends in the catch-all message box.
                    bool enabled = doc.RootElement.TryGetProperty("enabled", out var s) ? s.GetBoolean() : false;
                    // The reply re-reads the startup setting instead of echoing the request, so
                    // the page shows the real state even when the change failed.
                    var (startupSuccess, startupMsg) = ExecutiveReportService.SetStartupWithWindows(enabled);
                    SendToUi(new { type = "startup_windows_result", ok = startupSuccess, enabled = ExecutiveReportService.IsStartupWithWindowsEnabled(), message = startupMsg });
                    break;
                }

                case "audit_browsers":
                {
                    // Gated under the "browsers" module key with "avanzado" as the default, which
                    // means any signed-in user unless the cloud policy changes the tier or
                    // disables the module.
                    if (!await CheckModuleAccessAsync("browsers", "avanzado", "Escudo de Navegadores y Protector CLABE")) break;
                    var report = await _browserShield.AuditBrowsersAsync();
                    // The browser report becomes the context for later chat questions, replacing
                    // whatever audit context was there before.
                    _lastTelemetryContext = new { module = "EscudoNavegadores", data = report };
                    SendToUi(new { type = "browsers_audit_result", data = report });
                    break;
                }

                case "toggle_clipboard_guard":
                {
                    if (!await CheckModuleAccessAsync("browsers", "avanzado", "Protector de CLABE Bancaria en Portapapeles")) break;
                    // The clipboard guard is flipped through the whole browser shield's Start and
                    // Stop, the same calls that sign-in and sign-out use. The reply carries the
                    // resulting state and the interception count.
                    if (_browserShield.IsClipboardGuardRunning) _browserShield.Stop(); else _browserShield.Start();
                    SendToUi(new { type = "clipboard_guard_state", running = _browserShield.IsClipboardGuardRunning, interceptions = _browserShield.InterceptionsCount });
                    break;
                }

                case "inspect_phishing_link":
                    // "basico" by default, so anyone can use it, including users who are not
                    // signed in, unless the policy for the "phishing" key raises the tier. That
                    // same key also governs the password check below.
                    if (!await CheckModuleAccessAsync("phishing", "basico", "Analizador Anti-Phishing de Enlaces")) break;
                    string checkUrl = doc.RootElement.TryGetProperty("url", out var urlEl) ? urlEl.GetString() ?? "" : "";
                    var linkReport = await PhishingAndBreachService.InspectSuspiciousLinkAsync(checkUrl);
                    SendToUi(new { type = "phishing_link_result", data = linkReport });
                    break;

                case "check_email_security":
                {
                    // Not governed by the module policy: this goes straight to the paid-plan
                    // check, with no tier lookup.
                    if (!await RequirePaidAuditorPlanAsync("Escudo Anti-Suplantación de Correo Empresarial (SPF / DMARC)")) break;
                    string email = doc.RootElement.TryGetProperty("email", out var emEl) ? emEl.GetString() ?? "" : "";
                    var emailReport = await PhishingAndBreachService.AuditEmailDomainAndExposureAsync(email);
                    SendToUi(new { type = "email_security_result", data = emailReport });
                    break;
                }

                case "check_password_pwned":
                    // A missing password is sent to the service as an empty string, and the
                    // service decides what to report for it.
                    if (!await CheckModuleAccessAsync("phishing", "basico", "Verificador de Contraseñas Filtradas")) break;
                    string password = doc.RootElement.TryGetProperty("password", out var pwdEl) ? pwdEl.GetString() ?? "" : "";
                    var pwReport = await PhishingAndBreachService.CheckPasswordPwnedAnonymousAsync(password);
                    SendToUi(new { type = "password_pwned_result", data = pwReport });
                    break;

                case "audit_usb_forensics":
                    // The USB audit runs for anyone who passes the module gate. The Windows
                    // event-log forensics are added only for paid access. The "unlocked" flag lets
                    // the page tell apart "not run" from a null forensic report.
                    if (!await CheckModuleAccessAsync("usbforensics", "avanzado", "Escudo Automático de Memorias USB")) break;
                    var usbAudit = await UsbShieldService.AuditUsbAndPeripheralsAsync();
                    WindowsForensicsReport? forensicReport = null;
                    bool isPaid = _auth.HasPaidAuditorAccess;
                    if (isPaid)
                    {
                        forensicReport = await WindowsEventForensicsService.RunForensicsAuditAsync();
                    }
                    _lastTelemetryContext = new { module = "UsbYForense", usb = usbAudit, eventViewer = forensicReport };
                    SendToUi(new { type = "usb_forensics_result", usb = usbAudit, forensics = forensicReport, unlocked = isPaid });
                    break;

                case "disinfect_usb_drive":
                    // Only sign-in is required. After disinfection the quarantine list is resent
                    // and the drive re-audited, so the page shows the state after the operation
                    // whatever its outcome.
                    if (!RequireAuth("Desinfectar Memoria USB y Recuperar Carpetas (Nivel Avanzado — Cuenta Gratuita)")) break;
                    string driveLetter = doc.RootElement.TryGetProperty("drive", out var dL) ? dL.GetString() ?? "" : "";
                    var (success, message) = await UsbShieldService.DisinfectUsbDriveAsync(driveLetter);
                    
                    SendToUi(new { type = "quarantine_list", items = QuarantineService.ListEntries() });
                    var finalUsbAudit = await UsbShieldService.AuditUsbAndPeripheralsAsync();
                    SendToUi(new { type = "usb_disinfect_result", ok = success, message, usb = finalUsbAudit });
                    break;

                case "export_printable_report":
                {
                    // Each field has a fallback. The title falls back to a fixed text, the subject
                    // to the machine name, the summary to "", and the score to 100 when it is
                    // absent or not a number. A fractional number such as 87.5 makes GetInt32
                    // throw and ends in the catch-all handler.
                    if (!await RequirePaidAuditorPlanAsync("Exportación de Dictamen Ejecutivo Imprimible / PDF")) break;
                    string reportTitle = doc.RootElement.TryGetProperty("title", out var rTe) ? rTe.GetString() ?? "Dictamen de Ciberseguridad" : "Dictamen de Ciberseguridad";
                    string reportSubject = doc.RootElement.TryGetProperty("subject", out var rTs) ? rTs.GetString() ?? Environment.MachineName : Environment.MachineName;
                    int reportScore = doc.RootElement.TryGetProperty("score", out var rSc) && rSc.ValueKind == JsonValueKind.Number ? rSc.GetInt32() : 100;
                    string reportSummary = doc.RootElement.TryGetProperty("summary", out var rSm) ? rSm.GetString() ?? "" : "";

                    var certRows = new List<CertificateRow>();
                    // Rows are read only when "rows" is a JSON array. Any other kind is ignored,
                    // which yields a report with no rows.
                    if (doc.RootElement.TryGetProperty("rows", out var rRows) && rRows.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var r in rRows.EnumerateArray())
                        {
                            certRows.Add(new CertificateRow
                            {
                                Severity = r.TryGetProperty("severity", out var sev) ? sev.GetString() ?? "INFO" : "INFO",
                                Area = r.TryGetProperty("area", out var area) ? area.GetString() ?? "" : "",
                                Finding = r.TryGetProperty("finding", out var find) ? find.GetString() ?? "" : "",
                                Recommendation = r.TryGetProperty("recommendation", out var rec) ? rec.GetString() ?? "" : ""
                            });
                        }
                    }

                    // The page gets no reply for this action. The generated document is opened by
                    // ExecutiveReportService itself.
                    ExecutiveReportService.GenerateAndOpenPrintableCertificate(reportTitle, reportSubject, reportScore, reportSummary, certRows);
                    break;
                }

                case "open_external_url":
                {
                    string extUrlStr = doc.RootElement.TryGetProperty("url", out var eue) ? eue.GetString() ?? "" : "";
                    // Only absolute https URLs are opened, and only when the host equals one of
                    // the three listed names exactly, ignoring case. A subdomain or an http URL
                    // fails the test and is dropped without a reply. When it passes, the shell
                    // opens the URL in the default handler.
                    if (Uri.TryCreate(extUrlStr, UriKind.Absolute, out var parsedUri) && parsedUri.Scheme == Uri.UriSchemeHttps &&
                        (parsedUri.Host.Equals("portal.example", StringComparison.OrdinalIgnoreCase) ||
                         parsedUri.Host.Equals("global.example", StringComparison.OrdinalIgnoreCase) ||
                         parsedUri.Host.Equals("wa.me", StringComparison.OrdinalIgnoreCase)))
                    {
                        Process.Start(new ProcessStartInfo(parsedUri.ToString()) { UseShellExecute = true });
                    }
                    break;
                }

                // This case runs on the UI thread, since no await comes before it, and Clipboard
                // needs that thread. Empty text is neither copied nor answered.
                case "copy_text_clipboard":
                {
                    string textToCopy = doc.RootElement.TryGetProperty("text", out var ct) ? ct.GetString() ?? "" : "";
                    if (!string.IsNullOrEmpty(textToCopy))
                    {
                        Clipboard.SetText(textToCopy);
                        SendToUi(new { type = "clipboard_copied", ok = true });
                    }
                    break;
                }

                case "save_prompt_markdown":
                {
                    string promptContent = doc.RootElement.TryGetProperty("content", out var pc) ? pc.GetString() ?? "" : "";
                    string fileName = doc.RootElement.TryGetProperty("fileName", out var fn) ? fn.GetString() ?? "prompt-seguridad-web.md" : "prompt-seguridad-web.md";
                    // Blank content ends the action before any dialog opens. A missing file name
                    // falls back to a fixed .md name.
                    if (string.IsNullOrWhiteSpace(promptContent)) break;

                    using var savePo = new SaveFileDialog
                    {
                        Title = "Guardar Prompt de Corrección Segura (.md)",
                        Filter = "Archivo Markdown (*.md)|*.md|Archivo de Texto (*.txt)|*.txt",
                        FileName = fileName
                    };

                    // If the user cancels the dialog, nothing is written and no reply is sent.
                    // Encoding.UTF8 writes the file with a byte-order mark.
                    if (savePo.ShowDialog() == DialogResult.OK)
                    {
                        File.WriteAllText(savePo.FileName, promptContent, System.Text.Encoding.UTF8);
                        SendToUi(new { type = "prompt_saved", ok = true, path = savePo.FileName });
                    }
                    break;
                }

                case "audit_website":
                {
                    // The default "super_avanzado" tier matches neither "basico" nor "avanzado" in
                    // CheckModuleAccessAsync, so it goes to the paid-plan check unless the policy
                    // lowers it.
                    if (!await CheckModuleAccessAsync("webaudit", "super_avanzado", "Analizador de Sitios Web")) break;
                    string targetUrl = doc.RootElement.TryGetProperty("url", out var uel) ? uel.GetString() ?? "" : "";
                    // The stage message goes out before the await, so the page can show progress
                    // while the site is being analysed.
                    SendToUi(new { type = "scan_stage", stage = 2, msg = $"Analizando seguridad y certificados del sitio web {targetUrl}..." });
                    
                    var webAuditReport = await WebSiteAuditorService.AuditWebsiteAsync(targetUrl);
                    _lastTelemetryContext = new { module = "AnalizadorSitioWeb", data = webAuditReport };
                    SendToUi(new { type = "website_audit_result", data = webAuditReport });
                    break;
                }

                case "audit_local_web_folder":
                {
                    // A cancelled folder dialog sends the same folder_scan_cancelled message that
                    // scan_folder uses, so one handler in the page can reset either view.
                    if (!await CheckModuleAccessAsync("localweb", "super_avanzado", "Analizador de Sitio Web Local")) break;
                    using var fbdWeb = new FolderBrowserDialog
                    {
                        Description = "Selecciona la carpeta de tu sitio o proyecto web local (PHP, Laragon, Node, React, HTML, Firebase)"
                    };
                    if (fbdWeb.ShowDialog() == DialogResult.OK)
                    {
                        string targetFolder = fbdWeb.SelectedPath;
                        SendToUi(new { type = "scan_stage", stage = 1, msg = $"Auditando vulnerabilidades en proyecto web local: {targetFolder}..." });
                        
                        var localWebReport = await LocalWebFolderAuditorService.AuditLocalWebFolderAsync(targetFolder);
                        _lastTelemetryContext = new { module = "AnalizadorSitioWebLocal", data = localWebReport };
                        SendToUi(new { type = "local_web_audit_result", data = localWebReport });
                    }
                    else
                    {
                        SendToUi(new { type = "folder_scan_cancelled" });
                    }
                    break;
                }

                case "audit_local_server":
                {
                    // The progress message is sent before the audit is awaited, and the audit's
                    // report then becomes the chat context.
                    if (!await CheckModuleAccessAsync("localserver", "super_avanzado", "Analizador de Servidores Locales")) break;
                    SendToUi(new { type = "scan_stage", stage = 1, msg = "Analizando servidores locales, puertos, actualizaciones, antivirus y firewall..." });
                    var serverReport = await LocalServerAuditorService.AuditLocalServerAsync();
                    _lastTelemetryContext = new { module = "AnalizadorServidorLocal", data = serverReport };
                    SendToUi(new { type = "local_server_audit_result", data = serverReport });
                    break;
                }

                case "check_updates":
                    // A manual request, so a "no update" answer is also reported, which background
                    // checks leave out.
                    await CheckOtaUpdatesAsync(manualRequest: true);
                    break;

                case "set_auto_update":
                {
                    // A missing "enabled" turns auto-update off. The timer picks up the new value
                    // at its next tick.
                    bool enabled = doc.RootElement.TryGetProperty("enabled", out var e) ? e.GetBoolean() : false;
                    AutoUpdateService.SetAutoUpdateEnabled(enabled);
                    break;
                }

                case "install_update_now":
                    // This works only after a check in this run has stored a manifest. Otherwise
                    // the request does nothing and gets no reply.
                    if (_pendingUpdateManifest != null)
                    {
                        await DownloadAndApplyOtaAsync(_pendingUpdateManifest);
                    }
                    break;

                case "auth_register":
                {
                    // Missing fields are passed to the service as empty strings, and RegisterAsync
                    // decides whether they are acceptable.
                    string email = doc.RootElement.TryGetProperty("email", out var ee) ? ee.GetString() ?? "" : "";
                    string pwd = doc.RootElement.TryGetProperty("password", out var pe) ? pe.GetString() ?? "" : "";
                    string disp = doc.RootElement.TryGetProperty("displayName", out var de) ? de.GetString() ?? "" : "";
                    var (ok, msg) = await _auth.RegisterAsync(email, pwd, disp);
                    
                    // Al registrarse siendo gratuito, activar a varios escudos (navegador y USB)
                    if (ok && _auth.IsAuthenticated)
                    {
                        _browserShield.Start();
                        _usbShield.Start();
                    }

                    SendToUi(new { type = "auth_result", ok, message = msg, auth = _auth.GetPublicState() });
                    break;
                }

                case "auth_login":
                {
                    string email = doc.RootElement.TryGetProperty("email", out var ee) ? ee.GetString() ?? "" : "";
                    string pwd = doc.RootElement.TryGetProperty("password", out var pe) ? pe.GetString() ?? "" : "";
                    // As with registration, the shields start only after a successful login, and
                    // the reply carries the refreshed public auth state either way.
                    var (ok, msg) = await _auth.LoginAsync(email, pwd);

                    // Encender escudos de protección gratuita
                    if (ok && _auth.IsAuthenticated)
                    {
                        _browserShield.Start();
                        _usbShield.Start();
                    }

                    SendToUi(new { type = "auth_result", ok, message = msg, auth = _auth.GetPublicState() });
                    break;
                }

                case "auth_logout":
                    // Logout stops only the browser and USB shields. The four real-time services
                    // started at ui_ready keep running.
                    _auth.Logout();
                    _browserShield.Stop();
                    _usbShield.Stop();
                    SendToUi(new { type = "auth_result", ok = true, message = "Sesión cerrada. Regresaste al Nivel Básico.", auth = _auth.GetPublicState() });
                    break;

                case "resolve_finding_target":
                {
                    // The resolution runs on the thread pool against the run keys of the latest
                    // audit. Before any audit, that list is empty.
                    string titulo = doc.RootElement.TryGetProperty("titulo", out var t) ? t.GetString() ?? "" : "";
                    string detalle = doc.RootElement.TryGetProperty("detalle", out var d) ? d.GetString() ?? "" : "";
                    string? ruta = doc.RootElement.TryGetProperty("ruta", out var r) ? r.GetString() : null;
                    // The pid counts only when it is a JSON number. Anything else is treated as
                    // absent (null) rather than failing.
                    int? pid = doc.RootElement.TryGetProperty("pid", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : null;
                    var target = await Task.Run(() => RemediationService.ResolveTarget(titulo, detalle, ruta, pid, _lastRunKeys));
                    SendToUi(new { type = "finding_target_resolved", target });
                    break;
                }

                case "remediate_finding":
                {
                    // Missing fields become null, and the action falls back to
                    // "remove_persistence". The plan goes to ExecuteWithUacAsync only after the
                    // user confirms the listed steps.
                    if (!RequireAuth("Ejecutar remediación con permisos de administrador (UAC)")) break;
                    string remAction = doc.RootElement.TryGetProperty("remAction", out var ra) ? ra.GetString() ?? "remove_persistence" : "remove_persistence";
                    string? regHive = doc.RootElement.TryGetProperty("registryHive", out var rh) ? rh.GetString() : null;
                    string? regPath = doc.RootElement.TryGetProperty("registryKeyPath", out var rp) ? rp.GetString() : null;
                    string? regVal = doc.RootElement.TryGetProperty("registryValueName", out var rv) ? rv.GetString() : null;
                    string? fPath = doc.RootElement.TryGetProperty("filePath", out var fp) ? fp.GetString() : null;
                    int? pid = doc.RootElement.TryGetProperty("pid", out var pe) && pe.ValueKind == JsonValueKind.Number ? pe.GetInt32() : null;
                    string motivo = doc.RootElement.TryGetProperty("motivo", out var me) ? me.GetString() ?? "Remediación CalveNia" : "Remediación CalveNia";

                    // A preview line is added only for each target present. For example, a
                    // registry value name together with pid 0 yields just the registry line. When
                    // no target is given, the dialog still asks, with an empty step list.
                    var previewSteps = new List<string>();
                    if (!string.IsNullOrWhiteSpace(regVal)) previewSteps.Add($"• Eliminar clave de registro: {regHive}\\{regPath} -> {regVal} (con respaldo de rollback)");
                    if (!string.IsNullOrWhiteSpace(fPath)) previewSteps.Add($"• Mover archivo a Cuarentena AES-256: {fPath}");
                    if (pid.HasValue && pid.Value > 0) previewSteps.Add($"• Terminar proceso activo PID {pid}");

                    var confirmDlg = MessageBox.Show(
                        $"Windows solicitará confirmación de Administrador (UAC) para ejecutar:\n\n{string.Join("\n", previewSteps)}\n\n¿Deseas continuar?",
                        "Autorización de Remediación — CalveNia",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                    // Answering No sends an explicit cancellation result, so the page does not
                    // wait for an outcome.
                    if (confirmDlg != DialogResult.Yes)
                    {
                        SendToUi(new { type = "remediation_result", ok = false, message = "Operación cancelada por el usuario." });
                        break;
                    }

                    var execPlan = new RemediationPlan
                    {
                        Action = remAction,
                        RegistryHive = regHive,
                        RegistryKeyPath = regPath,
                        RegistryValueName = regVal,
                        FilePath = fPath,
                        ProcessId = pid,
                        Motivo = motivo
                    };

                    // The quarantine list is resent after every execution, since a file step may
                    // have moved a file into the vault. A full audit runs again only when the plan
                    // succeeded.
                    var execResult = await RemediationService.ExecuteWithUacAsync(execPlan);
                    SendToUi(new { type = "remediation_result", ok = execResult.Ok, message = execResult.Message, steps = execResult.Steps });
                    SendToUi(new { type = "quarantine_list", items = QuarantineService.ListEntries() });
                    
                    if (execResult.Ok)
                    {
                        await RunFullAuditAsync();
                    }
                    break;
                }

                case "verify_and_exclude":
                {
                    if (!RequireAuth("Validar firma y administrar lista de exclusiones")) break;
                    string label = doc.RootElement.TryGetProperty("label", out var le) ? le.GetString() ?? "Hallazgo" : "Hallazgo";
                    string? path = doc.RootElement.TryGetProperty("path", out var pe) ? pe.GetString() : null;
                    
                    // The signature is checked on the path, which may be null. The excluded
                    // pattern is the path, or the label when there is no path. The reason names
                    // the signer when the signature is valid. For example, a request with only a
                    // label excludes that label as "Aprobado por operador".
                    var (isSigned, signerInfo) = RemediationService.VerifyDigitalSignature(path);
                    string patternToExclude = path ?? label;
                    string reason = isSigned ? $"Firmado: {signerInfo}" : "Aprobado por operador";
                    var entry = RemediationService.AddExclusion(label, patternToExclude, reason);
                    
                    SendToUi(new { type = "exclusion_added", entry, signatureVerified = isSigned, signerInfo, exclusions = RemediationService.GetExclusions() });
                    break;
                }

                case "remove_exclusion":
                {
                    if (!RequireAuth("Administrar lista de exclusiones")) break;
                    string eid = doc.RootElement.TryGetProperty("id", out var eid_el) ? eid_el.GetString() ?? "" : "";
                    // RemoveExclusion returns the updated list, which is sent back whether or not
                    // the id matched an entry.
                    var list = RemediationService.RemoveExclusion(eid);
                    SendToUi(new { type = "exclusions_updated", exclusions = list });
                    break;
                }

                case "open_appdata_folder":
                {
                    // The folder is created before it is opened, so the shell has something to
                    // open even before anything has been written there.
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia");
                    Directory.CreateDirectory(folder);
                    Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                    break;
                }

                case "run_scan":
                    await RunFullAuditAsync();
                    break;

                case "set_offline":
                    // A missing "offline" property means online (false). The new value applies
                    // from the next cloud call onward.
                    _offline = doc.RootElement.TryGetProperty("offline", out var off) && off.GetBoolean();
                    break;

                case "toggle_shield":
                    // The decision rests on _shield.IsRunning alone, and all four real-time
                    // services are flipped together. The browser and USB shields are left alone.
                    if (_shield.IsRunning) { _shield.Stop(); _procMonitor.Stop(); _canaryDefense.Stop(); _lanCanary.Stop(); }
                    else { _shield.Start(); _procMonitor.Start(); _canaryDefense.Start(); _lanCanary.Start(); }
                    SendToUi(new { type = "shield_state", running = _shield.IsRunning });
                    break;

                case "deep_inspect_ip":
                {
                    // A blank IP is rejected only after the paid-plan check, so a user without
                    // paid access gets the upsell even for an empty request.
                    if (!await RequirePaidAuditorPlanAsync("Inspección Profunda de 32 Puertos LAN (Nivel Súper Avanzado)")) break;
                    string ip = doc.RootElement.TryGetProperty("ip", out var ie) ? ie.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(ip)) break;
                    SendToUi(new { type = "scan_stage", stage = 2, msg = $"Inspeccionando 32 puertos de servicio en dispositivo LAN {ip}..." });
                    var deepInspect = await LanDiscoveryService.DeepInspectHostAsync(ip);
                    SendToUi(new { type = "deep_inspect_result", data = deepInspect });
                    break;
                }

                case "block_ip_uac":
                {
                    if (!await RequirePaidAuditorPlanAsync("Bloqueo de IP Intrusa en Firewall de Windows (Nivel Súper Avanzado)")) break;
                    string intrudeIp = doc.RootElement.TryGetProperty("ip", out var ipe) ? ipe.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(intrudeIp)) break;
                    // The block is built as a firewall plan and runs through the elevated path
                    // only after the user confirms. Answering No ends the action without any
                    // reply.
                    var confirmBlock = MessageBox.Show(
                        $"¿Confirmas bloquear todo el tráfico entrante y saliente con la IP {intrudeIp} en el Firewall de Windows?\n\nWindows solicitará permiso de Administrador (UAC).",
                        "Contención de Red — Bloquear IP (UAC)",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (confirmBlock != DialogResult.Yes) break;
                    var plan = new RemediationPlan
                    {
                        Action = "block_ip_firewall",
                        TargetIp = intrudeIp,
                        Motivo = $"Bloqueo defensivo de IP {intrudeIp}"
                    };
                    var exec = await RemediationService.ExecuteWithUacAsync(plan);
                    SendToUi(new { type = "remediation_result", ok = exec.Ok, message = exec.Message, steps = exec.Steps });
                    break;
                }

                case "explain_finding":
                {
                    // A "finding" property is required. Its raw JSON is pasted into the prompt
                    // unchanged. The history is sent empty and the reply is not stored in
                    // _chatHistory, so explanations stay out of the chat conversation.
                    if (!RequireAuth("Consultar explicación y plan táctico con Gemini IA")) break;
                    if (!doc.RootElement.TryGetProperty("finding", out var findingEl)) break;
                    string aiPrompt = $"Analiza este hallazgo específico detectado por CalveNia y responde pregunta por pregunta:\n" +
                                      $"### 1. ¿Qué es exactamente y qué estaba analizando?\n" +
                                      $"### 2. ¿Cuál es el riesgo real o podría ser un falso positivo?\n" +
                                      $"### 3. ¿Qué acción recomiendas (Eliminar persistencia, Cuarentena AES-256, Validar firma/excluir o terminar proceso)?\n\n" +
                                      $"HALLAZGO:\n{findingEl.GetRawText()}";

                    // The token may be null, for example when no valid session exists. It is
                    // passed to the chat call as it is.
                    string? idToken = await _auth.GetValidIdTokenAsync();
                    var aiReply = await _cloud.SendChatMessageAsync(aiPrompt, [], _lastTelemetryContext, _offline, idToken);
                    SendToUi(new { type = "finding_ai_reply", response = aiReply.response, detail = aiReply.detail });
                    break;
                }

                case "emergency_disconnect_wifi":
                {
                    if (!RequireAuth("Activar Aislamiento de Emergencia Wi-Fi (UAC)")) break;
                    var confirmWifi = MessageBox.Show(
                        "¿Confirmas desconectar inmediatamente la interfaz Wi-Fi para aislar este equipo ante una red insegura o posible Evil Twin?",
                        "Aislamiento de Emergencia Wi-Fi",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (confirmWifi != DialogResult.Yes) break;
                    var plan = new RemediationPlan
                    {
                        Action = "disconnect_wifi",
                        Motivo = "Aislamiento de emergencia Wi-Fi"
                    };
                    var exec = await RemediationService.ExecuteWithUacAsync(plan);
                    SendToUi(new { type = "remediation_result", ok = exec.Ok, message = exec.Message, steps = exec.Steps });
                    await RunFullAuditAsync();
                    break;
                }

                case "inspect_document_pick":
                {
                    // This action has no gate of any kind. The chosen file is inspected on the
                    // thread pool so the dialog and the UI stay responsive.
                    using var ofd = new OpenFileDialog
                    {
                        Title = "Analizar Documento o Acceso Directo (100% Privado Local + MCP)",
                        Filter = "Documentos y Accesos Directos|*.pdf;*.docx;*.xlsx;*.pptx;*.docm;*.xlsm;*.pptm;*.doc;*.xls;*.rtf;*.lnk|Todos los archivos|*.*"
                    };
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        var report = await Task.Run(() => DocumentShieldService.InspectDocument(ofd.FileName));
                        SendToUi(new { type = "document_scan_result", data = report });
                    }
                    break;
                }

                case "ps_preview_command":
                {
                    // Only evaluates the command and returns the verdict together with the owner
                    // status. Nothing is executed here.
                    if (!await RequirePaidAuditorPlanAsync("Consola PowerShell Gobernada con IA (Nivel Súper Avanzado)")) break;
                    string rawCmd = doc.RootElement.TryGetProperty("command", out var rc) ? rc.GetString() ?? "" : "";
                    string source = doc.RootElement.TryGetProperty("source", out var src) ? src.GetString() ?? "console" : "console";
                    var verdict = RenlenoPowerShellService.EvaluateCommand(rawCmd);
                    SendToUi(new { type = "ps_preview_result", command = rawCmd, source, verdict, owner = OwnerSecurityService.GetOwnerStatus() });
                    break;
                }

                case "owner_configure_pin":
                {
                    // currentPin is null when absent, so ConfigurePin can tell "not supplied"
                    // apart from an empty string.
                    string newPin = doc.RootElement.TryGetProperty("newPin", out var np) ? np.GetString() ?? "" : "";
                    string? currentPin = doc.RootElement.TryGetProperty("currentPin", out var cp) ? cp.GetString() : null;
                    var (ok, msg) = OwnerSecurityService.ConfigurePin(newPin, currentPin);
                    SendToUi(new { type = "owner_pin_result", ok, message = msg, owner = OwnerSecurityService.GetOwnerStatus() });
                    break;
                }

                case "ps_execute_authorized":
                {
                    if (!await RequirePaidAuditorPlanAsync("Consola PowerShell Gobernada con IA (Nivel Súper Avanzado)")) break;
                    string cmdToRun = doc.RootElement.TryGetProperty("command", out var cr) ? cr.GetString() ?? "" : "";
                    bool requiresElev = doc.RootElement.TryGetProperty("elevateUac", out var rle) && rle.GetBoolean();
                    // The operator must be re-verified for every execution. A missing authMode
                    // means "pin". In "windows" mode the prompt shows the command cut to 90
                    // characters plus "...", so a 120-character command shows its first 90.
                    string authMode = doc.RootElement.TryGetProperty("authMode", out var am) ? am.GetString() ?? "pin" : "pin";
                    string ownerPin = doc.RootElement.TryGetProperty("pin", out var owe) ? owe.GetString() ?? "" : "";
                    bool sendToAi = doc.RootElement.TryGetProperty("sendToAi", out var saie) && saie.GetBoolean();

                    // Validar identidad del operador
                    bool authOk;
                    string authMsg;
                    if (authMode == "windows")
                    {
                        (authOk, authMsg) = OwnerSecurityService.VerifyWindowsCredentialsInteractive(Handle, $"PowerShell: {(cmdToRun.Length > 90 ? cmdToRun[..90] + "..." : cmdToRun)}");
                    }
                    else
                    {
                        (authOk, authMsg) = OwnerSecurityService.VerifyPin(ownerPin);
                    }
                    // When verification fails, the command is not run; the page gets the failure
                    // message and the current owner status.
                    if (!authOk)
                    {
                        SendToUi(new { type = "ps_auth_failed", message = authMsg, owner = OwnerSecurityService.GetOwnerStatus() });
                        break;
                    }

                    SendToUi(new { type = "ps_running", command = cmdToRun });
                    var exec = await RenlenoPowerShellService.ExecuteVerifiedCommandAsync(cmdToRun, requiresElev,
                        authMode == "windows" ? "WindowsCredentials" : "OwnerPIN");
                    SendToUi(new { type = "ps_exec_result", data = exec });

                    // The result goes to the AI only when the page asked for it and the agent is
                    // online. The full output goes in the prompt, with "(vacío)" or "(ninguno)"
                    // standing in for blank stdout or stderr.
                    if (sendToAi && !_offline)
                    {
                        string? idTokenPs = await _auth.GetValidIdTokenAsync();
                        string aiPromptPs = $"Ejecuté en Renleno PowerShell el comando autorizado por el propietario:\n```powershell\n{cmdToRun}\n```\n" +
                                             $"Código de salida: {exec.ExitCode}\nSTDOUT:\n{(string.IsNullOrWhiteSpace(exec.StdOut) ? "(vacío)" : exec.StdOut)}\nSTDERR:\n{(string.IsNullOrWhiteSpace(exec.StdErr) ? "(ninguno)" : exec.StdErr)}\n\n" +
                                             $"Interpreta brevemente el resultado y dime si quedó resuelto o cuál es el siguiente paso.";
                        // The history receives only a short marker naming the command, while the
                        // full prompt with the output goes as the message. The AI's answer is
                        // appended afterwards like an ordinary chat reply.
                        _chatHistory.Add(new { role = "usuario", text = $"[Salida Renleno PowerShell] {cmdToRun}" });
                        var aiReplyPs = await _cloud.SendChatMessageAsync(aiPromptPs, _chatHistory, _lastTelemetryContext, _offline, idTokenPs);
                        _chatHistory.Add(new { role = "ia", text = aiReplyPs.response });
                        SendToUi(new { type = "chat_reply", response = aiReplyPs.response, detail = aiReplyPs.detail });
                    }
                    break;
                }

                case "shirudo_toggle":
                {
                    if (!await RequirePaidAuditorPlanAsync("Administrar Escudos Dinámicos RenlenoShirudo (Nivel Súper Avanzado)")) break;
                    string id = doc.RootElement.TryGetProperty("id", out var id_el) ? id_el.GetString() ?? "" : "";
                    bool en = doc.RootElement.TryGetProperty("enabled", out var en_el) && en_el.GetBoolean();
                    // A missing authMode means "windows". A PIN is used only when the mode is
                    // "pin" and a PIN has been configured. For example, mode "pin" with no
                    // configured PIN falls back to the Windows credential prompt.
                    string authMode = doc.RootElement.TryGetProperty("authMode", out var am) ? am.GetString() ?? "windows" : "windows";
                    string pin = doc.RootElement.TryGetProperty("pin", out var pe) ? pe.GetString() ?? "" : "";

                    bool authOk;
                    string authMsg;
                    if (authMode == "pin" && OwnerSecurityService.IsPinConfigured())
                    {
                        (authOk, authMsg) = OwnerSecurityService.VerifyPin(pin);
                    }
                    else
                    {
                        (authOk, authMsg) = OwnerSecurityService.VerifyWindowsCredentialsInteractive(Handle, $"{(en ? "Activar" : "Pausar")} escudo RenlenoShirudo {id}");
                    }

                    if (!authOk)
                    {
                        SendToUi(new { type = "ps_auth_failed", message = authMsg, owner = OwnerSecurityService.GetOwnerStatus() });
                        break;
                    }

                    // ToggleShield returns the updated rule, whose name and final Enabled value go
                    // into the confirmation message.
                    var updated = ShirudoWindowsService.ToggleShield(id, en);
                    SendToUi(new { type = "shirudo_updated", shields = ShirudoWindowsService.GetShields(), message = $"Escudo '{updated.Name}' {(updated.Enabled ? "activado" : "pausado")} y firmado criptográficamente." });
                    break;
                }

                case "shirudo_create":
                {
                    // A new shield always requires Windows credentials, with no PIN alternative.
                    // The parents and children arrive as comma-separated strings.
                    if (!await RequirePaidAuditorPlanAsync("Crear Escudo Dinámico RenlenoShirudo (Nivel Súper Avanzado)")) break;
                    string name = doc.RootElement.TryGetProperty("name", out var na) ? na.GetString() ?? "Escudo Personalizado" : "Escudo Personalizado";
                    string desc = doc.RootElement.TryGetProperty("description", out var de) ? de.GetString() ?? "" : "";
                    string parentsCsv = doc.RootElement.TryGetProperty("parents", out var pe) ? pe.GetString() ?? "" : "";
                    string childrenCsv = doc.RootElement.TryGetProperty("children", out var ch) ? ch.GetString() ?? "" : "";

                    var (authOk, authMsg) = OwnerSecurityService.VerifyWindowsCredentialsInteractive(Handle, $"Firmar y desplegar nuevo escudo RenlenoShirudo: {name}");
                    if (!authOk)
                    {
                        SendToUi(new { type = "ps_auth_failed", message = authMsg, owner = OwnerSecurityService.GetOwnerStatus() });
                        break;
                    }

                    // Splitting trims each entry and drops empty ones, so " a, ,b " becomes ["a",
                    // "b"].
                    var parentsList = parentsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    var childrenList = childrenCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                    var newRule = ShirudoWindowsService.DeployCustomShield(name, desc, parentsList, childrenList, null, "Owner + RenlenoShirudo");
                    SendToUi(new { type = "shirudo_updated", shields = ShirudoWindowsService.GetShields(), message = $"Escudo '{newRule.Name}' ({newRule.Id}) desplegado en caliente sin reiniciar." });
                    break;
                }

                case "scan_folder":
                    // Needs only a session. The dialog is disposed by the using block whichever
                    // branch runs, and the scan applies the current cloud policy.
                    if (!RequireAuth("Escáner Completo de Carpetas y Base de Virus (Nivel Avanzado — Cuenta Gratuita)")) break;
                    using (var fbd = new FolderBrowserDialog { Description = "Selecciona la carpeta a escanear (sin límite de archivos + caché + firmas)" })
                    {
                        if (fbd.ShowDialog() == DialogResult.OK)
                        {
                            string folder = fbd.SelectedPath;
                            var (scanned, cached, folderFindings) = await ThreatDatabaseService.ScanDirectoryAsync(folder, _currentPolicy);
                            SendToUi(new { type = "folder_scan_result", folder, scanned, cached, findings = folderFindings });
                        }
                        else
                        {
                            SendToUi(new { type = "folder_scan_cancelled" });
                        }
                    }
                    break;

                case "kill_pid":
                {
                    if (!RequireAuth("Terminar procesos sospechosos")) break;
                    // A missing pid becomes 0 and the request is dropped. A non-numeric pid makes
                    // GetInt32 throw and ends in the catch-all handler.
                    int killPid = doc.RootElement.TryGetProperty("pid", out var kp) ? kp.GetInt32() : 0;
                    string? killName = doc.RootElement.TryGetProperty("nombre", out var kn) ? kn.GetString() : "";
                    if (killPid <= 0) break;
                    var confirmKill = MessageBox.Show(
                        $"¿Confirmas terminar el proceso {killName} (PID {killPid})? Si requiere permisos de administrador, Windows mostrará el diálogo UAC.",
                        "Confirmación Humana — Terminar Proceso",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (confirmKill != DialogResult.Yes) break;

                    bool needsUac = false;
                    try
                    {
                        // Kill(true) ends the whole process tree. Any exception, such as access
                        // denied or a pid that is no longer running, sets needsUac and sends the
                        // same pid to the elevated path.
                        using (var victim = Process.GetProcessById(killPid)) victim.Kill(true);
                        SendToUi(new { type = "remediation_result", ok = true, message = $"Proceso PID {killPid} terminado correctamente." });
                    }
                    catch
                    {
                        needsUac = true;
                    }
                    // When the direct kill succeeded, the elevated path is skipped and the success
                    // reply already sent stands.
                    if (!needsUac) break;

                    var killExec = await RemediationService.ExecuteWithUacAsync(new RemediationPlan { Action = "kill_process", ProcessId = killPid, Motivo = $"Terminar {killName}" });
                    SendToUi(new { type = "remediation_result", ok = killExec.Ok, message = killExec.Message, steps = killExec.Steps });
                    break;
                }

                case "ignore_finding":
                {
                    // This action has no gate. Only a path that exists is recorded in the scan
                    // cache as clean and user-approved, and Flush writes the cache out right away.
                    // The page gets no reply.
                    string? path = doc.RootElement.TryGetProperty("path", out var p) ? p.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        ScanCacheService.Record(path, new FileInfo(path), "user-whitelisted", isClean: true, publisher: "Aprobado por operador");
                        ScanCacheService.Flush();
                    }
                    break;
                }

                case "quarantine_pick":
                    // The chosen file goes through the same confirmation and elevation fallback as
                    // quarantine_path.
                    if (!RequireAuth("Aislar archivos en Cuarentena AES-256")) break;
                    using (var ofd = new OpenFileDialog
                    {
                        Title = "Selecciona archivo a aislar en Cuarentena"
                    })
                    {
                        if (ofd.ShowDialog() == DialogResult.OK)
                            await ConfirmAndQuarantineAsync(ofd.FileName, "Aislado manualmente");
                    }
                    break;

                case "quarantine_path":
                    if (!RequireAuth("Aislar archivos en Cuarentena AES-256")) break;
                    // An absent "motivo" gives the default text. A JSON null gives a null qMotivo,
                    // which becomes "Amenaza" below. A blank path is ignored.
                    string? qPath = doc.RootElement.TryGetProperty("path", out var qp) ? qp.GetString() : null;
                    string? qMotivo = doc.RootElement.TryGetProperty("motivo", out var qm) ? qm.GetString() : "Aislado por CalveNia";
                    if (!string.IsNullOrWhiteSpace(qPath))
                        await ConfirmAndQuarantineAsync(qPath, qMotivo ?? "Amenaza");
                    break;

                case "quarantine_restore":
                {
                    if (!RequireAuth("Restaurar archivos de Cuarentena AES-256 (Nivel Avanzado — Cuenta Gratuita)")) break;
                    string? id = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    // RestoreFile returns the location the file went back to, which the dialog
                    // shows. If the restore throws, the catch-all handler reports it and the list
                    // is not resent.
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        var restored = QuarantineService.RestoreFile(id);
                        SendToUi(new { type = "quarantine_list", items = QuarantineService.ListEntries() });
                        MessageBox.Show($"Archivo restaurado en:\n{restored}", "Rollback Exitoso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    break;
                }

                case "open_report":
                {
                    // The file RunFullAuditAsync writes; before the first audit it is not found and
                    // nothing opens.
                    if (File.Exists(ReportPath))
                        Process.Start(new ProcessStartInfo(ReportPath) { UseShellExecute = true });
                    break;
                }

                case "send_chat":
                {
                    if (!RequireAuth("Usar el Asistente de Ciberseguridad Gemini IA")) break;
                    // Blank messages are dropped. The user's message is appended to the history
                    // before the call, so the cloud sees it both as the message and as the last
                    // history entry. The reply is appended once it arrives.
                    string msg = doc.RootElement.TryGetProperty("message", out var me) ? me.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(msg)) break;
                    string? idToken = await _auth.GetValidIdTokenAsync();
                    _chatHistory.Add(new { role = "usuario", text = msg });
                    var reply = await _cloud.SendChatMessageAsync(msg, _chatHistory, _lastTelemetryContext, _offline, idToken);
                    _chatHistory.Add(new { role = "ia", text = reply.response });
                    SendToUi(new { type = "chat_reply", response = reply.response, detail = reply.detail });
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // A single catch covers every action. The user sees the exception message, and the
            // page gets no reply for the action that failed.
            MessageBox.Show("Error en acción: " + ex.Message, "CalveNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // --- OTA LÓGICA DE ACTUALIZACIÓN ---

    private async Task CheckOtaUpdatesAsync(bool manualRequest)
    {
        // When a newer manifest exists, it is stored for install_update_now, announced to the page
        // and shown in a tray balloon. The download starts on its own only when auto-update is
        // enabled and the manifest is mandatory; otherwise it waits for the user. When there is no
        // update, only manual requests get an answer, so background checks stay silent.
        var result = await AutoUpdateService.CheckForUpdatesAsync(_offline);
        if (result.UpdateAvailable && result.Manifest != null)
        {
            _pendingUpdateManifest = result.Manifest;
            
            SendToUi(new { 
                type = "update_status", 
                hasUpdate = true, 
                currentVersion = result.CurrentVersion,
                latestVersion = result.LatestVersion,
                releaseNotes = result.Manifest.ReleaseNotes, 
                mandatory = result.Manifest.Mandatory,
                message = result.Message
            });

            _trayIcon.ShowBalloonTip(4500, $"Actualización CalveNia v{result.LatestVersion} disponible", 
                AutoUpdateService.IsAutoUpdateEnabled() && result.Manifest.Mandatory ? "Descargando y verificando actualización firmada en segundo plano..." : "Haz clic en 'Actualizar ahora' en la barra superior.", ToolTipIcon.Info);

            // Auto-descarga silenciosa si está activado el piloto automático y es mandatoria
            if (AutoUpdateService.IsAutoUpdateEnabled() && result.Manifest.Mandatory)
            {
                // Awaited here, so a mandatory update blocks this check until the download and
                // launch have finished or failed.
                await DownloadAndApplyOtaAsync(result.Manifest);
            }
        }
        else if (manualRequest)
        {
            // The reply for a manual check that found nothing also carries the service's message,
            // so a failed check is reported the same way.
            SendToUi(new { type = "update_status", hasUpdate = false, currentVersion = result.CurrentVersion, latestVersion = result.LatestVersion, message = result.Message });
        }
    }

    /// <summary>
    /// Downloads and verifies the setup with progress updates, then launches the swap. Only when
    /// the launch succeeds are the services torn down and the process ended. On either failure the
    /// page gets a fallback message and the app keeps running unchanged.
    /// </summary>
    private async Task DownloadAndApplyOtaAsync(UpdateManifest manifest)
    {
        // An initial 2% is reported before the service calls back, so the progress bar moves at
        // once.
        SendToUi(new { type = "update_progress", pct = 2, msg = $"Preparando descarga segura de v{manifest.Version}..." });

        var (downloadOk, downloadMsg, downloadedSetupPath) = await AutoUpdateService.DownloadAndVerifyAsync(manifest, (pct, status) => 
        {
            // The progress callback may run on any thread, and SendToUi marshals it onto the UI
            // thread.
            SendToUi(new { type = "update_progress", pct, msg = status });
        });

        // A failed download or a missing setup path stops here, before the swap, and leaves every
        // service running.
        if (!downloadOk || string.IsNullOrWhiteSpace(downloadedSetupPath))
        {
            SendToUi(new { 
                type = "update_progress", pct = 0, done = true, failed = true, 
                downloadUrl = "https://portal.example/ciberseguridad/", 
                fallbackMessage = $"No fue posible actualizar automáticamente ({downloadMsg}). Por favor descarga la nueva versión desde el portal oficial." 
            });
            return;
        }

        // Lanzar OTA atómico externo: swapping, lanzamiento y muerte de proceso actual inmediata
        var (launchOk, launchMsg) = AutoUpdateService.LaunchAtomicSwapAndRestart(downloadedSetupPath);
        // If the swap could not be launched, the current process stays alive and the page gets the
        // manual download fallback.
        if (!launchOk)
        {
            SendToUi(new { 
                type = "update_progress", pct = 0, done = true, failed = true, 
                downloadUrl = "https://portal.example/ciberseguridad/", 
                fallbackMessage = $"No se pudo aplicar la actualización automática ({launchMsg}). Descarga manualmente la nueva versión." 
            });
            return;
        }

        // Forzar cierre de ventana WebView2, procesos de fondo y de bandeja inmediatamente
        _forceExit = true;
        // Mirrors the tray exit teardown. _forceExit has already been set so that Application.Exit
        // is not cancelled by FormClosing.
        _otaTimer.Stop();
        _shield.Dispose();
        _procMonitor.Dispose();
        _canaryDefense.Dispose();
        _lanCanary.Dispose();
        _browserShield.Dispose();
        _usbShield.Dispose();
        _localAi.Dispose();
        _trayIcon.Visible = false;

        // Proceso muere completamente a los 900ms
        _ = Task.Run(async () => 
        { 
            // Application.Exit below returns straight away and starts closing the forms. The
            // delayed Environment.Exit(0) ends the process 900 ms later whether or not that
            // shutdown has completed.
            await Task.Delay(900); 
            Environment.Exit(0); 
        });
        Application.Exit();
    }

    // --- AYUDA AISLAMIENTO CONTROL CUOTA DE SUSCRIPCIÓN PRO ---

    private async Task<bool> CheckModuleAccessAsync(string moduleKey, string defaultTier, string featureName)
    {
        // A policy rule for the module key overrides the default tier. A disabled rule sends a
        // maintenance notice and denies access. A non-blank Tier is trimmed and lower-cased, so "
        // Basico " becomes "basico" and opens the module to everyone. With no policy entry, the
        // caller's default tier applies.
        string effectiveTier = defaultTier;
        if (_currentPolicy.ModulosExe != null && _currentPolicy.ModulosExe.TryGetValue(moduleKey, out var rule) && rule != null)
        {
            if (!rule.Enabled)
            {
                SendToUi(new { type = "module_maintenance", key = moduleKey, message = $"El módulo '{featureName}' se encuentra temporalmente en mantenimiento programado." });
                return false;
            }
            if (!string.IsNullOrWhiteSpace(rule.Tier))
            {
                effectiveTier = rule.Tier.Trim().ToLowerInvariant();
            }
        }

        // "basico" needs nothing, and "avanzado" needs only a session.
        if (effectiveTier == "basico") return true;
        if (effectiveTier == "avanzado") return RequireAuth(featureName);
        // Every other tier value, "super_avanzado" or an unrecognised string alike, falls through
        // to the paid-plan check.
        return await RequirePaidAuditorPlanAsync(featureName);
    }

    /// <summary>
    /// Synchronous gate. When there is no session it sends auth_required with the caller's reason,
    /// so the page can prompt for sign-in, and the caller simply breaks out of its case.
    /// </summary>
    private bool RequireAuth(string reason)
    {
        if (_auth.IsAuthenticated) return true;
        
        SendToUi(new
        {
            type = "auth_required",
            reason,
            message = "Gratis durante acceso anticipado (posteriormente Plan Pro $99 MXN/mes)"
        });
        return false;
    }

    /// <summary>
    /// The cached paid flag is tried first. A signed-in user without it triggers a subscription
    /// refresh, so a plan bought meanwhile is recognised at once and the page gets the refreshed
    /// auth state. Otherwise paid_plan_required is sent, carrying the sign-in flag, the session
    /// email or "", and the feature name.
    /// </summary>
    private async Task<bool> RequirePaidAuditorPlanAsync(string featureName)
    {
        if (_auth.HasPaidAuditorAccess) return true;

        if (_auth.IsAuthenticated)
        {
            await _auth.SyncSubscriptionStatusAsync(_offline);
            if (_auth.HasPaidAuditorAccess)
            {
                SendToUi(new { type = "auth_result", ok = true, message = "", auth = _auth.GetPublicState() });
                return true;
            }
        }

        SendToUi(new { type = "paid_plan_required", authenticated = _auth.IsAuthenticated, email = _auth.CurrentSession?.Email ?? "", feature = featureName, upsellPrice = 199 });
        return false;
    }

    private async Task ConfirmAndQuarantineAsync(string path, string motivo)
    {
        // A path that does not exist returns silently, before any dialog is shown.
        if (!File.Exists(path)) return;
        var confirm = MessageBox.Show(
            $"¿Confirmas mover este archivo a la Bóveda de Cuarentena AES-256?\n\n{path}\n\nPodrás restaurarlo en 1 clic si es necesario.",
            "Confirmación Humana — Cuarentena",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

        if (confirm != DialogResult.Yes) return;

        // Only UnauthorizedAccessException falls back to an elevated quarantine plan. Any other
        // exception propagates to HandleWebMessageAsync's catch. Both paths resend the quarantine
        // list, in a different order relative to the result.
        try
        {
            QuarantineService.QuarantineFile(path, motivo);
            SendToUi(new { type = "quarantine_list", items = QuarantineService.ListEntries() });
            SendToUi(new { type = "remediation_result", ok = true, message = $"Archivo aislado en Cuarentena AES-256: {path}" });
        }
        catch (UnauthorizedAccessException)
        {
            var result = await RemediationService.ExecuteWithUacAsync(new RemediationPlan { Action = "quarantine_file", FilePath = path, Motivo = motivo });
            SendToUi(new { type = "remediation_result", ok = result.Ok, message = result.Message, steps = result.Steps });
            SendToUi(new { type = "quarantine_list", items = QuarantineService.ListEntries() });
        }
    }

    // --- EVENT HANDLERS DE SEGURIDAD EN TIEMPO REAL ---

    private void HandleRealTimeEvent(RealTimeEvent ev)
    {
        // Every real-time event is forwarded, with its timestamp cut to HH:mm:ss. A tray balloon
        // appears only for "CRITICAL" (error icon) and "WARNING" (warning icon); other levels
        // reach the page alone.
        SendToUi(new
        {
            type = "rt_event",
            time = ev.Timestamp.ToString("HH:mm:ss"),
            level = ev.Nivel,
            archivo = ev.Archivo,
            ruta = ev.Ruta,
            detalle = ev.Detalle
        });

        if (ev.Nivel is "CRITICAL" or "WARNING")
        {
            _trayIcon.ShowBalloonTip(4000, $"CalveNia ({ev.Nivel})", $"{ev.Archivo}: {ev.Detalle}", 
                ev.Nivel == "CRITICAL" ? ToolTipIcon.Error : ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Unlike file events, every process alert raises a balloon, using the warning icon whatever
    /// its level. The MITRE id is both sent separately and appended to the detail.
    /// </summary>
    private void HandleProcessAlert(ProcessCreationAlert ev)
    {
        SendToUi(new
        {
            type = "rt_event",
            time = ev.Timestamp.ToString("HH:mm:ss"),
            level = ev.Nivel,
            mitre = ev.MitreId,
            pid = ev.Pid,
            archivo = $"{ev.ProcessName} (PID {ev.Pid} / PPID {ev.ParentPid})",
            ruta = ev.ExecutablePath,
            detalle = ev.Motivo + $" [{ev.MitreId}]"
        });

        _trayIcon.ShowBalloonTip(4500, $"RENLENO EDR Proceso ({ev.Nivel})", $"{ev.ProcessName}: {ev.Motivo}", ToolTipIcon.Warning);
    }

    /// <summary>
    /// Canary alerts are reported as CRITICAL regardless of their content. The file name comes from
    /// the canary path.
    /// </summary>
    private void HandleCanaryAlert(CanaryAlert ev)
    {
        SendToUi(new
        {
            type = "rt_event",
            time = ev.Timestamp.ToString("HH:mm:ss"),
            level = "CRITICAL",
            archivo = Path.GetFileName(ev.CanaryPath),
            ruta = ev.CanaryPath,
            detalle = ev.Message
        });

        _trayIcon.ShowBalloonTip(6000, "RENLENO ANTI-RANSOMWARE (CANARY)", ev.Message, ToolTipIcon.Error);
    }

    /// <summary>
    /// The event carries no timestamp, so local time at handling is used. The remote address is
    /// sent both as "ruta" and as a separate "ip" field.
    /// </summary>
    private void HandleLanCanaryProbe(string remoteIp, int canaryPort)
    {
        SendToUi(new
        {
            type = "rt_event",
            time = DateTime.Now.ToString("HH:mm:ss"),
            level = "CRITICAL",
            mitre = "T1046",
            archivo = $"Intrusión LAN desde {remoteIp}",
            ruta = remoteIp,
            ip = remoteIp,
            detalle = $"El dispositivo {remoteIp} tocó el Puerto Señuelo ({canaryPort}) de este equipo — Escaneo de red o movimiento lateral detectado."
        });

        _trayIcon.ShowBalloonTip(6000, "ALERTA XDR: Escaneo Intruso en Red Local", 
            $"La IP {remoteIp} intentó conectarse al puerto señuelo {canaryPort}.", ToolTipIcon.Error);
    }

    /// <summary>
    /// The replacement value that was blocked is placed in "ruta". The original value is shown only
    /// in the masked form the event provides.
    /// </summary>
    private void HandleClipboardHijackAlert(string dataType, string originalMasked, string attackerValue)
    {
        SendToUi(new
        {
            type = "rt_event",
            time = DateTime.Now.ToString("HH:mm:ss"),
            level = "CRITICAL",
            mitre = "T1115",
            archivo = $"Secuestro de Portapapeles Bloqueado ({dataType})",
            ruta = attackerValue,
            detalle = $"Un malware intentó cambiar tu {dataType} ({originalMasked}) por '{attackerValue}'. CalveNia restauró tu cuenta legítima a tiempo."
        });

        _trayIcon.ShowBalloonTip(6500, "BLOQUEO ANTI-CLIPBANKER", $"Intentaron cambiar tu {dataType} al copiar. Restauramos tu cuenta original.", ToolTipIcon.Error);
    }

    /// <summary>
    /// Unlike the other handlers, this one marshals itself to the UI thread before building
    /// anything.
    /// </summary>
    private void HandleUsbInsertedAlert(UsbDriveAuditItem usb)
    {
        if (InvokeRequired)
        {
            Invoke(() => HandleUsbInsertedAlert(usb));
            return;
        }

        // Any status other than "LIMPIA" counts as a threat. A drive reported as "LIMPIA" produces
        // an OK event and an info balloon; anything else produces a CRITICAL event with the
        // threats joined by " • ".
        bool hasThreats = usb.Status != "LIMPIA";
        SendToUi(new
        {
            type = "rt_event",
            time = DateTime.Now.ToString("HH:mm:ss"),
            level = hasThreats ? "CRITICAL" : "OK",
            mitre = "T1091",
            archivo = $"Memoria USB {usb.DriveLetter} ({usb.VolumeLabel})",
            ruta = usb.DriveLetter,
            detalle = hasThreats ? $"ALERTA USB: {string.Join(" • ", usb.ThreatsFound)}. Abre 'Escudo USB & Forense' para desinfectarla en 1 clic." : $"Memoria USB ({usb.TotalSizeGb} GB) revisada automáticamente al conectarse: limpia."
        });

        _trayIcon.ShowBalloonTip(5000, hasThreats ? "ALERTA: Virus detectado en USB " + usb.DriveLetter : "Memoria USB " + usb.DriveLetter + " Verificada", 
            hasThreats ? "No abras sus accesos directos. Desinféctala en CalveNia." : "Sin accesos directos falsos ni scripts ocultos.", hasThreats ? ToolTipIcon.Error : ToolTipIcon.Info);
    }

    // --- AUDITORÍA INTEGRAL XDR ---

    private async Task RunFullAuditAsync()
    {
        // The policy is fetched before anything else in the audit, so the scans below, the shield
        // and the module gates all use the fresh one. The page gets the commercial and module
        // settings straight away.
        _currentPolicy = await _cloud.FetchPolicyAsync(_offline);
        _shield.UpdatePolicy(_currentPolicy);

        // Enviar diseño comercial y privilegios de módulos EXE al panel de bloqueo premium HTML
        SendToUi(new
        {
            type = "remote_governance",
            comercial = _currentPolicy.Comercial,
            modulosExe = _currentPolicy.ModulosExe
        });

        SendToUi(new { type = "scan_stage", stage = 1, msg = "Fase 1/3 (Equipo Local): Auditando procesos, sockets de kernel, periféricos, registro y firmas..." });
        // All host checks run together on the thread pool. They are returned as one anonymous
        // object plus the privilege-escalation findings, which are derived from the scheduled
        // tasks collected in the same pass.
        var (hostData, lpeFindings) = await Task.Run(() =>
        {
            var (camUso, camApp) = WindowsAuditService.AuditConsentStore("webcam");
            var (micUso, micApp) = WindowsAuditService.AuditConsentStore("microphone");
            var (upperFilters, suspDrivers) = WindowsAuditService.AuditKeyboardDrivers(_currentPolicy);
            var net = NetworkAuditService.AuditLocalNetwork();
            var runKeys = WindowsAuditService.AuditRunKeys();
            var schedTasks = WindowsAuditService.AuditScheduledTasks();
            var (allProcs, tempProcs, auditedBins) = WindowsAuditService.AuditProcessesAndBinaries(_currentPolicy);
            var hostPosture = ProcessSocketMapper.AuditHostSocketsAndPosture();
            var lpeFindingsLocal = PrivilegeEscalationAuditService.AuditWindowsLpeVectors(schedTasks);
            return (
                new { camUso, camApp, micUso, micApp, upperFilters, suspDrivers, net, runKeys, schedTasks, allProcs, tempProcs, auditedBins, hostPosture },
                lpeFindingsLocal
            );
        });

        var (camUso, micUso) = (hostData.camUso, hostData.micUso);
        var (camApp, micApp) = (hostData.camApp, hostData.micApp);
        var (upperFilters, suspDrivers) = (hostData.upperFilters, hostData.suspDrivers);
        var net = hostData.net;
        var runKeys = hostData.runKeys;
        // Stored for resolve_finding_target, which may be called at any time after this audit.
        _lastRunKeys = runKeys;
        var schedTasks = hostData.schedTasks;
        var (allProcs, tempProcs, auditedBins) = (hostData.allProcs, hostData.tempProcs, hostData.auditedBins);
        var hostPosture = hostData.hostPosture;

        SendToUi(new { type = "scan_stage", stage = 2, msg = $"Fase 2/3 (Red Local LAN): Descubriendo dispositivos activos en {net.IpLocal}, puertos expuestos y ARP Spoofing..." });
        // The canary port is passed to the subnet scan, so the scan knows which local port is the
        // decoy.
        var lanRadar = await LanDiscoveryService.ScanLocalSubnetAsync(net, _lanCanary.ActivePort);

        SendToUi(new { type = "scan_stage", stage = 3, msg = "Fase 3/3 (Espectro Wi-Fi 802.11): Analizando cifrado de antena, Evil Twin BSSID e integridad DNS-over-HTTPS..." });
        var wifiAudit = await WifiSecurityService.AuditWifiAndDnsAsync(net.ServidoresDns, _offline);

        SendToUi(new { type = "scan_stage", stage = 4, msg = "Correlacionando telemetría de los 3 anillos (Host + LAN + Wi-Fi) con motor táctico..." });

        // Each condition deducts a fixed amount once, and the result is floored at 0: drivers 35,
        // firewall off 15, temp processes 20, flagged binaries 30, suspicious sockets 25, ARP
        // spoofing 35, evil twin or DNS hijack 35, insecure Wi-Fi encryption 20. For example,
        // firewall off plus temp processes gives 100 − 15 − 20 = 65. All eight together deduct
        // 215, which floors to 0.
        int localScore = Math.Max(0, 100 - (suspDrivers.Count > 0 ? 35 : 0) - (!net.FirewallActivo ? 15 : 0) - 
            (tempProcs.Count > 0 ? 20 : 0) - (auditedBins.Any(b => b.Alerta) ? 30 : 0) - 
            (hostPosture.SuspiciousSockets.Count > 0 ? 25 : 0) - 
            (lanRadar.ArpSpoofingDetected ? 35 : 0) - 
            (wifiAudit.EvilTwinSuspected || wifiAudit.DnsHijackSuspected ? 35 : 0) - 
            (!wifiAudit.EncryptionSecure ? 20 : 0));

        // This replaces any module report held in the chat context. The same object is sent for
        // the cloud verdict and written into the report file.
        _lastTelemetryContext = new
        {
            implantado = true,
            platform = "windows",
            agentVersion = "8.0.0-xdr-3rings",
            timestampUtc = DateTime.UtcNow.ToString("O"),
            device = Environment.MachineName,
            os = Environment.OSVersion.VersionString,
            shield = new
            {
                mode = _procMonitor.Mode,
                canariesDeployed = _canaryDefense.DeployedCanaries.Count,
                portCanario = _lanCanary.ActivePort,
                aiModel = _localAi.IsOnnxModelLoaded ? "onnx-runtime" : "local-pe-heuristic",
                cacheVerCrypto = "AES-256-CBC",
                mcpServer = "stdio (--mcp)"
            },
            hostSystemPosture = new
            {
                uacEnabled = hostPosture.UacEnabled,
                defenderRunning = hostPosture.DefenderRunning,
                smbV1Disabled = hostPosture.SmbV1Disabled,
                socketasSospechosos = hostPosture.SuspiciousSockets
            },
            peripherals = new
            {
                webcam = new { enUso = camUso, app = camApp },
                microfono = new { enUso = micUso, app = micApp },
                teclado = new { upperFilters, suspDrivers }
            },
            lanRadar = new
            {
                localIp = net.IpLocal,
                subnetPrefix = lanRadar.SubnetPrefix,
                gateway = net.Gateway,
                dnsServers = net.ServidoresDns,
                firewallActivo = net.FirewallActivo,
                firewallDetalle = net.FirewallDetalle,
                hostsDescubiertos = lanRadar.HostsDiscovered,
                arpSpoofingActivo = lanRadar.ArpSpoofingDetected,
                lanAlertas = lanRadar.Alerts
            },
            wifiSecurity = new
            {
                conectadoWifi = wifiAudit.Connected,
                ssid = wifiAudit.Ssid,
                bssid = wifiAudit.Bssid,
                fabricanteRouter = wifiAudit.RouterVendor,
                autenticacion = wifiAudit.Authentication,
                cifrado = wifiAudit.Cipher,
                senalWifi = wifiAudit.SignalPercent,
                evilTwinActivo = wifiAudit.EvilTwinSuspected,
                dnsHijackActivo = wifiAudit.DnsHijackSuspected,
                wifiAlertas = wifiAudit.Alerts
            },
            network = net.PuertosTcpEscuchando.Select(p => new { port = p }).ToList(),
            system = new
            {
                suspiciousProcesses = tempProcs,
                runKeys = runKeys.Concat(schedTasks).ToList()
            },
            binaryIntegrity = new
            {
                filesAudited = auditedBins.Count,
                detailList = auditedBins
            }
        };

        // The local score goes along with the telemetry. The verdict that comes back is then
        // merged with the local findings below.
        var verdict = await _cloud.SendTelemetryForVerdictAsync(_lastTelemetryContext, _offline, localScore);

        var localFindings = new List<AiFinding>();
        // Each suspicious socket becomes a HIGH finding, with an id built from its pid.
        foreach (var sock in hostPosture.SuspiciousSockets)
        {
            localFindings.Add(new AiFinding { Id = $"HOST-SOCK-{sock.Pid}", Nivel = "HIGH", MitreId = "T1071", Titulo = $"Conexión sospechosa en proceso {sock.ProcessName} (PID {sock.Pid})", Remediacion = sock.Reason });
        }
        foreach (var f in lpeFindings)
        {
            localFindings.Add(new AiFinding
            {
                Id = f.Id,
                Nivel = f.Nivel,
                MitreId = f.MitreId,
                Titulo = f.Vector,
                Remediacion = f.Detalle,
                PowerShellFix = f.PowerShellFix
            });
        }
        // LAN alerts are keyed by their target IP and Wi-Fi alerts by their MITRE id. Their level,
        // title and detail are copied as they are.
        foreach (var alert in lanRadar.Alerts)
        {
            localFindings.Add(new AiFinding { Id = $"LAN-{alert.IpObjetivo}", Nivel = alert.Nivel, MitreId = alert.MitreId, Titulo = alert.Titulo, Remediacion = alert.Detalle });
        }
        foreach (var alert in wifiAudit.Alerts)
        {
            localFindings.Add(new AiFinding { Id = $"WIFI-{alert.MitreId}", Nivel = alert.Nivel, MitreId = alert.MitreId, Titulo = alert.Titulo, Remediacion = alert.Detalle });
        }

        // Local findings are placed ahead of the cloud's, the score becomes the lower of the two,
        // and the risk is raised: any local CRITICAL makes it CRITICAL, and otherwise a local HIGH
        // lifts NONE, LOW or MEDIUM to HIGH. For example, cloud MEDIUM at 80 plus a local HIGH
        // with a local score of 55 gives HIGH at 55. With no local findings the cloud score stands
        // as it is.
        if (localFindings.Count > 0)
        {
            verdict.Hallazgos = [.. localFindings.Concat(verdict.Hallazgos ?? [])];
            verdict.Score = Math.Min(verdict.Score, localScore);
            if (localFindings.Any(f => f.Nivel == "CRITICAL")) verdict.RiskLevel = "CRITICAL";
            else if (localFindings.Any(f => f.Nivel == "HIGH") && verdict.RiskLevel is "NONE" or "LOW" or "MEDIUM") verdict.RiskLevel = "HIGH";
        }

        // Filtrar hallazgos en lista blanca/exclusiones activas
        verdict.Hallazgos = (verdict.Hallazgos ?? []).Where(h => !RemediationService.IsExcluded(h.Titulo)).ToList();

        // open_report opens the same file. The report is overwritten on every audit and uses
        // PascalCase names, unlike the camelCase JSON sent to the page.
        Directory.CreateDirectory(Path.GetDirectoryName(ReportPath)!);
        string json = JsonSerializer.Serialize(new { telemetry = _lastTelemetryContext, verdict }, new JsonSerializerOptions { WriteIndented = true });
        // The report is written before scan_result is sent, so open_report finds the file from
        // this audit once the page has its result.
        await File.WriteAllTextAsync(ReportPath, json);

        // The summary condenses each ring into one line. filterWatch is "ALERTA" when the camera
        // or microphone is in use or a suspicious keyboard driver was found. Run keys are tagged
        // HKLM when their location contains "HKLM" and HKCU otherwise, followed by the scheduled
        // tasks.
        SendToUi(new
        {
            type = "scan_result",
            status = _currentPolicy,
            verdict = verdict,
            summary = new
            {
                filterWatch = camUso || micUso || suspDrivers.Count > 0 ? "ALERTA" : "PROTEGIDOS",
                wifiNetwork = $"{lanRadar.HostsDiscovered} equipos LAN • {(net.FirewallActivo ? "FW ON" : "FW OFF")}",
                processHints = $"{allProcs.Count} proc / {hostPosture.ActiveSockets.Count} sockets",
                localSecurity = wifiAudit.Connected ? $"{wifiAudit.Ssid} ({wifiAudit.SignalPercent}%)" : "Ethernet / Sin Wi-Fi"
            },
            hostPosture,
            lanRadar,
            wifiAudit,
            networkDetails = new
            {
                ipLocal = net.IpLocal,
                gateway = net.Gateway,
                dnsServers = net.ServidoresDns,
                firewallDetalle = net.FirewallDetalle,
                puertos = net.PuertosTcpEscuchando.Select(p => new 
                { 
                    puerto = p, 
                    servicio = KnownPortLabels.TryGetValue(p, out var label) ? label : "Servicio local / aplicación" 
                }),
                arpDevices = net.DispositivosArp
            },
            persistence = runKeys.Select(r => new { estado = "Registro " + (r.Ubicacion.Contains("HKLM") ? "HKLM" : "HKCU"), proceso = r.Nombre, detalle = r.Valor })
                .Concat(schedTasks.Select(t => new { estado = "Tarea Programada", proceso = t.Nombre, detalle = t.Valor }))
        });
    }

    /// <summary>
    /// In LocalApplicationData\CalveNia, writable whatever the working directory (a start at
    /// sign-in runs in a system folder).
    /// </summary>
    private static readonly string ReportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia", "renleno-report.json");

    /// <summary>
    /// Labels for common listening ports shown in networkDetails. Any port not listed here is shown
    /// with the generic "Servicio local / aplicación" label.
    /// </summary>
    private static readonly Dictionary<int, string> KnownPortLabels = new()
    {
        {21,"FTP (Transferencia sin cifrar)"},{22,"SSH (Acceso remoto seguro)"},{80,"HTTP (Servidor Web)"},
        {135,"RPC de Windows"},{139,"NetBIOS / Red local"},{443,"HTTPS (Servidor Web seguro)"},
        {445,"SMB (Carpetas compartidas Windows)"},{1433,"SQL Server"},{3306,"MySQL / MariaDB"},
        {3389,"Escritorio Remoto (RDP)"},{5432,"PostgreSQL"},{5900,"VNC (Control remoto)"},
        {8080,"HTTP Alterno / Proxy"}
    };
}
