namespace CalveNia.Services;

public interface IThreatClassifier : IDisposable
{
    bool IsOnnxModelLoaded { get; }
    string ModelPath { get; }
    ThreatClassificationResult Classify(StaticPeFeatures features);
}
