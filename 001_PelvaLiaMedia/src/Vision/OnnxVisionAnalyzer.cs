using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Vision;

namespace PelvaLia.Media.Vision;

/// <summary>
/// The studio's vision analyzer: people and animals (YOLOX), faces (YuNet), the person matte and
/// frame registration (ORB features). Each model is fetched through the <see cref="ModelStore"/>
/// and loaded by <see cref="PrepareAsync"/>; until then its detector answers with nothing.
/// </summary>
public sealed class OnnxVisionAnalyzer : IVisionAnalyzer, IDisposable
{
    private readonly ModelStore _models;
    private readonly SemaphoreSlim _prepare = new(1, 1);
    private readonly OpenCvRegistration _registration = new();
    private OnnxYoloxRunner? _yolox;
    private YoloxObjectDetector? _objects;
    private YuNetFaceDetector? _faces;
    private OnnxPersonMatte? _matte;

    public OnnxVisionAnalyzer(ModelStore models) => _models = models;

    public bool ObjectsReady => _objects is not null;
    public bool FacesReady => _faces is not null;
    public bool MatteReady => _matte is not null;

    /// <summary>The YOLOX runner, shared with court tracking; null until the objects model is loaded.</summary>
    public OnnxYoloxRunner? CourtRunner => _yolox;

    /// <summary>The person matte; null until the matte model is loaded.</summary>
    public IPersonMatteProvider? Matte => _matte;

    /// <summary>
    /// Fetches and loads the requested models that are not loaded yet. Progress names the model
    /// and runs 0..1 over its download.
    /// </summary>
    public async Task PrepareAsync(bool objects, bool faces, bool matte,
        IProgress<(string Name, double Fraction)>? progress, CancellationToken ct)
    {
        await _prepare.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (objects && _objects is null)
            {
                var path = await Fetch(ModelCatalog.YoloxS, progress, ct).ConfigureAwait(false);
                var runner = await Task.Run(() => new OnnxYoloxRunner(path), ct).ConfigureAwait(false);
                _yolox = runner;
                _objects = new YoloxObjectDetector(runner);
            }
            if (faces && _faces is null)
            {
                var path = await Fetch(ModelCatalog.YuNet, progress, ct).ConfigureAwait(false);
                _faces = await Task.Run(() => new YuNetFaceDetector(path), ct).ConfigureAwait(false);
            }
            if (matte && _matte is null)
            {
                var path = await Fetch(ModelCatalog.Modnet, progress, ct).ConfigureAwait(false);
                _matte = await Task.Run(() => new OnnxPersonMatte(path), ct).ConfigureAwait(false);
            }
        }
        finally { _prepare.Release(); }
    }

    private Task<string> Fetch(ModelInfo model, IProgress<(string Name, double Fraction)>? progress, CancellationToken ct) =>
        _models.EnsureAsync(model, progress is null ? null : new Progress<double>(f => progress.Report((model.UsedFor, f))), ct);

    public IReadOnlyList<RectD> DetectPersons(BgraFrame frame) => _objects?.DetectPersons(frame) ?? [];

    public IReadOnlyList<RectD> DetectAnimals(BgraFrame frame) => _objects?.DetectAnimals(frame) ?? [];

    public IReadOnlyList<FaceObservation> DetectFaces(BgraFrame frame) => _faces?.Detect(frame) ?? [];

    public double[]? EstimateHomography(BgraFrame previous, BgraFrame current) =>
        _registration.EstimateHomography(previous, current);

    public double? EstimateTranslation(BgraFrame previous, BgraFrame current) =>
        _registration.EstimateTranslation(previous, current);

    public void Dispose()
    {
        _yolox?.Dispose();
        _faces?.Dispose();
        _matte?.Dispose();
        _registration.Dispose();
    }
}
