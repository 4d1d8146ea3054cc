/*
 * Checks, for each algorithm's job flow, that a status register value outside the register's mask
 * is refused with a settings error.
 */
using Xunit;

namespace AlgoAdeAt25.Tests
{
    public class SettingsTests
    {
        // The job flow of each algorithm with configurable registers.
        public static TheoryData<string, string> Algorithms => new()
        {
            { "AlgoAt25SFxxxxC", "JobSettings" }, { "AlgoAt25SL321", "Pgm" }, { "AlgoAt25EUxxxxA", "Job" }, { "AlgoAt25SF081", "Test" },
            { "AlgoAt25SF081B", "Run" }, { "AlgoAt25XE512C", "Program" }, { "AlgoAt25DNxxx", "Execute" }, { "AlgoAt25FF161A", "Normal" },
        };

        [Theory, MemberData(nameof(Algorithms))]
        public void Validate_RefusesRegisterValueOutsideItsMask(string algorithm, string flow)
        {
            using var bench = new Bench();
            // A run with default settings must succeed first, so the refusal below comes from the
            // --set value alone.
            Assert.Null(bench.Run($"{algorithm} {flow}").Failure);

            // 0xFF is expected to fall outside StatusReg1's usable mask, while JobTests passes
            // 0x80 through for every algorithm.
            var refused = bench.Run($"{algorithm} {flow} --set StatusReg1=0xFF");

            Assert.StartsWith("Settings refused:", refused.Failure);
            Assert.Contains("Invalid value in Status Register", refused.Failure);
            Assert.Contains("Usable bit Mask", refused.Failure);
        }
    }
}
