/*
 * Drives each algorithm's job flows through Bench runs on a simulated chip, then checks the chip
 * memory, read-back files, output text and device info. The Algorithms table feeds the theories,
 * and JobFlows trims it for tests that need no second flow. Most tests program the chip with the
 * Program helper and then start a second run on the same bench, so they rely on the chip's state
 * lasting between runs of one Bench. Region files come from DataRegions and hold data fixed by
 * region and seed, so a test can rebuild the expected bytes with RegionData.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlgoAdeAt25.Tests
{
    /// <summary>The jobs each algorithm offers, run through the host runner on the simulated chip.</summary>
    public class JobTests
    {
        // algorithm, job flow, second flow, regions beside Flash
        public static TheoryData<string, string, string, int> Algorithms => new()
        {
            { "AlgoAt25SFxxxxC", "JobSettings", "RegionSettings", 3 }, { "AlgoAt25SL321", "Pgm", "Bce", 1 },
            { "AlgoAt25EUxxxxA", "Job", "Run", 3 }, { "AlgoAt25SF081", "Test", "Bce", 3 }, { "AlgoAt25SF081B", "Run", "Simulate", 3 },
            { "AlgoAt25XE512C", "Program", "Read", 1 }, { "AlgoAt25DNxxx", "Execute", "Verify", 1 }, { "AlgoAt25FF161A", "Normal", "EmergencyRamp", 3 },
        };

        /// <summary>
        /// Keeps columns 0, 1 and 3 of each Algorithms row and drops the second flow, so each row
        /// matches the (algorithm, jobFlow, regions) parameters.
        /// </summary>
        public static IEnumerable<object[]> JobFlows => Algorithms.Select(row => new[] { row[0], row[1], row[3] });

        /// <summary>
        /// Region 0 gets 1000 bytes and every other region 64, with region added to seed.
        /// RegionData(2, 7) is Bench.Data(64, 9), so different seeds give different contents for
        /// the same region.
        /// </summary>
        private static byte[] RegionData(int region, int seed = 0) => Bench.Data(region == 0 ? 1000 : 64, seed + region);

        private static string DataRegions(Bench bench, int regions, int seed = 0)
        {
            // Writes regions + 1 files, one for Flash and one for each other region.
            // DataRegions(bench, 3) yields --region 0=…data0-0.bin through --region
            // 3=…data0-3.bin.
            return string.Join(" ", Enumerable.Range(0, regions + 1).Select(i => $"--region {i}={bench.File($"data{seed}-{i}.bin", RegionData(i, seed))}"));
        }

        private static string Program(Bench bench, string algorithm, string flow, int regions)
        {
            // Returns the command so that callers build later runs from the same region data and
            // register setting.
            string command = $"{algorithm} {flow} --bce 3 {DataRegions(bench, regions)} --set StatusReg1=0x80";
            Assert.Null(bench.Run(command).Failure);
            return command;
        }

        [Theory, MemberData(nameof(JobFlows))]
        public void ProgramAndVerify_LeavesTheDataAndRegistersOnTheChip(string algorithm, string jobFlow, int regions)
        {
            using var bench = new Bench();

            var run = bench.Run($"{algorithm} {jobFlow} --bce 3 {DataRegions(bench, regions)} --set StatusReg1=0x80");

            Assert.Null(run.Failure);
            // Only the first 1000 bytes are compared because region 0 holds 1000 bytes of data.
            Assert.Equal(RegionData(0), run.Chip.MainArray[..1000]);
            // The byte just past the data must still be 0xFF, showing nothing was written beyond
            // the region.
            Assert.Equal(0xFF, run.Chip.MainArray[1000]);
            Assert.Equal(0x80, run.Chip.StatusRegisters[0]);
        }

        [Theory, MemberData(nameof(JobFlows))]
        public void VerifyOnly_PassesOnTheProgrammedChip_FailsOnOtherData(string algorithm, string jobFlow, int regions)
        {
            using var bench = new Bench();
            Program(bench, algorithm, jobFlow, regions);

            // With --process 1 and the same seed-0 data, the run must pass against the chip the
            // earlier run programmed.
            Assert.Null(bench.Run($"{algorithm} {jobFlow} --process 1 {DataRegions(bench, regions)} --set StatusReg1=0x80").Failure);
            // Seed 7 builds different bytes for each region, so this run has to report a verify
            // mismatch.
            var other = bench.Run($"{algorithm} {jobFlow} --process 1 {DataRegions(bench, regions, seed: 7)} --set StatusReg1=0x80");

            Assert.Contains("Verify", other.Failure);
            Assert.Contains("Mismatch at address 0x", other.Failure);
        }

        [Theory, MemberData(nameof(Algorithms))]
        public void SecondFlow_ReadsBackTheRegionsAndRegisters(string algorithm, string jobFlow, string readFlow, int regions)
        {
            using var bench = new Bench();
            Program(bench, algorithm, jobFlow, regions);
            // Names the files the read flow fills, one for each region from 0 to regions.
            string backRegions = string.Join(" ", Enumerable.Range(0, regions + 1).Select(i => $"--region {i}={bench.File($"back{i}.bin")}"));

            var read = bench.Run($"{algorithm} {readFlow} {backRegions}");

            // AlgoAt25SF081's second flow is Bce, so on a programmed chip it fails at page 0
            // instead of reading back.
            if (algorithm == "AlgoAt25SF081")
            {
                // Its second flow (Bce) blank-checks the regions.
                Assert.Contains("Blank Check Flash - Page:0x0 - Mismatch", read.Failure);
                return;
            }
            Assert.Null(read.Failure);
            for (int i = 0; i <= regions; i++)
                Assert.Equal(RegionData(i), File.ReadAllBytes(bench.File($"back{i}.bin"))[..RegionData(i).Length]);
            // Either output wording passes, so algorithms that print the register differently
            // share this check.
            Assert.Matches("StatusReg1 = 0x80|Status Register 1 value from device: 80", bench.Output);
        }

        // algorithm, job flow, unique ID bytes it reports, the field with the programmed bytes
        public static TheoryData<string, string, int, string> DeviceInfoFields => new()
        {
            { "AlgoAt25SFxxxxC", "JobSettings", 16, "DEV_INF" }, { "AlgoAt25EUxxxxA", "Job", 16, "BLOG" },
            { "AlgoAt25SF081B", "Run", 8, "ProgrammedBytes" }, { "AlgoAt25DNxxx", "Execute", 64, "ProgrammedBytes" },
            { "AlgoAt25XE512C", "Program", 64, null }, { "AlgoAt25FF161A", "Normal", 128, null },
            { "AlgoAt25SL321", "Pgm", 0, null }, { "AlgoAt25SF081", "Test", 0, null },
        };

        /// <summary>
        /// A uniqueIdBytes of 0 skips the ID check and a null field skips the programmed-bytes
        /// check. The table's last four rows (uniqueIdBytes 0 or field null) use this.
        /// </summary>
        [Theory, MemberData(nameof(DeviceInfoFields))]
        public void DeviceInfo_CarriesTheUniqueIdAndProgrammedBytesTheRunRead(string algorithm, string jobFlow, int uniqueIdBytes, string programmedField)
        {
            using var bench = new Bench();

            var run = bench.Run($"{algorithm} {jobFlow} --bce 3 {DataRegions(bench, 0)}");

            JObject info = JObject.Parse(run.DeviceInfo);
            Assert.NotEmpty(info.Properties());
            if (uniqueIdBytes > 0)
                Assert.Contains(run.Chip.CreateStringFromBuffer("", run.Chip.UniqueId[..uniqueIdBytes]).TrimEnd(), run.DeviceInfo);
            if (programmedField != null)
                Assert.Equal("00000400", (string)info.SelectToken("$.." + programmedField));
        }

        [Fact]
        public void CheckBeforeErase_ReportsTheContents_ThenErasesAndPrograms()
        {
            using var bench = new Bench();
            Program(bench, "AlgoAt25SFxxxxC", "JobSettings", 3);

            // --bce 4 with seed-5 data runs against a chip already programmed with seed 0, so
            // flash and Security Register 3 are not blank.
            var run = bench.Run($"AlgoAt25SFxxxxC JobSettings --bce 4 {DataRegions(bench, 3, seed: 5)}");

            Assert.Null(run.Failure);
            Assert.Contains("Flash is not blank: Blank Check Flash - Page:0x0 - Mismatch", bench.Output);
            Assert.Contains("Security Register 3 is not blank", bench.Output);
            // The run reports the old contents but must still succeed and leave the new seed-5
            // data in place.
            Assert.Equal(RegionData(0, seed: 5), run.Chip.MainArray[..1000]);
        }

        [Fact]
        public void AlgoAt25_ProgramFlowPrograms_BlankFlowClearsErasesBlankChecksAndReadsBack()
        {
            using var bench = new Bench();
            Assert.Null(bench.Run($"AlgoAt25 Program {DataRegions(bench, 0)}").Failure);
            var programmed = bench.Run($"AlgoAt25 Blank --process 1 --region 0={bench.File("before.bin")}");
            Assert.Null(programmed.Failure);
            Assert.Equal(RegionData(0), File.ReadAllBytes(bench.File("before.bin"))[..1000]);
            // A nonzero status register is stored on the bench's chip so the Blank run that
            // follows has a value to clear to 0.
            programmed.Chip.StatusRegisters[0] = 0x8C;
            programmed.Chip.Save(bench.Chip);

            var blank = bench.Run($"AlgoAt25 Blank --bce 3 --region 0={bench.File("after.bin")}");

            Assert.Null(blank.Failure);
            Assert.Equal(0, blank.Chip.StatusRegisters[0]);
            Assert.All(File.ReadAllBytes(bench.File("after.bin")), b => Assert.Equal(0xFF, b));
            Assert.Contains("SecurityRegVersion", blank.DeviceInfo);
        }
    }
}
