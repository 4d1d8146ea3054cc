/*
 * These tests drive device algorithms through the bench's host runner against one simulated chip
 * file per test. That file is saved after each run and loaded by the next, so each test first runs
 * a job that leaves the chip in a chosen state. It then runs the job under test and checks the
 * runner's Failure text or the saved chip contents. The runs within a test depend on each other,
 * so their order matters.
 */
using System.Linq;
using Xunit;

namespace AlgoAdeAt25.Tests
{
    /// <summary>The checks the algorithms make before and after programming.</summary>
    public class ErrorPathTests
    {
        [Fact]
        public void ChipWithAnotherId_IsRefused()
        {
            using var bench = new Bench();
            // Running a different algorithm first creates a chip carrying that algorithm's ID. The
            // AlgoAt25DNxxx run then loads this chip, so its ID check meets a device it does not
            // expect.
            Assert.Null(bench.Run("AlgoAt25SFxxxxC JobSettings").Failure);

            var run = bench.Run($"AlgoAt25DNxxx Execute --bce 3 --region 0={bench.File("data.bin", Bench.Data(100, 1))}");

            Assert.Equal("ID Check: Device ID mismatch - Expected:1F 42 00 - Actual:1F 68 81", run.Failure);
        }

        [Fact]
        public void LockedSecurityRegister_IsRefusedBeforeErasingOrProgramming()
        {
            using var bench = new Bench();
            string flash = $"--region 0={bench.File("flash.bin", Bench.Data(300, 1))}";
            // The first run programs seed-1 data and applies StatusReg2=0x0A to the chip. The next
            // run adds region 1 and must stop before erasing, which the main-array check below
            // confirms.
            Assert.Null(bench.Run($"AlgoAt25SFxxxxC JobSettings --bce 3 {flash} --set StatusReg2=0x0A").Failure);

            var run = bench.Run($"AlgoAt25SFxxxxC JobSettings --bce 3 --region 0={bench.File("other.bin", Bench.Data(300, 2))} " +
                                $"--region 1={bench.File("sr1.bin", Bench.Data(64, 3))} --set StatusReg2=0x0A");

            Assert.StartsWith("Check Security Register Protection: One or more programming enabled Security Register is already protected", run.Failure);
            // The first 300 bytes still holding seed-1 data, not seed-2 data, proves neither erase
            // nor program reached the main array.
            Assert.Equal(Bench.Data(300, 1), run.Chip.MainArray[..300]);
        }

        [Fact]
        public void SecurityByteLockDown_IsWrittenAndVerified_ThenOtpProgrammingIsRefused()
        {
            using var bench = new Bench();
            string otp = $"--region 1={bench.File("otp.bin", Bench.Data(64, 1))}";

            var locked = bench.Run($"AlgoAt25SL321 Pgm --bce 3 {otp} --set SecurityReg=0x02");
            var verified = bench.Run($"AlgoAt25SL321 Pgm --process 1 {otp} --set SecurityReg=0x02");
            // The refused run repeats the first run's exact command line, so only the chip state
            // left by the first run can explain the different outcome.
            var refused = bench.Run($"AlgoAt25SL321 Pgm --bce 3 {otp} --set SecurityReg=0x02");

            Assert.Null(locked.Failure);
            Assert.Equal(0x02, locked.Chip.SecurityByte);
            Assert.Null(verified.Failure);
            Assert.StartsWith("Check OTP protection: Security OTP area is already protected", refused.Failure);
        }

        [Fact]
        public void ProgrammingOverDataWithoutErase_IsCaughtByVerify()
        {
            using var bench = new Bench();
            Assert.Null(bench.Run($"AlgoAt25EUxxxxA Job --bce 3 --region 0={bench.File("first.bin", Enumerable.Repeat((byte)0x0F, 512).ToArray())}").Failure);

            // This run has no --bce option, so nothing erases the 0x0F bytes left by the first
            // run. The expected actual 0x00 is 0x0F AND 0xF0, the result when programming can only
            // clear bits.
            var run = bench.Run($"AlgoAt25EUxxxxA Job --region 0={bench.File("second.bin", Enumerable.Repeat((byte)0xF0, 512).ToArray())}");

            Assert.Equal("Verify Flash: Verify Flash - Page:0x0 - Mismatch at address 0x000000 - Expected:0xF0 - Actual:0x00", run.Failure);
        }

        [Fact]
        public void StatusRegisterLock_NeedsTheProtectBits_IsWrittenAndVerified()
        {
            using var bench = new Bench();
            const string lockSettings = "--set Enabled=true --set LockStatusRegisterOption=LockStatusRegister";

            // Without StatusReg1 and StatusReg2, the lock settings alone must be refused. The two
            // assertions below show both missing-bit errors are reported in one failure.
            var refused = bench.Run($"AlgoAt25FF161A Normal {lockSettings}");
            var locked = bench.Run($"AlgoAt25FF161A Normal {lockSettings} --set StatusReg1=0x80 --set StatusReg2=0x03");
            var verified = bench.Run($"AlgoAt25FF161A Normal --process 1 {lockSettings} --set StatusReg1=0x80 --set StatusReg2=0x03");

            Assert.Contains("Status Register Lock Command requires that SRP0 Bit[7] must be set", refused.Failure);
            Assert.Contains("Status Register Lock Command requires that SRP1 Bit[1] must be set", refused.Failure);
            Assert.Null(locked.Failure);
            Assert.Equal(0x80, locked.Chip.StatusRegisters[4] & 0x80);
            Assert.Null(verified.Failure);
        }
    }
}
