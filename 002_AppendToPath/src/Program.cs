/*
 * Adds the directory given as the first argument to the machine-wide PATH unless its text already
 * appears there.
 */
using System;
using System.Linq;

namespace AppendToPath {
    class Program {
        static void Main(string[] args) {
            
            // Indexing args with no arguments throws IndexOutOfRangeException.
            string dirtocheck = args[0];

            string currentPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? "";

            string name = "PATH";

            string value = currentPath + ";" + dirtocheck;

            EnvironmentVariableTarget scope = EnvironmentVariableTarget.Machine;
            
            // This is a case-sensitive substring test, so "C:\Tools" counts as present when
            // "C:\Tools2" is listed.
            if (!currentPath.Contains(dirtocheck))
            {
                Environment.SetEnvironmentVariable(name, value, scope);
            }
            

        }
    }
}
