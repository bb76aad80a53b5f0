using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using CalveNia.Services;
using Xunit;

namespace CalveNia.Tests;

/// <summary>labweb.py on 192.168.77.21 and one window signed in through the page on a new, unpaid account.</summary>
public sealed class PageServicesLab : IDisposable
{
    private readonly Process _web;
    private readonly Lazy<WindowHarness> _win;
    internal WindowHarness Win => _win.Value;

    public PageServicesLab()
    {
        Lab.Require();
        string d = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvenia-web")).FullName;
        // The sites' names on the lab's hosts file, in a copy bound over it in this run's own mount namespace:
        // another stubs/lab/run start rewrites the shared file.
        File.WriteAllText($"{d}/hosts", File.ReadAllText("/etc/hosts") + "192.168.77.21 promo-bbva.top bbva-seguridad-mx.top tienda.lab\n");
        Process.Start("mount", $"--bind {d}/hosts /etc/hosts")!.WaitForExit();
        Process.Start("bash", $"-c \"openssl req -newkey rsa:2048 -nodes -subj /CN=tienda.lab -keyout {d}/key.pem -out {d}/req.csr && openssl x509 -req -in {d}/req.csr " +
            $"-CA {Lab.Dir}/ca/ca.crt -CAkey {Lab.Dir}/ca/ca.key -set_serial {Environment.TickCount & 0xffffff} -extfile <(echo subjectAltName=DNS:tienda.lab) -out {d}/cert.pem\" 2>/dev/null")!.WaitForExit();
        _web = Process.Start(new ProcessStartInfo(Path.Combine(Lab.Repo, "stubs/lab/lan"), $"python3 {Lab.Repo}/tests/CalveNia.Tests/labweb.py 192.168.77.21 {d}/cert.pem {d}/key.pem") { UseShellExecute = false })!;
        for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(200))
            try { using var c = new TcpClient("192.168.77.21", 443); break; }
            catch (SocketException) when (DateTime.UtcNow < until) { }
        _win = new(() =>
        {
            var win = new WindowHarness();
            win.Post(new { action = "auth_register", email = $"web-{Guid.NewGuid():N}@mail.example", password = "clave-segura-1" });
            Assert.True(win.WaitFor("auth_result").GetProperty("ok").GetBoolean());
            return win;
        });
    }


    public void Dispose()
    {
        if (_win.IsValueCreated) _win.Value.Dispose();
        _web.Kill();
    }
}

/// <summary>Page actions of the web, mail and document services in the real window; paid ones stop at the gate and their services are called directly.</summary>
public class PageServicesTests(PageServicesLab lab) : IClassFixture<PageServicesLab>
{
    private WindowHarness Win => lab.Win;

    private JsonElement Send(string reply, object message)
    {
        Win.Post(message);
        return Win.WaitFor(reply);
    }

    private static string V(JsonElement e, string property) => e.GetProperty(property).ToString();

    private static string[] Texts(JsonElement e, string list, string? property = null) =>
        e.GetProperty(list).EnumerateArray().Select(x => property == null ? x.ToString() : V(x, property)).ToArray();

    [Fact]
    public async Task PhishingLink_FollowsTheRedirectToTheLookAlikeBankLogin_AtMostEightHops()
    {
        var data = Send("phishing_link_result", new { action = "inspect_phishing_link", url = "http://promo-bbva.top/?id=4471" }).GetProperty("data");
        Assert.Equal(["http://promo-bbva.top/?id=4471", "http://bbva-seguridad-mx.top/acceso"], Texts(data, "redirectChain"));
        Assert.Equal(("PELIGROSO", "100"), (V(data, "verdict"), V(data, "riskScore")));
        Assert.Equal(["Conexión Sin Cifrar", "Terminación de Dominio Riesgosa", "Suplantación de Identidad (Phishing)", "Formulario Captura de Contraseñas"],
            Texts(data, "indicators", "category"));

        var endless = await PhishingAndBreachService.InspectSuspiciousLinkAsync("http://tienda.lab/hop/0");
        Assert.Equal((9, "http://tienda.lab/hop/8"), (endless.RedirectChain.Count, endless.FinalUrl));
        // "sat" inside another word is no mention of the SAT; a link that cannot be reached is not verified.
        var word = await PhishingAndBreachService.InspectSuspiciousLinkAsync("http://tienda.lab/satisfaccion");
        Assert.Equal("PRECAUCIÓN: Conexión Sin Cifrar", word.Verdict + ": " + string.Join(", ", word.Indicators.Select(i => i.Category)));
        Assert.Equal("PRECAUCIÓN", (await PhishingAndBreachService.InspectSuspiciousLinkAsync("https://caido.lab/")).Verdict);
        // Microsoft's own sign-in host is one of its official domains.
        var signIn = await PhishingAndBreachService.InspectSuspiciousLinkAsync("https://login.microsoftonline.com/");
        Assert.DoesNotContain(signIn.Indicators, i => i.Category == "Suplantación de Identidad (Phishing)");
    }

    [Fact]
    public async Task LeakedPasswordFromTheRange_EmailBehindThePaidGate_SpfAndDmarcFromDoh()
    {
        int leaks = File.ReadLines(Path.Combine(Lab.Data, "leaked-passwords.txt")).Count(l => l.Trim() == "qwerty123");
        var leaked = Send("password_pwned_result", new { action = "check_password_pwned", password = "qwerty123" }).GetProperty("data");
        Assert.Equal(($"{leaks}", "True"), (V(leaked, "leakCount"), V(leaked, "compromisedOrWeak")));
        var unique = Send("password_pwned_result", new { action = "check_password_pwned", password = "Frase-Única-" + Guid.NewGuid() }).GetProperty("data");
        Assert.Equal(("0", "False"), (V(unique, "leakCount"), V(unique, "compromisedOrWeak")));

        var gate = Send("paid_plan_required", new { action = "check_email_security", email = "contacto@mail.example" });
        Assert.Equal(("True", "Escudo Anti-Suplantación de Correo Empresarial (SPF / DMARC)"), (V(gate, "authenticated"), V(gate, "feature")));
        var signed = await PhishingAndBreachService.AuditEmailDomainAndExposureAsync("contacto@mail.example");
        Assert.Equal((true, true, false), (signed.HasSpf, signed.HasDmarc, signed.CompromisedOrWeak));
        var bare = await PhishingAndBreachService.AuditEmailDomainAndExposureAsync("ventas@tienda.lab");
        Assert.Equal((false, false, true), (bare.HasSpf, bare.HasDmarc, bare.CompromisedOrWeak));
        // A DNS query that fails (here the resolver refuses the empty name) says so, and marks nothing weak.
        var failed = await PhishingAndBreachService.AuditEmailDomainAndExposureAsync("ventas@");
        Assert.Equal((false, false), (failed.Ok, failed.CompromisedOrWeak));
    }

    [Fact]
    public async Task WebsiteAudit_BehindThePaidGate_FindsTheShopsMissingHeaders()
    {
        Assert.Equal("Analizador de Sitios Web", V(Send("paid_plan_required", new { action = "audit_website", url = "tienda.lab" }), "feature"));

        var report = await WebSiteAuditorService.AuditWebsiteAsync("tienda.lab");
        Assert.Equal((200, true, "CalveNia Lab CA", false), (report.StatusCode, report.TlsValid, report.TlsIssuer, report.RedirectsHttpToHttps));
        Assert.Equal(["Strict-Transport-Security", "Content-Security-Policy", "X-Frame-Options", "X-Content-Type-Options", "Referrer-Policy", "Permissions-Policy"],
            report.Headers.Where(h => h.Status == "FALTA").Select(h => h.Header));
        Assert.Contains(report.Findings, f => f.Category == "Contenido Mixto (Mixed Content)");
        // 100 - 12 (http:// not redirected) - 8-12-8-6-4-4 (headers) - 6 (Python/3.x banner) - 6-8 (sessionid cookie) - 15 (mixed content)
        Assert.Equal(11, report.Score);
    }

    [Fact]
    public void DocumentPick_MacroDocm_JavaScriptPdf_CleanDocx()
    {
        string Doc(string name, params string[] entries)
        {
            string path = Path.Combine(Win.WorkDir, name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var entry in entries)
                using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write("<w:document><w:body>Minuta</w:body></w:document>");
            return path;
        }
        JsonElement Pick(string path)
        {
            Win.Post(new { action = "inspect_document_pick" });
            WindowHarness.Answer("Analizar Documento", path);
            return Win.WaitFor("document_scan_result").GetProperty("data");
        }
        var macro = Pick(Doc("factura.docm", "word/document.xml", "word/vbaProject.bin"));
        Assert.Equal(("HIGH", "Macro VBA compilada detectada dentro del contenedor (word/vbaProject.bin)"), (V(macro, "riskLevel"), Texts(macro, "structuralIndicators").Single()));
        string pdf = Path.Combine(Win.WorkDir, "aviso.pdf");
        File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj << /S /JavaScript /JS (app.alert(1);) >> endobj\n%%EOF\n");
        var script = Pick(pdf);
        Assert.Equal("HIGH", V(script, "riskLevel"));
        Assert.Equal(["Objeto PDF activo detectado: /JS", "Objeto PDF activo detectado: /JavaScript"], Texts(script, "structuralIndicators"));
        var clean = Pick(Doc("minuta.docx", "word/document.xml"));
        Assert.Equal(("NONE", "[]"), (V(clean, "riskLevel"), V(clean, "structuralIndicators")));

        // Word writes Target before TargetMode; a container that cannot be read is not called clean.
        string template = Path.Combine(Win.WorkDir, "plantilla.docx");
        using (var zip = ZipFile.Open(template, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("word/_rels/settings.xml.rels").Open()))
            w.Write("<Relationships><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/attachedTemplate\" " +
                "Target=\"http://plantillas.example/t.dotm\" TargetMode=\"External\"/></Relationships>");
        Assert.Contains("Inyección de plantilla remota externa (Remote Template Injection) en .rels", DocumentShieldService.InspectDocument(template).StructuralIndicators);
        string broken = Path.Combine(Win.WorkDir, "roto.docx");
        File.WriteAllText(broken, "no es un contenedor");
        Assert.Equal("MEDIUM", DocumentShieldService.InspectDocument(broken).RiskLevel);
    }

    [Fact]
    public void CopyToClipboard_AndSavePromptAsMarkdown()
    {
        Send("clipboard_copied", new { action = "copy_text_clipboard", text = "curl -I https://tienda.lab" });
        using (var xclip = Process.Start(new ProcessStartInfo("xclip", "-o -selection clipboard") { UseShellExecute = false, RedirectStandardOutput = true })!)
            Assert.Equal("curl -I https://tienda.lab", xclip.StandardOutput.ReadToEnd());

        string target = Path.Combine(Win.WorkDir, "prompt-tienda.md");
        Win.Post(new { action = "save_prompt_markdown", content = "# Corrige las cabeceras" });
        WindowHarness.Answer("Guardar Prompt", target);
        Assert.Equal(target, V(Win.WaitFor("prompt_saved"), "path"));
        Assert.Equal([0xEF, 0xBB, 0xBF, (byte)'#'], File.ReadAllBytes(target).Take(4));
    }

    [Fact]
    public void PrintableReport_BehindThePaidGate_WritesTheEscapedCertificate()
    {
        Assert.Equal("Exportación de Dictamen Ejecutivo Imprimible / PDF", V(Send("paid_plan_required", new { action = "export_printable_report", score = 42 }), "feature"));

        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia", "Dictamenes");
        var before = Directory.Exists(dir) ? Directory.GetFiles(dir) : [];
        var rows = new List<CertificateRow> { new() { Severity = "CRITICAL", Area = "Web", Finding = "<script>x</script> sin CSP" } };
        // Written, then opened through the shell, which Mono 6.8 cannot do for a document.
        Assert.Throws<Win32Exception>(() => ExecutiveReportService.GenerateAndOpenPrintableCertificate("Dictamen", "tienda.lab", 42, "Faltan cabeceras", rows));
        string html = File.ReadAllText(Assert.Single(Directory.GetFiles(dir).Except(before)));
        Assert.Contains("42/100", html);
        Assert.Contains("REQUIERE ATENCI&#211;N PRIORITARIA", html);
        Assert.Contains("&lt;script&gt;x&lt;/script&gt; sin CSP", html);
    }

    [Fact]
    public void ShellOpens_FailUnderMono_AndOtherUrlsAreDropped()
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Win.Home, ".local/share/CalveNia")).FullName, "renleno-report.json"), "{}");
        // Each reaches Process.Start, whose Win32Exception MainForm shows as "Error en acción".
        foreach (var message in new object[] { new { action = "open_report" }, new { action = "open_appdata_folder" }, new { action = "open_external_url", url = "https://portal.example/ciberseguridad/" } })
        {
            Win.Post(message);
            WindowHarness.Answer("^CalveNia$");
        }
        Win.Post(new { action = "open_external_url", url = "http://portal.example/ciberseguridad/" });
        Send("clipboard_copied", new { action = "copy_text_clipboard", text = "tras los enlaces" });
        Assert.Throws<TimeoutException>(() => WindowHarness.Answer("^CalveNia$", seconds: 3));
    }

    [Fact]
    public void StartupWithWindows_WritesAndRemovesTheHkcuRunValue()
    {
        string values = Path.Combine(Win.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        var on = Send("startup_windows_result", new { action = "set_startup_windows", enabled = true });
        Assert.Equal(("True", "True"), (V(on, "ok"), V(on, "enabled")));
        Assert.Contains($"&quot;{ProgramRunner.ExePath}&quot; --minimized", File.ReadAllText(values));
        var off = Send("startup_windows_result", new { action = "set_startup_windows", enabled = false });
        Assert.Equal(("True", "False"), (V(off, "ok"), V(off, "enabled")));
        Assert.DoesNotContain("CalveNia", File.ReadAllText(values));
    }

    [Fact]
    public void ExplainFindingAndChat_AreAnsweredFromWhatWasSent()
    {
        var finding = new { id = "CLOUD-RUN-Updater", nivel = "HIGH", mitreId = "T1547.001", titulo = "Persistencia sospechosa: Updater" };
        var explained = Send("finding_ai_reply", new { action = "explain_finding", finding });
        Assert.Equal("nube-laboratorio-heuristico", V(explained, "detail"));
        Assert.Contains("Persistencia sospechosa: Updater", V(explained, "response"));

        var chat = Send("chat_reply", new { action = "send_chat", message = "¿Mi red Wi-Fi es segura?" });
        Assert.Contains("¿Mi red Wi-Fi es segura?", V(chat, "response"));
    }
}
