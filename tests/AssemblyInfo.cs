using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The device tests drive stand-ins in real time; one test at a time keeps their timing.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valvalix.Tests
{
    static class TestRun
    {
        /// <summary>
        /// The SDK's cache lives in the temporary folder: each run gets a fresh one.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("valvalix-tests-").FullName);
        }
    }
}
