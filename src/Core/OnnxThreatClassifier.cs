using CalveNia.Services;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace CalveNia.Core;

/// <summary>
/// Clasificador local de amenazas: modelo ONNX si existe, heurística PE si no.
/// El modelo recibe un tensor float [1,5] (tamaño KB, entropía, coincidencias de strings,
/// firma confiable, ruta volátil) y su primera salida da la probabilidad de malicia
/// (último valor del tensor).
/// </summary>
public sealed class OnnxThreatClassifier : IThreatClassifier
{
    public static readonly string DefaultModelPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia", "models", "threat-classifier.onnx");

    private readonly InferenceSession? _session;

    public OnnxThreatClassifier(string? modelPath = null)
    {
        ModelPath = modelPath ?? DefaultModelPath;
        if (!File.Exists(ModelPath)) return;
        try
        {
            _session = new InferenceSession(ModelPath);
        }
        catch (Exception ex)
        {
            // Modelo ilegible o runtime nativo ausente: se queda la heurística local.
            Console.Error.WriteLine($"[IA local] Modelo ONNX no cargado ({ModelPath}): {ex.Message}");
        }
    }

    public bool IsOnnxModelLoaded => _session != null;
    public string ModelPath { get; }

    public ThreatClassificationResult Classify(StaticPeFeatures features)
    {
        float[] vector = { features.FileSizeKb, features.ShannonEntropy, features.SuspiciousStringHits, features.IsSignedTrusted, features.IsVolatilePath };
        if (_session == null) return Result(Heuristic(features), "local-pe-heuristic");

        var input = new DenseTensor<float>(vector, new[] { 1, vector.Length });
        using var outputs = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(_session.InputMetadata.Keys.First(), input) });
        return Result(outputs.First().AsEnumerable<float>().Last(), "onnx-runtime");
    }

    /// <summary>
    /// Heurística PE local (logística): entropía alta (empaquetado/cifrado), strings de
    /// familias conocidas, binario sin firma confiable, ruta volátil (Temp) y tamaño de dropper.
    /// </summary>
    private static float Heuristic(StaticPeFeatures f)
    {
        double z = -3.0
            + 1.3 * Math.Max(0, f.ShannonEntropy - 6.0)
            + 0.8 * Math.Min(f.SuspiciousStringHits, 6)
            - 2.5 * f.IsSignedTrusted
            + 1.2 * f.IsVolatilePath
            + (f.FileSizeKb > 0 && f.FileSizeKb < 64 && f.SuspiciousStringHits > 0 ? 0.5 : 0);
        return (float)(1 / (1 + Math.Exp(-z)));
    }

    private static ThreatClassificationResult Result(float probability, string engine) => new()
    {
        Probability = probability,
        Verdict = probability >= 0.8f ? "Malicioso" : probability >= 0.5f ? "Sospechoso" : "Limpio",
        Engine = engine
    };

    public void Dispose() => _session?.Dispose();
}
