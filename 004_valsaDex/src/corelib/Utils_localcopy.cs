using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;

namespace corelib
{
    #region Utils

    internal static class Utils
    {
        /// <summary>
        /// Accepts the same forms as TryParseBool; any other text throws an XmlException naming the
        /// bad value.
        /// </summary>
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
            // A null string throws here. Whitespace is removed and case ignored before matching.
            str = str.Trim();
            switch (str.ToLower())
            {
                case "1":
                case "true":
                case "yes":
                    value = true;
                    return true;

                // Blank or whitespace-only text counts as a valid false, not a parse failure.
                case "":
                case "0":
                case "false":
                case "no":
                    value = false;
                    return true;

                // An unrecognised value returns false, and the out value is also false.
                default:
                    value = false;
                    return false; 
            }
        }
    }

    #endregion

    #region FileUtils

    /// <summary>
    /// FileUtils
    /// </summary>
    internal class FileUtils
    {
        /// <summary>
        /// Determines the encoding of a given file.
        /// </summary>
        /// <param name="pathname">The path and name of the file</param>
        /// <returns>The encoding of the given file</returns>
        public static Encoding DetermineFileEncoding(string pathname)
        {
            // Only the first four bytes are read. A file shorter than four bytes falls back to
            // Encoding.Default, even if it starts with a two- or three-byte BOM.
            using (FileStream stream = new FileStream(pathname, FileMode.Open, FileAccess.Read))
            {
                byte[] bytes = new byte[4];
                if (stream.Read(bytes, 0, 4) == 4)
                {
                    int bomLength;
                    return DetermineFileEncoding(bytes, 0, out bomLength);
                }
                return Encoding.Default;
            }
        }

        /// <summary>
        /// Determines the encoding of a given file.
        /// Based upon: http://unicode.org/faq/utf_bom.html#GB2
        /// </summary>
        /// <param name="buffer">a buffer of bytes</param>
        /// <param name="index">offset into the buffer</param>
        /// <param name="bomLength">returns the length of the BOM</param>
        /// <returns>The encoding referenced by the byte order mark</returns>
        public static Encoding DetermineFileEncoding(byte[] buffer, int index, out int bomLength)
        {
            int remaining = buffer.Length - index;
            // Four bytes must remain from index, even for the shorter BOMs, because the UTF-32
            // check reads index+3.
            if (remaining < 4)
            {
                throw new ArgumentOutOfRangeException("Requires at least four bytes");
            }

            if (buffer[index] == 0xEF && buffer[index + 1] == 0xBB && buffer[index + 2] == 0xBF)
            {
                bomLength = 3;
                return Encoding.UTF8;
            }
            // UTF-32 little-endian (FF FE 00 00) also starts with FF FE, so it is reported here as
            // UTF-16 with a two-byte BOM.
            if (buffer[index] == 0xFF && buffer[index + 1] == 0xFE)
            {
                bomLength = 2;
                return Encoding.Unicode;
            }
            if (buffer[index] == 0xFE && buffer[index + 1] == 0xFF)
            {
                bomLength = 2;
                return Encoding.BigEndianUnicode;
            }
            if (buffer[index] == 0x00 && buffer[index + 1] == 0x00 && buffer[index + 2] == 0xFE && buffer[index + 3] == 0xFF)
            {
                // Example: bytes 00 00 FE FF give bomLength 4, so a reader skips the first four
                // bytes.
                bomLength = 4;
                // Big-endian UTF-32.
                return new UTF32Encoding(true, true);
            }
            // No BOM recognised: the length is 0 and the system default ANSI code page is assumed.
            bomLength = 0;
            return Encoding.Default;
        }

        /// <summary>
        /// Make a file name that does not collide with other extant file names
        /// </summary>
        /// <param name="path">The path to where the file will be created</param>
        /// <param name="prefix">The prefix for the file name</param>
        /// <param name="extension">The file extension (without a .)</param>
        /// <returns>A unique file path and name</returns>
        public static string MakeUniqueFile(string path, string prefix, string extension)
        {
            // With no time function, names use the tick count and the attempt number.
            return MakeUniqueFile(path, prefix, extension, null);
        }

        /// <summary>
        /// Make a file name that does not collide with other extant file names
        /// </summary>
        /// <param name="path">The path to where the file will be created</param>
        /// <param name="prefix">The prefix for the file name</param>
        /// <param name="extension">The file extension (without a .)</param>
        /// <param name="timeFunc">provides the middle part of the name</param>
        /// <returns>A unique file path and name</returns>
        public static string MakeUniqueFile(string path, string prefix, string extension, TimeFunc timeFunc)
        {
            // We want to create a unique file name.
            //
            // To try and make this faster, we combine three things to
            // create an initial file name which is likely to be unique:
            //
            //  * the prefix
            //  * the number of milliseconds since machine startup
            //  * an integer count to get several in the same millisecond
            //
            // Note that this is determined without checking the file system
            // and it may be that another program is also creating a file of
            // the same name, so the file is created with FileMode.CreateNew
            // thus ensuring that the file is unique.
            //
            // If the file already exists, we simply wait for a while (250ms)
            // and try again with the next count.

            // As a last resort, to avoid throwing an IOException,
            // we return the filename from GetTempFileName.

            try
            {
                // Make sure the containing folder exists.
                if (!Directory.Exists(path))
                {
                    // Checked again after creating, so a folder that still cannot be seen is
                    // reported as a ConfigException instead of failing later.
                    Directory.CreateDirectory(path);
                    if (!Directory.Exists(path))
                    {
                        throw new ConfigException("Folder not found: " + path);
                    }
                }

                // Take the absolute value so that millisecond values wrapped 
                // to negative numbers don't put a '-' sign into the file name.
                int milliseconds = Math.Abs(Environment.TickCount);

                // Allow 100 attempts to generate a name.
                for (int attempt = 0; attempt < 100; attempt++)
                {
                    // Form the candidate file name.
                    string file;
                    // A supplied function's value is used on every attempt, so if it returns the
                    // same text each time, every retry tries the same name.
                    if (timeFunc != null)
                    {
                        file = string.Format("{0}_{1}.{2}", prefix, timeFunc(), extension);
                    }
                    else
                    {
                        // Example: prefix "log", 123456 ms, attempt 2, extension "txt" gives
                        // "log123456-2.txt". The milliseconds value is fixed for the whole loop,
                        // so only the attempt number changes between tries.
                        file = string.Format("{0}{1}-{2}.{3}", prefix, milliseconds, attempt, extension);
                    }

                    // Join it to the folder path.
                    string pathname = System.IO.Path.Combine(path, file);

                    // Create the file if it's not already taken.
                    if (CreateFile(pathname))
                    {
                        // CreateFile has already made the file empty on disk, so the caller gets a
                        // file that exists and belongs to this call.
                        return pathname;
                    }

                    // Wait a short time (250 ms).
                    System.Threading.Thread.Sleep(250);
                }
            }
            catch (IOException)
            {
            }
            // As a last resort, return a default (unique) file name.
            return System.IO.Path.GetTempFileName();
        }

        /// <summary>
        /// Create a file if does not already exist and return true,
        /// but if the file already exists, just return false.
        /// </summary>
        /// <param name="pathname">The path and name of the file</param>
        /// <returns>True if the file was created succesfuly, false otherwise</returns>
        private static bool CreateFile(string pathname)
        {
            // The Exists test is only a quick filter. FileMode.CreateNew is what actually prevents
            // a name collision when another process creates the file at the same time.
            if (!System.IO.File.Exists(pathname))
            {
                try
                {
                    // The stream is closed straight away, leaving an empty file that reserves the
                    // name.
                    using (FileStream stream = new FileStream(pathname, FileMode.CreateNew))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Read the contents of the specified file
        /// </summary>
        /// <param name="pathname">The path and name of the file</param>
        /// <returns>The contents of the specified file</returns>
        public static string ReadFileContents(string pathname)
        {
            // StreamReader detects a BOM; with none, it reads the text as UTF-8.
            using (StreamReader reader = new StreamReader(pathname))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// An IDisposable object intended for deleting a file when it goes out
        /// of scope when used in a using() statement.
        /// </summary>
        public class AutoDelete : IDisposable
        {
            /// <summary>
            /// Create an object that will guarantee to have
            /// attempted to delete the file by the end of the using scope.
            /// Any exceptions that occur while deleting are silently discarded.
            /// </summary>
            /// <param name="pathname">The path to the file</param>
            public AutoDelete(string pathname)
            {
                // This overload always ignores delete errors.
                this.pathname_ = pathname;
                this.ignoreErrors_ = true;
            }

            /// <summary>
            /// Create an object that will guarantee to have
            /// attempted to delete the file by the end of the using scope.
            /// </summary>
            /// <param name="pathname">The path to the file</param>
            /// <param name="ignoreErrors">If true, silently discard any raised exceptions</param>
            public AutoDelete(string pathname, bool ignoreErrors)
            {
                this.pathname_ = pathname;
                this.ignoreErrors_ = ignoreErrors;
            }

            #region IDisposable Members

            /// <summary>
            /// Dispose method.  Attempts to delete the file.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    // File.Delete does not throw if the file is already gone, so disposing twice
                    // is harmless.
                    System.IO.File.Delete(this.pathname_);
                }
                catch
                {
                    if (!this.ignoreErrors_)
                    {
                        // Rethrows with the original stack trace; only used when ignoreErrors was
                        // false.
                        throw;
                    }
                }
            }

            #endregion

            #region Fields

            private readonly string pathname_;
            private readonly bool ignoreErrors_;

            #endregion
        }

        /// <summary>
        /// Delegate to provide the middle part of a multipart filename.
        /// </summary>
        /// <returns>The middle part of a multipart filename</returns>
        public delegate string TimeFunc();
    }

    #endregion
}
