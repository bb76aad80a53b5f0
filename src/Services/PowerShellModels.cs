/*
 * Two plain data holders: one for the verdict on a PowerShell command, one for the result of
 * running it.
 */
namespace CalveNia.Services {
    // Veredicto de validación y resultado de ejecución de comandos PowerShell.
    public sealed class PowerShellGuardrailVerdict {
        /// <summary>
        /// A new verdict allows the command as read-only until a check changes these defaults.
        /// </summary>
        public bool Allowed { get; set; } = true;
        public bool SuggestElevation { get; set; }
        public string Impact { get; set; } = "READ_ONLY";
        public string Reason { get; set; } = "Comando defensivo o de diagnóstico permitido.";
    }

    public sealed class PowerShellExecutionResult {
        public bool Ok { get; set; }
        public int ExitCode { get; set; }
        public string StdOut { get; set; } = "";
        public string StdErr { get; set; } = "";
        public string AuthMethod { get; set; } = "";
        public bool RanElevated { get; set; }
        public long DurationMs { get; set; }
        public string Command { get; set; } = "";
    }
}
