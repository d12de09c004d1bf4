using System;

namespace USAddressingWebService
{
    /// <summary>
    /// Helpers about the machine the service runs on.
    /// </summary>
    public static class AddressHelper
    {
        /// <summary>
        /// True when the operating system is 64-bit, whatever the bitness of this process.
        /// </summary>
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
