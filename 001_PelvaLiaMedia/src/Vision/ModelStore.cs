using System.Security.Cryptography;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Vision;

namespace PelvaLia.Media.Vision;

/// <summary>
/// The model files the vision and speech features run: each <see cref="ModelInfo"/> is fetched
/// once from its URL into the models folder, checked against its size and SHA-256, and kept.
/// </summary>
public sealed class ModelStore
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Where the models live: the app data folder's Models directory unless given.</summary>
    public string Directory { get; }

    public ModelStore(string? directory = null)
    {
        Directory = directory ?? Path.Combine(new AppPaths().AppDataDirectory, "Models");
    }

    public string PathOf(ModelInfo model) => Path.Combine(Directory, model.FileName);

    /// <summary>Whether the model's file is present at its expected size.</summary>
    public bool IsPresent(ModelInfo model)
    {
        var file = new FileInfo(PathOf(model));
        return file.Exists && (model.SizeBytes <= 0 || file.Length == model.SizeBytes);
    }

    /// <summary>
    /// The path of the model's file, fetching it first when it is missing. Progress runs 0..1 over
    /// the download. A file whose hash does not match is deleted and the call throws.
    /// </summary>
    public async Task<string> EnsureAsync(ModelInfo model, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var path = PathOf(model);
        // One download at a time, so two features asking for the same model fetch it once.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsPresent(model)) { progress?.Report(1); return path; }
            System.IO.Directory.CreateDirectory(Directory);
            var partial = path + ".part";
            using (var response = await Http.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? model.SizeBytes;
                await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var output = File.Create(partial);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total));
                }
            }
            if (!string.IsNullOrEmpty(model.Sha256))
            {
                string hash;
                await using (var check = File.OpenRead(partial))
                    hash = Convert.ToHexString(await SHA256.HashDataAsync(check, ct).ConfigureAwait(false));
                if (!hash.Equals(model.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(partial);
                    throw new InvalidDataException($"The downloaded {model.Id} model does not match its checksum.");
                }
            }
            File.Move(partial, path, overwrite: true);
            progress?.Report(1);
            return path;
        }
        finally { _gate.Release(); }
    }
}
