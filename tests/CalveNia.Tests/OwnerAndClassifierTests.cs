using System.Text;
using System.Text.Json;
using CalveNia.Core;
using CalveNia.Services;
using Xunit;

namespace CalveNia.Tests;

public class OwnerAndClassifierTests
{
    private static JsonElement ScanTargetPath(string path) => ProgramRunner.Mcp(null, ProgramRunner.Tool("scan_target_path", new { path }))[0];

    [Fact]
    public void ScanTargetPath_NamesTheEngine_HeuristicWithoutModel_OnnxWithModel()
    {
        Lab.Require();
        string file = Path.Combine(Lab.Home, "Downloads", "classifier-sample.bin");
        var bytes = new byte[6000];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(file, bytes.Concat(Encoding.ASCII.GetBytes("powershell -enc VirtualAlloc CreateRemoteThread")).ToArray());
        // The MCP child has this process's HOME, so the same default model path.
        string model = OnnxThreatClassifier.DefaultModelPath;
        float[] w = { 0.002f, 0.6f, 0.9f, -2.5f, 1.1f };
        const float b = -3.5f;
        try
        {
            if (File.Exists(model)) File.Delete(model);
            var tc = ScanTargetPath(file).GetProperty("tc");
            Assert.Equal("local-pe-heuristic", tc.GetProperty("Engine").GetString());

            Directory.CreateDirectory(Path.GetDirectoryName(model)!);
            File.WriteAllBytes(model, OnnxModel.Linear(w, b));
            var reply = ScanTargetPath(file);
            tc = reply.GetProperty("tc");
            Assert.Equal("onnx-runtime", tc.GetProperty("Engine").GetString());

            // The model ran on the five features of this very answer.
            var audit = reply.GetProperty("audit");
            float[] x =
            {
                new FileInfo(file).Length / 1024f, (float)audit.GetProperty("Entropia").GetDouble(),
                audit.GetProperty("CoincidenciasStrings").GetArrayLength(), reply.GetProperty("signed").GetBoolean() ? 1 : 0, 0
            };
            double p = 1 / (1 + Math.Exp(-(x.Zip(w, (xi, wi) => (double)xi * wi).Sum() + b)));
            Assert.Equal(p, tc.GetProperty("Probability").GetDouble(), 4);
            Assert.Equal(p >= 0.8 ? "Malicioso" : p >= 0.5 ? "Sospechoso" : "Limpio", tc.GetProperty("Verdict").GetString());
        }
        finally
        {
            if (File.Exists(model)) File.Delete(model);
            File.Delete(file);
        }
    }

    [Fact]
    public void OwnerConfigurePin_ThroughThePage_ChangeNeedsTheCurrentPin()
    {
        using var window = new WindowHarness();
        JsonElement Configure(string newPin, string? currentPin)
        {
            window.Post(new { action = "owner_configure_pin", newPin, currentPin });
            return window.WaitFor("owner_pin_result");
        }

        Assert.False(Configure("12ab", null).GetProperty("ok").GetBoolean());
        var set = Configure("2468", null);
        Assert.True(set.GetProperty("ok").GetBoolean());
        Assert.True(set.GetProperty("owner").GetProperty("pinConfigured").GetBoolean());
        Assert.DoesNotContain("2468", File.ReadAllText(Path.Combine(window.Home, ".local", "share", "CalveNia", "owner-pin.json")));

        var noCurrent = Configure("1357", null);
        Assert.False(noCurrent.GetProperty("ok").GetBoolean());
        Assert.Contains("PIN actual", noCurrent.GetProperty("message").GetString());
        Assert.False(Configure("1357", "0000").GetProperty("ok").GetBoolean());
        Assert.True(Configure("1357", "2468").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void WindowsCredentials_OtherPasswordRefused()
    {
        Lab.Require();
        string answer = Path.Combine(Lab.Data, "credui-answer.json"), oldAnswer = File.ReadAllText(answer);
        try
        {
            File.WriteAllText(answer, JsonSerializer.Serialize(new { password = "Otra-Clave-1" }));
            // The reason shirudo_create (behind its paid gate) shows before deploying a shield.
            var (ok, msg) = OwnerSecurityService.VerifyWindowsCredentialsInteractive(IntPtr.Zero, "Firmar y desplegar nuevo escudo RenlenoShirudo: Prueba");
            Assert.False(ok);
            Assert.Contains("incorrecta", msg);
        }
        finally { File.WriteAllText(answer, oldAnswer); }
    }

    /// <summary>Writes ONNX protobuf by hand: probability = Sigmoid(features[1,5] x W[5,1] + B).</summary>
    private static class OnnxModel
    {
        private static byte[] Cat(params IEnumerable<byte>[] parts) => parts.SelectMany(p => p).ToArray();
        private static byte[] Varint(ulong v)
        {
            var o = new List<byte>();
            do { byte x = (byte)(v & 0x7F); v >>= 7; o.Add(v != 0 ? (byte)(x | 0x80) : x); } while (v != 0);
            return o.ToArray();
        }
        private static byte[] V(int field, long v) => Cat(Varint((ulong)(field << 3)), Varint((ulong)v));
        private static byte[] L(int field, byte[] data) => Cat(Varint((ulong)(field << 3 | 2)), Varint((ulong)data.Length), data);
        private static byte[] S(int field, string s) => L(field, Encoding.UTF8.GetBytes(s));
        private static byte[] ValueInfo(string name, params long[] dims) =>
            Cat(S(1, name), L(2, L(1, Cat(V(1, 1), L(2, Cat(dims.Select(d => L(1, V(1, d))).ToArray()))))));
        private static byte[] Tensor(string name, long[] dims, float[] data) =>
            Cat(Cat(dims.Select(d => V(1, d)).ToArray()), V(2, 1), S(8, name), L(9, data.SelectMany(BitConverter.GetBytes).ToArray()));
        private static byte[] Node(string op, string output, params string[] inputs) =>
            L(1, Cat(Cat(inputs.Select(i => S(1, i)).ToArray()), S(2, output), S(4, op)));

        public static byte[] Linear(float[] w, float b) => Cat(V(1, 7), S(2, "calvenia-tests"),
            L(7, Cat(Node("MatMul", "z0", "features", "W"), Node("Add", "z", "z0", "B"), Node("Sigmoid", "probability", "z"), S(2, "linear"),
                L(5, Tensor("W", new long[] { 5, 1 }, w)), L(5, Tensor("B", new long[] { 1 }, new[] { b })),
                L(11, ValueInfo("features", 1, 5)), L(12, ValueInfo("probability", 1, 1)))),
            L(8, V(2, 13)));
    }
}
