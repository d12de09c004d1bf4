/*
 * A do-nothing IDebug: every call is ignored and Warnings returns a new empty list each time.
 */
using System.Collections.Generic;

namespace core
{
   public sealed class NoDebug : IDebug
   {
      public static NoDebug NewInstance() { return new NoDebug(); }

      NoDebug() { }

      public void Dispose() { }
      public List<string> Warnings { get { return new List<string>(); } }

      public void Initialize() { }
      public void WriteLine(DebugLevel level, string line) { }
   }
}
