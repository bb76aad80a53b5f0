using CalveNia.Services;

namespace CalveNia.Core;

/// <summary>Clasificador local de amenazas: modelo ONNX si existe, heurística PE si no.</summary>
public sealed class OnnxThreatClassifier : IThreatClassifier
{
    public OnnxThreatClassifier(string? modelPath = null) => throw new NotImplementedException();
    public bool IsOnnxModelLoaded => throw new NotImplementedException();
    public string ModelPath => throw new NotImplementedException();
    public ThreatClassificationResult Classify(StaticPeFeatures features) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
