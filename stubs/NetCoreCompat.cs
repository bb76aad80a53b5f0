// Compatibility layer: the .NET 8 members the program calls that net48 lacks and the Polyfill
// package does not give. Compiled into the program. Not a stand-in for any outside service.
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace CalveNia
{
    /// <summary>What the .NET 6+ WinForms generator emits: visual styles on, GDI+ text rendering off.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>
    /// Declared in the program's root namespace so that its members are found before Polyfill's
    /// (whose Environment.ProcessPath names the Mono runtime, not this program).
    /// </summary>
    internal static class NetCoreCompat
    {
        extension(Environment)
        {
            /// <summary>This program's own CalveNia.exe, which Mono runs as an assembly.</summary>
            public static string? ProcessPath => typeof(NetCoreCompat).Assembly.Location;
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        /// <summary>string.Split(char, options) that honours TrimEntries as .NET 5+ does.</summary>
        public static string[] Split(this string target, char separator, StringSplitOptions options = StringSplitOptions.None)
        {
            bool trim = (options & StringSplitOptions.TrimEntries) != 0;
            bool removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
            var parts = target.Split(new[] { separator });
            if (trim) parts = parts.Select(p => p.Trim()).ToArray();
            return removeEmpty ? parts.Where(p => p.Length > 0).ToArray() : parts;
        }

        extension(DecompressionMethods)
        {
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
            /// <summary>net48's handler cannot decode Brotli, so it is not advertised.</summary>
            public static DecompressionMethods Brotli => DecompressionMethods.None;
        }

        /// <summary>Accept that stops the listener when the token is cancelled, as .NET 6+ does.</summary>
        public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(listener.Stop))
            {
                try
                {
                    return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        extension(ZipFile)
        {
            public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
            {
                string root = Path.GetFullPath(destinationDirectoryName).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using var archive = ZipFile.OpenRead(sourceArchiveFileName);
                foreach (var entry in archive.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.Ordinal))
                        throw new IOException("La entrada del ZIP sale de la carpeta de destino: " + entry.FullName);
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwriteFiles);
                }
            }
        }
    }
}

namespace System.Net.Security
{
    public sealed class SslClientAuthenticationOptions
    {
        public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
    }
}

namespace System.Net.Http
{
    /// <summary>SocketsHttpHandler over net48's HttpClientHandler.</summary>
    public sealed class SocketsHttpHandler : HttpClientHandler
    {
        private SslClientAuthenticationOptions _sslOptions = new();

        /// <summary>Kept for the callers; net48's handler has no separate connect timeout, so the client's Timeout bounds it.</summary>
        public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;

        public SslClientAuthenticationOptions SslOptions
        {
            get => _sslOptions;
            set
            {
                _sslOptions = value;
                var callback = value.RemoteCertificateValidationCallback;
                ServerCertificateCustomValidationCallback = callback == null
                    ? null
                    : (request, cert, chain, errors) => callback(request, cert, chain, errors);
            }
        }
    }
}
