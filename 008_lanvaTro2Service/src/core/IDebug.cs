using System;
using System.Collections.Generic;

namespace core
{
   /// <summary>Software debug levels.</summary>
   public enum DebugLevel
   {
      /// <summary>Disabled.</summary>
      Disabled = 0,
      /// <summary>Not much detail.</summary>
      Info = 1,
      /// <summary>Only SQL.</summary>
      Sql = 2,
      /// <summary>Object creation and disposal.</summary>
      Objects = 3,
      /// <summary>Full debug.</summary>
      Full = 4,
      /// <summary>Mega debug.</summary>
      Mega = 5
   };

   /// <summary>
   /// This is the logging contract shared by NoDebug and FullDebug. Initialize is called before
   /// WriteLine, and Dispose stops the logging.
   /// </summary>
   public interface IDebug : IDisposable
   {
      List<string> Warnings { get; }
      void Initialize();
      void WriteLine(DebugLevel level, string line);
   }
}
