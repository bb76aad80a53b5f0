namespace CalveNia.Services;

public interface IThreatClassifier : IDisposable
{
    bool IsOnnxModelLoaded { get; }
    string ModelPath { get; }
    ThreatClassificationResult Classify(StaticPeFeatures features);
}

public sealed class StaticPeFeatures
{
    public float FileSizeKb { get; set; }
    public float ShannonEntropy { get; set; }
    public float SuspiciousStringHits { get; set; }
    public float IsSignedTrusted { get; set; }
    public float IsVolatilePath { get; set; }
}

public sealed class ThreatClassificationResult
{
    public string Verdict { get; set; } = "";
    public float Probability { get; set; }
    public string Engine { get; set; } = "";
}
