using System;
using System.Collections.Generic;

namespace core
{
    /// <summary>
    /// Base instance debug
    /// </summary>
    public sealed class NoDebug : IDebug, IDisposable
    {
        /// <summary>
        /// Get a new instance
        /// </summary>
        public static NoDebug NewInstance()
        {
            // The only way to create an instance, since the constructor is private; every call
            // returns a new object.
            return new NoDebug();
        }

        /// <summary>
        /// Ensure that this class is only created through NewInstance
        /// </summary>
        private NoDebug()
        {
        }

        /// <summary>
        /// Releases resources; there are none to release
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Gets the warnings contained within the logger
        /// <para>this property always returns an empty list
        /// </para>
        /// </summary>
        /// <value>The warnings.</value>
        public List<string> Warnings
        {
            // Returns a new empty list each time, so anything added to it is discarded.
            get { return new List<string>(); }
        }

        /// <summary>
        /// Initialises this instance.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Ignores the specified line.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="line">The line.</param>
        public void WriteLine(DebugLevel level, string line)
        {
        }
    }
}
