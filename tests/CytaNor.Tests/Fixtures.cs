using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CytaNor.Tests;

/// <summary>
/// Signed-in clients against the web service stand-in that test.sh starts, and spoken media made
/// with espeak-ng and ffmpeg.
/// </summary>
internal static class Fixtures
{
    public const string Password = "demo1234";
    private static readonly string MediaDir = Path.Combine(Path.GetTempPath(), "cytanor-test-media");

    /// <summary>A client signed in as the given seed account; its session is saved as at a real sign-in.</summary>
    public static ApiClient SignedIn(string email = "demo@example.com")
    {
        var client = new ApiClient();
        client.ClearAuthInfo();
        dynamic result = client.Login(email, Password).GetAwaiter().GetResult();
        Assert.True((bool)result.success, (string)result.message);
        return client;
    }

    /// <summary>English speech in the given format (".wav", ".mp3", ".m4a" or ".mp4" with a picture).</summary>
    public static string Speech(string text, string extension = ".wav")
    {
        Directory.CreateDirectory(MediaDir);
        string name = Math.Abs(text.GetHashCode()).ToString();
        string wav = Path.Combine(MediaDir, name + ".wav");
        if (!File.Exists(wav)) Run("espeak-ng", $"-v en-us -w \"{wav}\" \"{text}\"");
        if (extension == ".wav") return wav;
        string target = Path.Combine(MediaDir, name + extension);
        if (!File.Exists(target))
        {
            string input = extension == ".mp4"
                ? $"-f lavfi -i color=c=blue:s=320x240:d=30 -i \"{wav}\" -shortest -c:v libx264 -pix_fmt yuv420p"
                : $"-i \"{wav}\"";
            Run("ffmpeg", $"-y -loglevel error {input} \"{target}\"");
        }
        return target;
    }

    /// <summary>Silence of the given length, to make long recordings cheaply.</summary>
    public static string Silence(int seconds, string extension = ".mp3")
    {
        Directory.CreateDirectory(MediaDir);
        string target = Path.Combine(MediaDir, $"silence{seconds}{extension}");
        if (!File.Exists(target))
            Run("ffmpeg", $"-y -loglevel error -f lavfi -i anullsrc=r=16000:cl=mono -t {seconds} \"{target}\"");
        return target;
    }

    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
