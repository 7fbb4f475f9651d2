/*
 * Downloads a model archive over HTTP into a models folder under the app data directory, unpacks
 * it into a staging folder, and moves its top folder into place as the model folder. DownloadAsync
 * drives these steps and the cleanup afterwards, while DownloadArchiveAsync streams the response
 * body to disk and reports byte counts. Progress moves through the Downloading, Extracting and
 * Complete phases in that order.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;

public sealed partial class FileDownloadService : IModelDownloader
{
    private const string HttpClientName = "ModelDownloads";
    private const string ModelsFolderName = "models";
    private const string ArchiveSuffix = ".zip";
    private const string ExtractSuffix = ".tmp";
    /// <summary>
    /// 128 KiB per read; with the 512 KiB interval below, full reads give a report every fourth
    /// read.
    /// </summary>
    private const int BufferSize = 131072;
    private const long ProgressReportInterval = 524288L;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<FileDownloadService> _logger;
    private readonly string _modelsRoot;

    public FileDownloadService(IHttpClientFactory httpClientFactory, ILogger<FileDownloadService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _modelsRoot = Path.Combine(FileSystem.AppDataDirectory, ModelsFolderName);
    }

    public async Task DownloadAsync(string archiveId, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        var model = ModelCatalog.Find(archiveId);
        Directory.CreateDirectory(GetModelsRoot());
        // Archive, staging folder and final folder are all siblings named from the model id,
        // differing only by suffix.
        var archivePath = Path.Combine(GetModelsRoot(), model.Id + ArchiveSuffix);
        var extractPath = Path.Combine(GetModelsRoot(), model.Id + ExtractSuffix);
        var targetPath = Path.Combine(GetModelsRoot(), model.Id);

        try
        {
            await DownloadArchiveAsync(model, archivePath, progress, cancellationToken).ConfigureAwait(false);

            progress?.Report(new DownloadProgress(DownloadPhase.Extracting, 0L, 0L));

            // The token only stops the extraction if it is cancelled before the work starts; once
            // running, extraction and move finish.
            await Task.Run(() =>
            {
                // Overwriting lets leftover files in the staging folder from an interrupted
                // earlier run be replaced rather than cause a failure.
                System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, extractPath, true);
                // The archive's top folder becomes the model folder, replacing an older copy.
                TryDeleteDirectory(targetPath);
                // Fails if the archive has no top folder named after the model's folder name,
                // leaving no model folder.
                Directory.Move(Path.Combine(extractPath, model.FolderName), targetPath);
            }, cancellationToken).ConfigureAwait(false);

            progress?.Report(new DownloadProgress(DownloadPhase.Complete, 0L, 0L));

            _logger.LogInformation("Prepared neural recognizer model {Model} at {ModelDirectory}", model.Id, targetPath);
        }
        finally
        {
            // Runs on success, failure or cancellation, so only the moved model folder is kept.
            TryDelete(archivePath);
            TryDeleteDirectory(extractPath);
        }
    }

    private async Task DownloadArchiveAsync(ModelInfo package, string destinationPath, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // Reading headers only lets the body be streamed to the file instead of buffered whole in
        // memory.
        using var response = await _httpClientFactory.CreateClient(HttpClientName)
            .GetAsync(package.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        // Falls back to the catalog's size when the server sends no Content-Length.
        var totalBytes = response.Content.Headers.ContentLength ?? package.SizeBytes;
        progress?.Report(new DownloadProgress(DownloadPhase.Downloading, 0L, totalBytes));

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var destination = File.Create(destinationPath);

        var buffer = new byte[BufferSize];
        long bytesWritten = 0L;
        long lastReported = 0L;
        int bytesRead;

        while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            bytesWritten += bytesRead;

            // Example: after four reads of 131072 bytes, 524288 minus 0 meets the interval, so
            // progress is reported and lastReported becomes 524288.
            if (bytesWritten - lastReported >= ProgressReportInterval)
            {
                lastReported = bytesWritten;
                progress?.Report(new DownloadProgress(DownloadPhase.Downloading, bytesWritten, totalBytes));
            }
        }

        // Reports the final count, which covers bytes written since the last interval report.
        progress?.Report(new DownloadProgress(DownloadPhase.Downloading, bytesWritten, totalBytes));

        // An empty body throws, and the caller's finally block then deletes the empty archive.
        if (bytesWritten == 0L)
        {
            throw new InvalidOperationException("The model download returned no data.");
        }
    }
}
