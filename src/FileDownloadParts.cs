using Microsoft.Extensions.Logging;

public sealed partial class FileDownloadService
{
    /// <summary>The folder that holds the installed models, one subfolder per model id.</summary>
    public string GetModelsRoot() => _modelsRoot;

    public string? GetPathForModel(string modelId)
    {
        var path = Path.Combine(GetModelsRoot(), modelId);
        return Directory.Exists(path) ? path : null;
    }

    public bool IsInstalled(string modelId) => GetPathForModel(modelId) is not null;

    public Task DownloadAsync(string archiveId, CancellationToken cancellationToken) =>
        DownloadAsync(archiveId, null, cancellationToken);

    /// <summary>Deletes a file if it is there; a failure is only logged.</summary>
    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Couldn't delete {Path}", path);
        }
    }

    /// <summary>Deletes a folder and its contents if it is there; a failure is only logged.</summary>
    private void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Couldn't delete {Path}", path);
        }
    }
}
