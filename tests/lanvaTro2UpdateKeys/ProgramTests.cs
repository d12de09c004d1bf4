/*
 * Runs the lanvaTro2UpdateKeys entry point through reflection to check its exit codes for a bad
 * argument pair and for a stop request when no instance is running.
 */
using System;
using System.Reflection;
using lanvaTro2UpdateKeys;
using Xunit;

namespace Tests.lanvaTro2UpdateKeys
{
    public class ProgramTests
    {
        private static int Main(params string[] args)
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The array is wrapped in an object array so Invoke passes it as Main's single
            // string[] parameter instead of spreading it over several parameters.
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void AnInvalidArgumentEndsWithOne()
        {
            Assert.Equal(1, Main("/quiet", "/restart"));
        }

        [Fact]
        public void StopWithNothingRunningSaysSo()
        {
            Exception e = Assert.Throws<Exception>(() => UpdateKeys.Stop());
            Assert.Equal("Cannot find a running lanvaTro2UpdateKeys.", e.Message);
            Assert.Equal(1, Main("/quiet", "/stop"));
        }
    }
}
