// Stand-in for the maker's log upload service: instead of sending them, it writes the program's
// logs, compressed into one zip file, to a local folder.
using System;
using System.IO;
using System.IO.Compression;

namespace MakerServices
{
    public sealed class LogUpload
    {
        private readonly string outbox;

        /// <summary>outbox: the local folder the compressed logs are written to.</summary>
        public LogUpload(string outbox)
        {
            this.outbox = outbox;
        }

        /// <summary>
        /// Compresses the files of logFolder into one zip file in the outbox; its path, or null
        /// when there are no logs or they cannot be compressed.
        /// </summary>
        public string Upload(string logFolder)
        {
            try
            {
                if (!Directory.Exists(logFolder) || Directory.GetFiles(logFolder).Length == 0)
                {
                    return null;
                }
                Directory.CreateDirectory(outbox);
                string path = Path.Combine(outbox, "logs-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".zip");
                ZipFile.CreateFromDirectory(logFolder, path, CompressionLevel.Optimal, false);
                return path;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
