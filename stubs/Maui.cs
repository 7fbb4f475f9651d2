// Stand-in for the MAUI host's platform services that the pages and services call: the app data
// folder (under a root that configuration sets), the file picker (it gives the files a setting of the
// run names, as the picker gives what a user picked), the launcher and the clipboard.
using System.Diagnostics;

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), "meeting-assistant");

        public static string AppDataDirectory => Directory.CreateDirectory(Root).FullName;
    }

    public sealed class PickOptions
    {
        public string? PickerTitle { get; set; }
    }

    public sealed class FileResult(string fullPath)
    {
        public string FullPath { get; } = fullPath;
        public string FileName => Path.GetFileName(FullPath);
    }

    public sealed class FilePicker
    {
        public static FilePicker Default { get; } = new();

        public IReadOnlyList<string> Files { get; set; } = [];

        public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
            Task.FromResult<IEnumerable<FileResult>?>(Files.Count == 0 ? null : Files.Select(path => new FileResult(path)).ToList());
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public sealed class Launcher
    {
        public static Launcher Default { get; } = new();

        public Task<bool> OpenAsync(Uri uri)
        {
            using var process = Process.Start(new ProcessStartInfo("xdg-open", uri.ToString()) { UseShellExecute = false });
            return Task.FromResult(process is not null);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public sealed class Clipboard
    {
        public static Clipboard Default { get; } = new();

        public string? Text { get; private set; }

        public Task SetTextAsync(string? text)
        {
            Text = text;
            return Task.CompletedTask;
        }
    }
}
