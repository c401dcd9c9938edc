// Stands in for Windows Media Foundation's encoder on this machine: the audio is written to a
// temp WAV with NAudio.Core's WaveFileWriter and encoded by ffmpeg (libmp3lame).
using System;

namespace NAudio.Wave
{
    public static class MediaFoundationEncoder
    {
        /// <summary>
        /// Encodes everything the provider gives to an MP3 file at about desiredBitRate bits per
        /// second (e.g. 192000); ffmpeg's error text is thrown if encoding fails.
        /// </summary>
        public static void EncodeToMp3(IWaveProvider inputProvider, string outputFile, int desiredBitRate = 192000)
        {
            if (inputProvider == null) throw new ArgumentNullException(nameof(inputProvider));
            if (string.IsNullOrEmpty(outputFile)) throw new ArgumentNullException(nameof(outputFile));
            string tempWav = Ffmpeg.TempWavPath();
            try
            {
                WaveFileWriter.CreateWaveFile(tempWav, inputProvider);
                Ffmpeg.Run($"-i {Ffmpeg.FileArg(tempWav)} -codec:a libmp3lame -b:a {desiredBitRate} -f mp3 {Ffmpeg.FileArg(outputFile)}");
            }
            finally
            {
                Ffmpeg.TryDelete(tempWav);
            }
        }
    }
}
