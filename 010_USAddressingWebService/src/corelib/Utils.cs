/*
 * Parses lenient boolean text and provides file helpers: spotting a text encoding from its
 * byte-order mark, deleting a file when a using block ends, claiming a new uniquely named empty
 * file, and reading a whole file as text. ParseBool wraps TryParseBool and turns a failed parse
 * into an XmlException. The path form of DetermineFileEncoding reads the first four bytes and
 * passes them to the buffer form. MakeUniqueFile builds candidate names and relies on CreateFile
 * to claim one that does not exist yet.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Xml;

namespace corelib
{
    internal static class Utils
    {
        public static bool ParseBool(string str)
        {
            bool value;
            if (!TryParseBool(str, out value))
            {
                throw new XmlException("Invalid boolean value: " + str);
            }

            return value;
        }

        public static bool TryParseBool(string str, out bool value)
        {
            // Trimming and lowercasing mean " YES " parses as true, while an empty or
            // all-whitespace string counts as a valid false rather than as invalid input.
            str = str.Trim();
            switch (str.ToLower())
            {
                case "1":
                case "true":
                case "yes":
                    value = true;
                    return true;
                case "":
                case "0":
                case "false":
                case "no":
                    value = false;
                    return true;
            }

            // Any other text, such as "y" or "2", reports failure and leaves value false.
            value = false;
            return false;
        }
    }

    internal class FileUtils
    {
        public static Encoding DetermineFileEncoding(string pathname)
        {
            using (FileStream fs = new FileStream(pathname, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[4];
                // A file shorter than four bytes skips mark detection and gets Encoding.Default,
                // even if it starts with a three-byte UTF-8 mark.
                if (fs.Read(buffer, 0, 4) == 4)
                {
                    int bomLength;
                    return DetermineFileEncoding(buffer, 0, out bomLength);
                }
                else
                {
                    return Encoding.Default;
                }
            }
        }


        public static Encoding DetermineFileEncoding(byte[] buffer, int index, out int bomLength)
        {
            // count is the number of bytes from index to the end; a 4-byte buffer with index 1
            // gives 3 and throws.
            int count = buffer.Length - index;
            if (count < 4)
                throw new ArgumentOutOfRangeException("Requires at least four bytes");

            // Checks run in the order UTF-8, UTF-16 little-endian, UTF-16 big-endian, then the
            // four-byte mark, so the first match wins.
            if (buffer[index] == 0xef && buffer[index + 1] == 0xbb && buffer[index + 2] == 0xbf)
            {
                bomLength = 3;
                return Encoding.UTF8;
            }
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
            if (buffer[index] == 0 && buffer[index+1] == 0 && buffer[index + 2] == 0xfe && buffer[index + 3] == 0xff)
            {
                bomLength = 4;
                return Encoding.UTF32;
            }

            // A bomLength of 0 tells the caller there are no leading mark bytes to skip.
            bomLength = 0;
            return Encoding.Default;
        }

        /// <summary>
        /// Deletes the file on Dispose; the one-argument constructor swallows delete errors, while
        /// passing false rethrows them.
        /// </summary>
        public class AutoDelete : IDisposable
        {
            private readonly string pathname_;
            private readonly bool ignoreErrors_;
            
            public AutoDelete(string pathname)
            {
                pathname_ = pathname;
                ignoreErrors_ = true;
            }

            public AutoDelete(string pathname, bool ignoreErrors)
            {
                pathname_ = pathname;
                ignoreErrors_ = ignoreErrors;
            }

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
        }

        public delegate string TimeFunc();

        public static string MakeUniqueFile(string path,
                                            string prefix,
                                            string extension)
        {
            return MakeUniqueFile(path, prefix, extension, null);
        }

        public static string MakeUniqueFile(string path,
                                            string prefix,
                                            string extension,
                                            TimeFunc timeFunc)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    if (!Directory.Exists(path))
                        throw new ConfigException("Folder not found: " + path);
                }

                // Without timeFunc, names follow prefix, tick value, dash, attempt, extension,
                // e.g. "log5000-0.txt", then "log5000-1.txt".
                int countStart = Math.Abs(Environment.TickCount);
                // Up to 100 attempts with a 250 ms pause between them; with timeFunc, the name
                // only changes if timeFunc returns a new value.
                for (int count = 0; count < 100; count++)
                {
                    string filename;
                    if (timeFunc != null)
                        filename = string.Format("{0}_{1}.{2}", prefix, timeFunc(), extension);
                    else
                        filename = string.Format("{0}{1}-{2}.{3}", prefix, countStart, count, extension);

                    string pathname = Path.Combine(path, filename);

                    if (CreateFile(pathname))
                    {
                        return pathname;
                    }

                    Thread.Sleep(250);
                }
            }
            catch (IOException)
            {
            }

            // Reached after 100 failed attempts or an IOException; the system temp file lies
            // outside path and ignores prefix and extension.
            return Path.GetTempFileName();
        }

        private static bool CreateFile(string pathname)
        {
            if (!File.Exists(pathname))
            {
                try
                {
                    // FileMode.CreateNew fails if the file appeared after the Exists check, so two
                    // callers cannot claim the same name; the stream closes at once, leaving an
                    // empty file.
                    using (new FileStream(pathname, FileMode.CreateNew))
                        return true;
                }
                catch (IOException)
                {
                }
            }

            return false;
        }

        public static string ReadFileContents(string pathname)
        {
            using (StreamReader sr = new StreamReader(pathname))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
