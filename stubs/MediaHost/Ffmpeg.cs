// Stands in for Windows Media Foundation on this machine: runs the ffmpeg binary on PATH
// (with NAudio.Core reading and writing the WAV files it makes or takes).
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace NAudio.Wave
{
    internal static class Ffmpeg
    {
        /// <summary>A fresh path in the temp folder, e.g. /tmp/MediaHost_3f2a....wav.</summary>
        public static string TempWavPath() =>
            Path.Combine(Path.GetTempPath(), "MediaHost_" + Guid.NewGuid().ToString("N") + ".wav");

        /// <summary>Decodes the first audio stream of any media file to 16-bit PCM WAV, keeping rate and channels.</summary>
        public static void DecodeToWav(string inputFile, string wavFile) =>
            Run($"-i {FileArg(inputFile)} -vn -map 0:a:0 -acodec pcm_s16le -rf64 auto -f wav {FileArg(wavFile)}");

        /// <summary>Runs ffmpeg quietly; a non-zero exit throws with ffmpeg's error text.</summary>
        public static void Run(string arguments)
        {
            var psi = new ProcessStartInfo("ffmpeg", "-nostdin -hide_banner -loglevel error -y " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };
            Process process;
            try { process = Process.Start(psi); }
            catch (Win32Exception ex) { throw new InvalidOperationException("ffmpeg could not be started (is it on PATH?): " + ex.Message, ex); }
            using (process)
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"ffmpeg failed (exit code {process.ExitCode}): {error.Trim()}");
            }
        }

        // "file:" keeps ffmpeg from reading a colon in the name as a protocol. Mono splits the
        // argument string like a POSIX shell (backslash escapes inside quotes); .NET on Windows
        // rules treat a backslash as literal unless it precedes a quote.
        public static string FileArg(string path)
        {
            string s = "file:" + Path.GetFullPath(path);
            s = Type.GetType("Mono.Runtime") != null
                ? s.Replace("\\", "\\\\").Replace("\"", "\\\"")
                : s.Replace("\"", "\\\"");
            return "\"" + s + "\"";
        }

        public static void TryDelete(string path)
        {
            try { if (path != null && File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
