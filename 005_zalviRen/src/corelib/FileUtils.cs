using System;
using System.Text;
using System.IO;
using System.Threading;

namespace corelib
{
    /// <summary>
    /// File helpers covering encoding detection from the byte-order mark, delete-on-dispose and
    /// creation of uniquely named files.
    /// </summary>
    internal class FileUtils
    {
        /// <summary>
        /// Determine a files encoding.
        /// May only be based on the BOM, or the first few words, doesn't check the entire file
        /// </summary>
        public static Encoding DetermineFileEncoding(string pathname)
        {
            using (FileStream reader = new FileStream(pathname, FileMode.Open,
                FileAccess.Read))
            {
                byte[] buffer = new byte[4];
                // Files shorter than four bytes skip detection and fall back to Encoding.Default.
                if (reader.Read(buffer, 0, 4) == 4)
                {
                    int bomLength;
                    return DetermineFileEncoding(buffer, 0, out bomLength);
                }
                return Encoding.Default;
            }
        }

        /// <summary>
        /// Determine a files encoding.
        /// May only be based on the BOM, or the first few words, doesn't check the entire file
        /// </summary>
        public static Encoding DetermineFileEncoding(byte[] buffer, int index, out int bomLength)
        {
            // The four-byte minimum holds even for two- and three-byte marks, because the UTF-32
            // check reads four bytes.
            int bytesLeft = buffer.Length - index;
            if (bytesLeft < 4)
            {
                throw new ArgumentOutOfRangeException("Requires at least four bytes");
            }

            if (buffer[index] == 0xef && buffer[index + 1] == 0xbb &&
                buffer[index + 2] == 0xbf)
            {
                bomLength = 3;
                return Encoding.UTF8;
            }

            // This also matches the start of a little-endian UTF-32 mark, which is therefore
            // reported as UTF-16 little-endian.
            if (buffer[index] == 0xff && buffer[index + 1] == 0xfe)
            {
                bomLength = 2;
                return Encoding.Unicode;
            }

            if (buffer[index] == 0xfe && buffer[index + 1] == 0xff)
            {
                bomLength = 2;
                return Encoding.BigEndianUnicode;
            }

            if (buffer[index] == 0 && buffer[index + 1] == 0
                && buffer[index + 2] == 0xfe && buffer[index + 3] == 0xff)
            {
                bomLength = 4;
                return new UTF32Encoding(true, true);
            }

            // With no recognised mark, bomLength is 0 and the system default ANSI code page is
            // assumed.
            bomLength = 0;
            return Encoding.Default;
        }

        #region AutoDelete

        /// <summary>
        /// Deletes the file when disposed, which makes it suitable for a using block around
        /// temporary files.
        /// </summary>
        public class AutoDelete : IDisposable
        {
            readonly string pathname_;
            readonly bool ignoreErrors_;

            public AutoDelete(string pathname)
            {
                pathname_ = pathname;
                // The single-argument form swallows deletion errors.
                ignoreErrors_ = true;
            }

            public AutoDelete(string pathname, bool ignoreErrors)
            {
                pathname_ = pathname;
                ignoreErrors_ = ignoreErrors;
            }

            #region IDisposable Members

            public void Dispose()
            {
                try
                {
                    File.Delete(pathname_);
                }
                catch
                {
                    if (!ignoreErrors_)
                        throw;
                }
            }

            #endregion

        }

        #endregion


        public delegate string TimeFunc();

        /// <summary>
        /// Create a file based on the time.
        /// </summary>
        /// <param name="path">The directory where the unique file is created</param>
        /// <param name="prefix">The filename prefix</param>
        /// <param name="extension">The filename extension</param>
        /// <returns>the file name</returns>
        public static string MakeUniqueFile(string path, string prefix, string extension)
        {
            return MakeUniqueFile(path, prefix, extension, null);
        }

        /// <summary>
        /// Create a file based on a time
        ///  if timeFunc is specified it is called to
        ///  get the base name
        /// </summary>
        /// <param name="path">The directory where the unique file is created</param>
        /// <param name="prefix">The filename prefix</param>
        /// <param name="extension">The filename extension</param>
        /// <param name="timeFunc">A function to use instead of time in the file name</param>
        /// <returns>the file name</returns>
        public static string MakeUniqueFile(string path, string prefix, string extension, TimeFunc timeFunc)
        {
            try
            {
                // make sure directory exists
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    if (!Directory.Exists(path))
                    {
                        throw new ConfigException("Folder not found: " + path);
                    }
                }

                // make the filename
                int tickCount = Math.Abs(Environment.TickCount);
                // Up to 100 attempts with 250 ms pauses, so a busy target can block for about 25
                // seconds before the fallback.
                for (int i = 0; i < 100; ++i)
                {
                    string tempFilename;
                    if (timeFunc != null)
                    {
                        // A timeFunc that returns the same value each time makes every attempt
                        // collide, since the counter is not part of this name.
                        tempFilename = string.Format("{0}_{1}.{2}", prefix, timeFunc(), extension);
                    }
                    else
                    {
                        // Example: prefix "log", ticks 12345, extension "txt" gives
                        // "log12345-0.txt", then "log12345-1.txt" on the next attempt.
                        tempFilename = string.Format("{0}{1}-{2}.{3}", prefix, tickCount, i, extension);
                    }

                    string pathname = Path.Combine(path, tempFilename);

                    if (CreateFile(pathname))
                        return pathname;

                    // wait a bit for the other thread/process
                    Thread.Sleep(250);

                }
            }
            catch (IOException)
            {
                // ignored
            }

            // failback
            return Path.GetTempFileName();
        }

        /// <summary>
        /// Atomically create a file.
        /// Thread safe.
        /// </summary>
        /// <param name="pathname">The file to create</param>
        /// <returns>true if the file was created</returns>
        private static bool CreateFile(string pathname)
        {
            // This check only avoids a needless exception; FileMode.CreateNew is what makes
            // creation fail when another process wins the race.
            if (!File.Exists(pathname))
            {
                try
                {
                    // The stream is closed at once, leaving an empty file that reserves the name.
                    using (new FileStream(pathname, FileMode.CreateNew))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                    // ignored
                }
            }
            return false;
        }
        public static string ReadFileContents(string pathname)
        {
            using (StreamReader reader = new StreamReader(pathname))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
