using System;
using System.IO;
using AlgoHost;
using Xunit;

// The runs print to the console, which each test reads back: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlgoAdeAt25.Tests
{
    /// <summary>A folder for one test's chip and data files, and the host runner's command line over it.</summary>
    internal sealed class Bench : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("at25-").FullName;

        public string Chip => Path.Combine(_dir, "chip.bin");

        public string File(string name, byte[] data = null)
        {
            string path = Path.Combine(_dir, name);
            if (data != null)
                System.IO.File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>Runs a job as the example does: "ALGORITHM FLOW --option value ..." with the chip file added.</summary>
        public HostRunner Run(string command)
        {
            HostRunner runner = HostRunner.Parse($"{command} --chip {Chip}".Split(' ', StringSplitOptions.RemoveEmptyEntries));
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                runner.Run();
            }
            finally
            {
                Console.SetOut(console);
            }
            Output = output.ToString();
            return runner;
        }

        /// <summary>What the last run printed.</summary>
        public string Output { get; private set; }

        public static byte[] Data(int length, int seed)
        {
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        public void Dispose() => Directory.Delete(_dir, true);
    }
}
