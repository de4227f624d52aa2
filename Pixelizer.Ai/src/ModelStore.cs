using System.Net;
using System.Net.Http.Headers;

namespace Pixelizer.Ai;

/// <summary>
/// On-disk model cache plus resumable downloads. Files live under
/// %AppData%/Fleck/models.
/// </summary>
public sealed class ModelStore
{
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
    {
        // Generous timeout for multi-GB transfers; resume handles the rest.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    /// <summary>The hub the catalogue's URLs point at.</summary>
    private const string HubPrefix = "https://huggingface.co";

    public ModelStore(string? rootDir = null)
    {
        RootDir = rootDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Fleck", "models");
    }

    public string RootDir { get; }

    public string PathFor(AiModelAsset asset) => Path.Combine(RootDir, asset.FileName);

    public bool IsInstalled(AiModelAsset asset) => File.Exists(PathFor(asset));

    /// <summary>
    /// The base model generation will use when more than one profile's model is present:
    /// quality first — Compact is the fallback for machines that never got Quality.
    /// </summary>
    public AiModelAsset? InstalledBaseModel =>
        IsInstalled(AiModelCatalog.BaseQuality) ? AiModelCatalog.BaseQuality
        : IsInstalled(AiModelCatalog.BaseCompact) ? AiModelCatalog.BaseCompact
        : null;

    /// <summary>True when at least one usable sprite pipeline is present on disk.</summary>
    public bool IsGenerationReady => InstalledBaseModel is not null && IsInstalled(AiModelCatalog.PixelArtLora);

    /// <summary>The files the given base model still needs before sprite generation works.</summary>
    public IReadOnlyList<AiModelAsset> MissingFor(AiModelAsset baseModel)
    {
        var missing = new List<AiModelAsset>();
        if (!IsInstalled(baseModel)) missing.Add(baseModel);
        if (!IsInstalled(AiModelCatalog.PixelArtLora)) missing.Add(AiModelCatalog.PixelArtLora);
        return missing;
    }

    public IReadOnlyList<AiModelAsset> MissingFor(AiModelProfile profile)
        => profile.Assets.Where(a => !IsInstalled(a)).ToList();

    public bool IsReady(AiModelProfile profile) => profile.Assets.All(IsInstalled);

    /// <summary>
    /// Downloads an asset (resuming a partial .part file when present) and moves it into
    /// place once complete.
    /// </summary>
    public async Task DownloadAsync(AiModelAsset asset, IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(RootDir);
        var finalPath = PathFor(asset);
        if (File.Exists(finalPath)) return;
        var partPath = finalPath + ".part";
        var existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;

        int attempt = 0;
        while (true)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, DownloadUrl(asset.Url));
            if (existing > 0)
                request.Headers.Range = new RangeHeaderValue(existing, null);

            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            // Server refused our resume offset (rare: the hub replaced the file while a
            // download was parked). Drop the partial and start clean, once.
            if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && attempt == 0)
            {
                if (File.Exists(partPath)) File.Delete(partPath);
                existing = 0;
                attempt++;
                continue;
            }

            // Server ignored the range (200 instead of 206): restart from zero.
            if (existing > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                existing = 0;

            response.EnsureSuccessStatusCode();

            var contentLength = response.Content.Headers.ContentLength;
            var total = contentLength is null ? -1L : existing + contentLength.Value;

            await using (var target = new FileStream(partPath,
                existing > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, bufferSize: 1 << 20))
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                var buffer = new byte[1 << 20];
                var received = existing;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    progress?.Report(new DownloadProgress(received, total));
                }
            }
            break;
        }

        File.Move(partPath, finalPath, overwrite: true);
        var size = new FileInfo(finalPath).Length;
        progress?.Report(new DownloadProgress(size, size));
    }

    /// <summary>
    /// The HF_ENDPOINT environment variable (the hub tools' own convention), when set, replaces
    /// the hub prefix of a URL, e.g. to download from a mirror on this machine.
    /// </summary>
    private static string DownloadUrl(string url)
    {
        var endpoint = Environment.GetEnvironmentVariable("HF_ENDPOINT");
        return string.IsNullOrEmpty(endpoint) || !url.StartsWith(HubPrefix, StringComparison.Ordinal)
            ? url
            : endpoint.TrimEnd('/') + url[HubPrefix.Length..];
    }

    public void Delete(AiModelAsset asset)
    {
        var path = PathFor(asset);
        if (File.Exists(path)) File.Delete(path);
        if (File.Exists(path + ".part")) File.Delete(path + ".part");
    }
}
