using System.Text.Json;
using CalveNia.Core;
using CalveNia.Models;
using CalveNia.Services;

namespace CalveNia.Mcp;

/// <summary>
/// Servidor Local MCP (Model Context Protocol) de CalveNia.
/// Implementa JSON-RPC 2.0 vía stdin/stdout.
/// Exponiendo Recursos <c>renleno://*</c> de telemetría en vivo y Herramientas de Defensa Activa.
/// Integra Salvaguarda Owner estricta para desplegar escudos Shirudo en caliente.
/// </summary>
public static class RenlenoMcpServer
{
    public static async Task<int> RunStdioAsync()
    {
        using var reader = new StreamReader(Console.OpenStandardInput());
        using var writer = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };

        string? line;
        while ((line = await reader.ReadLineAsync()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            object? id = null;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;

                var method = root.TryGetProperty("method", out var m) ? m.GetString() : null;
                if (!root.TryGetProperty("id", out var idElem)) continue;
                id = idElem.ValueKind == JsonValueKind.Number ? (object)idElem.GetInt64() : idElem.GetString();

                var response = await HandleRequestAsync(method ?? "", root, id);
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonOpts));
            }
            catch (Exception ex)
            {
                var error = new { jsonrpc = "2.0", id, error = new { code = -32603, message = ex.Message } };
                await writer.WriteLineAsync(JsonSerializer.Serialize(error, JsonOpts));
            }
        }
        return 0;
    }

    private static async Task<object> HandleRequestAsync(string method, JsonElement root, object? id)
    {
        switch (method)
        {
            case "initialize":
                return Ok(id, new
                {
                    protocolVersion = "2024-11-05",
                    capabilities = new { resources = new { subscribe = false, listChanged = false }, tools = new { listChanged = false } },
                    serverInfo = new { name = "calvenia-mcp", version = "9.0.0" }
                });

            case "resources/list":
                return Ok(id, new
                {
                    resources = new object[]
                    {
                        new { uri = "renleno://telemetry/latest", name = "Última Telemetría XDR de 3 Anillos y Score", mimeType = "application/json" },
                        new { uri = "renleno://quarantine/list", name = "Archivos Aislados en Cuarentena (.gquar)", mimeType = "application/json" },
                        new { uri = "renleno://network/connections", name = "Puertos TCP Abiertos y Tabla ARP Local", mimeType = "application/json" },
                        new { uri = "renleno://host/sockets", name = "Mapeo Kernel PID <-> Socket TCP y Postura Windows", mimeType = "application/json" },
                        new { uri = "renleno://wifi/spectrum", name = "Auditoría Espectro Wi-Fi 802.11, Evil Twin y DoH", mimeType = "application/json" },
                        new { uri = "renleno://shirudo/shields", name = "Escudos Dinámicos RenlenoShirudo en Caliente", mimeType = "application/json" }
                    }
                });

            case "resources/read":
                var uri = root.GetProperty("params").GetProperty("uri").GetString() ?? "";
                var resData = ReadResource(uri);
                return Ok(id, new
                {
                    contents = new[]
                    {
                        new { uri, mimeType = "application/json", text = resData }
                    }
                });

            case "tools/list":
                return Ok(id, new
                {
                    tools = new object[]
                    {
                        new
                        {
                            name = "inspect_process",
                            description = "Inspecciona un proceso por PID: ruta, línea de comandos, SHA-256, firma digital y entropía.",
                            inputSchema = new { type = "object", properties = new { pid = new { type = "integer" } }, required = new[] { "pid" } }
                        },
                        new
                        {
                            name = "scan_target_path",
                            description = "Ejecuta el motor de análisis estático (8 familias + entropía + firmas) sobre un archivo o carpeta.",
                            inputSchema = new { type = "object", properties = new { path = new { type = "string" } }, required = new[] { "path" } }
                        },
                        new
                        {
                            name = "analyze_command_line",
                            description = "Decodifica PowerShell Base64 y contrasta un comando contra LOLBins y MITRE ATT&CK.",
                            inputSchema = new { type = "object", properties = new { command = new { type = "string" } }, required = new[] { "command" } }
                        },
                        new
                        {
                            name = "scan_lan_host",
                            description = "Ejecuta inspección profunda defensiva de puertos sobre una IP de la red local autorizada.",
                            inputSchema = new { type = "object", properties = new { ip = new { type = "string" } }, required = new[] { "ip" } }
                        },
                        new
                        {
                            name = "inspect_document_security",
                            description = "Desarma localmente un documento (.pdf, .docx, .xlsx, .pptx, .docm, .lnk) buscando macros, Follina, /JS y phishing sin subir texto privado.",
                            inputSchema = new { type = "object", properties = new { path = new { type = "string" } }, required = new[] { "path" } }
                        },
                        new
                        {
                            name = "audit_windows_lpe",
                            description = "Busca vectores de Escalada de Privilegios Local (LPE) en Windows: Unquoted Service Paths, ACLs débiles en servicios SYSTEM y AlwaysInstallElevated.",
                            inputSchema = new { type = "object", properties = new { } }
                        },
                        new
                        {
                            name = "deploy_shirudo_shield",
                            description = "Crea y firma un escudo dinámico RenlenoShirudo para bloquear exploits en caliente sin reiniciar servicios. Exige ownerVerified=true y el PIN del propietario (ownerPin) o su contraseña de Windows en el diálogo del equipo.",
                            inputSchema = new
                            {
                                type = "object",
                                properties = new
                                {
                                    name = new { type = "string" },
                                    description = new { type = "string" },
                                    parentProcesses = new { type = "array", items = new { type = "string" } },
                                    blockedChildren = new { type = "array", items = new { type = "string" } },
                                    ownerVerified = new { type = "boolean" },
                                    ownerPin = new { type = "string" }
                                },
                                required = new[] { "name", "parentProcesses", "blockedChildren", "ownerVerified" }
                            }
                        },
                        new
                        {
                            name = "run_owner_powershell",
                            description = "Ejecuta un comando defensivo en la Consola PowerShell Gobernada de RENLENO tras pasar guardrails. Exige ownerVerified=true y el PIN del propietario (ownerPin) o su contraseña de Windows en el diálogo del equipo.",
                            inputSchema = new
                            {
                                type = "object",
                                properties = new
                                {
                                    command = new { type = "string" },
                                    elevateUac = new { type = "boolean" },
                                    ownerVerified = new { type = "boolean" },
                                    ownerPin = new { type = "string" }
                                },
                                required = new[] { "command", "ownerVerified" }
                            }
                        },
                        new
                        {
                            name = "quarantine_or_kill",
                            description = "Aísla un archivo en cuarentena cifrada o termina/suspende un proceso. Exige userConfirmed=true.",
                            inputSchema = new
                            {
                                type = "object",
                                properties = new
                                {
                                    action = new { type = "string", @enum = new[] { "quarantine", "kill", "suspend" } },
                                    target = new { type = "string" },
                                    userConfirmed = new { type = "boolean" }
                                },
                                required = new[] { "action", "target", "userConfirmed" }
                            }
                        }
                    }
                });

            case "tools/call":
                var callParams = root.GetProperty("params");
                var toolName = callParams.GetProperty("name").GetString() ?? "";
                var argsVal = callParams.TryGetProperty("arguments", out var av) ? av : default;
                var toolResult = await ExecuteToolAsync(toolName, argsVal);
                return Ok(id, new
                {
                    content = new object[]
                    {
                        new { type = "text", text = JsonSerializer.Serialize(toolResult, new JsonSerializerOptions { WriteIndented = true }) }
                    }
                });

            default:
                return new { jsonrpc = "2.0", id, error = new { code = -32601, message = "Método no soportado: " + method } };
        }
    }

    private static string ReadResource(string uri)
    {
        switch (uri)
        {
            case "renleno://telemetry/latest":
                if (File.Exists("renleno-report.json")) return File.ReadAllText("renleno-report.json");
                return JsonSerializer.Serialize(new { error = "sin_reporte_previo" });
            case "renleno://quarantine/list":
                return JsonSerializer.Serialize(QuarantineService.ListEntries());
            case "renleno://network/connections":
                return JsonSerializer.Serialize(NetworkAuditService.AuditLocalNetwork());
            case "renleno://host/sockets":
                return JsonSerializer.Serialize(ProcessSocketMapper.AuditHostSocketsAndPosture());
            case "renleno://wifi/spectrum":
                return JsonSerializer.Serialize(WifiSecurityService.AuditWifiAndDnsAsync(new List<string>(), false).GetAwaiter().GetResult());
            case "renleno://shirudo/shields":
                return JsonSerializer.Serialize(ShirudoWindowsService.GetShields());
            default:
                return JsonSerializer.Serialize(new { error = "Recurso desconocido: " + uri });
        }
    }

    private static async Task<object> ExecuteToolAsync(string name, JsonElement args)
    {
        var policy = new CloudPolicy();
        switch (name)
        {
            case "inspect_process":
                var pid = args.GetProperty("pid").GetInt32();
                var (path, cmdLine, parentPid) = ProcessMonitorService.QueryProcessDetails(pid);
                if (string.IsNullOrEmpty(path))
                {
                    try { path = System.Diagnostics.Process.GetProcessById(pid).MainModule?.FileName ?? ""; } catch { }
                }
                var audit = !string.IsNullOrEmpty(path) && File.Exists(path)
                    ? WindowsAuditService.AnalyzeBinary(pid, path, policy) : null;
                var (isSigned, signer) = !string.IsNullOrEmpty(path) && File.Exists(path)
                    ? ScanCacheService.CheckDigitalSignature(path) : (false, null as string);
                var cmdAnalysis = ProcessMonitorService.AnalyzeCommandLine(cmdLine);
                return new { pid, parentPid, path, commandLine = cmdLine, signature = new { isSigned, signer }, audit, analysis = cmdAnalysis };

            case "scan_target_path":
                var targetPath = args.GetProperty("path").GetString() ?? "";
                if (File.Exists(targetPath))
                {
                    var fileAudit = WindowsAuditService.AnalyzeBinary(0, targetPath, policy);
                    var (sig, sigName) = ScanCacheService.CheckDigitalSignature(targetPath);
                    using var classifier = new OnnxThreatClassifier(null);
                    var tc = classifier.Classify(new StaticPeFeatures
                    {
                        FileSizeKb = new FileInfo(targetPath).Length / 1024f,
                        ShannonEntropy = (float)fileAudit.Entropia,
                        SuspiciousStringHits = fileAudit.CoincidenciasStrings.Count,
                        IsSignedTrusted = sig ? 1.0f : 0.0f,
                        IsVolatilePath = targetPath.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase) ? 1.0f : 0.0f
                    });
                    return new { mode = "file", path = targetPath, signed = sig, signer = sigName, audit = fileAudit, tc };
                }
                else if (Directory.Exists(targetPath))
                {
                    var (scanned, _, files) = await ThreatDatabaseService.ScanDirectoryAsync(targetPath, policy);
                    return new { mode = "directory", path = targetPath, scannedFiles = scanned, suspiciousCount = files.Count, findings = files };
                }
                return new { error = "Ruta no encontrada: " + targetPath };

            case "analyze_command_line":
                return ProcessMonitorService.AnalyzeCommandLine(args.GetProperty("command").GetString() ?? "");

            case "scan_lan_host":
                return await LanDiscoveryService.DeepInspectHostAsync(args.GetProperty("ip").GetString() ?? "");

            case "inspect_document_security":
                return DocumentShieldService.InspectDocument(args.GetProperty("path").GetString() ?? "");

            case "audit_windows_lpe":
                {
                    var scheduledTasks = WindowsAuditService.AuditScheduledTasks();
                    return PrivilegeEscalationAuditService.AuditWindowsLpeVectors(scheduledTasks);
                }

            case "deploy_shirudo_shield":
                if (!(args.TryGetProperty("ownerVerified", out var oVer) && oVer.GetBoolean()))
                    return new { error = true, message = "Salvaguarda Owner: se requiere autorización explícita del propietario (PIN o Contraseña de Windows, ownerVerified: true) para desplegar escudos en tiempo de ejecución." };
                var shieldName = args.GetProperty("name").GetString() ?? "Escudo IA";
                var (shieldOwnerOk, shieldOwnerMsg) = VerifyOwner(args, $"Firmar y desplegar nuevo escudo RenlenoShirudo: {shieldName}");
                if (!shieldOwnerOk) return new { error = true, message = "Salvaguarda Owner: " + shieldOwnerMsg };
                var shieldDesc = args.TryGetProperty("description", out var sc) ? sc.GetString() ?? "" : "";
                var parentChain = args.GetProperty("parentProcesses").EnumerateArray().Select(e => e.GetString() ?? "").ToList();
                var blockedChild = args.GetProperty("blockedChildren").EnumerateArray().Select(e => e.GetString() ?? "").ToList();
                var deployed = ShirudoWindowsService.DeployCustomShield(shieldName, shieldDesc, parentChain, blockedChild, null, "MCP Agent + Owner");
                return new { success = true, shield = deployed };

            case "run_owner_powershell":
                if (!(args.TryGetProperty("ownerVerified", out var oPs) && oPs.GetBoolean()))
                    return new { error = true, message = "Salvaguarda Owner: se requiere PIN del propietario o Contraseña de Windows (ownerVerified: true) antes de ejecutar comandos PowerShell." };
                var psCmd = args.GetProperty("command").GetString() ?? "";
                var (psOwnerOk, psOwnerMsg) = VerifyOwner(args, $"PowerShell: {(psCmd.Length > 90 ? psCmd[..90] + "..." : psCmd)}");
                if (!psOwnerOk) return new { error = true, message = "Salvaguarda Owner: " + psOwnerMsg };
                bool elevate = args.TryGetProperty("elevateUac", out var el) && el.GetBoolean();
                var psRes = await RenlenoPowerShellService.ExecuteVerifiedCommandAsync(psCmd, elevate, "MCP-OwnerVerified");
                return psRes;

            case "quarantine_or_kill":
                var action = (args.GetProperty("action").GetString() ?? "").ToLowerInvariant();
                var target = args.GetProperty("target").GetString() ?? "";
                if (!(args.TryGetProperty("userConfirmed", out var uc) && uc.GetBoolean()))
                    return new { error = true, message = "Salvaguarda de seguridad: se requiere confirmación explícita del usuario (userConfirmed: true) antes de aislar o terminar procesos." };

                if (action == "quarantine")
                {
                    var q = QuarantineService.QuarantineFile(target, "Aislado vía MCP con confirmación humana");
                    return new { success = true, action, entry = q };
                }
                else if (action == "kill" && int.TryParse(target, out int killPid))
                {
                    using (var killProc = System.Diagnostics.Process.GetProcessById(killPid)) killProc.Kill(true);
                    return new { success = true, action, pid = killPid };
                }
                else if (action == "suspend" && int.TryParse(target, out int suspPid))
                {
                    var ok = CanaryDefenseService.TrySuspendProcess(suspPid);
                    return new { success = ok, action, pid = suspPid };
                }
                return new { success = false, message = "Acción o objetivo inválido." };

            default:
                return new { error = "Herramienta desconocida: " + name };
        }
    }

    /// <summary>
    /// ownerVerified solo declara lo que pide el cliente: el propietario se verifica aquí con su PIN
    /// (ownerPin) o, sin él, con su contraseña de Windows en el diálogo de credenciales del equipo.
    /// </summary>
    private static (bool Ok, string Message) VerifyOwner(JsonElement args, string reason) =>
        args.TryGetProperty("ownerPin", out var pin)
            ? OwnerSecurityService.VerifyPin(pin.GetString() ?? "")
            : OwnerSecurityService.VerifyWindowsCredentialsInteractive(IntPtr.Zero, reason);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private static object Ok(object? id, object result) =>
        new { jsonrpc = "2.0", id, result };
}
