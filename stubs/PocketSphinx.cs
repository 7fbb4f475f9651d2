// Stand-in speech recognition for the Vosk engine and the stand-in server: it hands 16-bit mono PCM
// to Debian's pocketsphinx_continuous (packages pocketsphinx, pocketsphinx-en-us) and returns what it heard.
using System.Diagnostics;
using System.Globalization;

public static class PocketSphinx
{
    public static string Recognize(byte[] pcm, int sampleRate)
    {
        var raw = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(raw, pcm);
            var info = new ProcessStartInfo("pocketsphinx_continuous") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "-infile", raw, "-samprate", sampleRate.ToString(CultureInfo.InvariantCulture), "-logfn", "/dev/null" })
                info.ArgumentList.Add(argument);
            using var process = Process.Start(info)!;
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("pocketsphinx failed: " + errors.Result);
            return string.Join(" ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        finally
        {
            File.Delete(raw);
        }
    }
}
