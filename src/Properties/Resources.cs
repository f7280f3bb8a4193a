/*
 * Reads the embedded ffmpeg.exe manifest resource and hands it out as a byte array, copying the
 * whole stream into memory on each property access.
 */
using System.IO;

namespace Simple_Video_Trimmer.Properties
{
    /// <summary>
    /// The ffmpeg.exe that the build embeds from Resources\ffmpeg.exe
    /// </summary>
    internal static class Resources
    {
        internal static byte[] ffmpegp
        {
            get
            {
                // If no resource has this exact name, GetManifestResourceStream returns null and
                // the CopyTo below throws.
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("ffmpeg.exe"))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
