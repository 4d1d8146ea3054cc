// Stand-in for the programming system's standard operations (namespace AlgoDioBase.StdOperations):
// power up and down, the JEDEC ID check, clearing, writing and reading status register 1, chip erase,
// and the main-array region (FlashOperationCrc32) with its program, verify, read and blank-check
// operations. All of them work through the SPI interface the algorithm hands them.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDioBase.StdOperations
{
    /// <summary>The members all standard operations share.</summary>
    public abstract class StdOperation : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        protected static readonly SQspiCommandParameters WriteStatus1 = new SQspiCommandParameters("Write Status Register 1", 0x01, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
        protected readonly AlgoFpgaApiv04 Api;
        protected readonly StdSpiAlgorithmSettings Settings;

        protected StdOperation(string name, bool modifiesDevice, AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings)
        {
            Name = name;
            ModifiesDevice = modifiesDevice;
            Api = api;
            Settings = settings;
        }

        public string Name { get; }
        public bool ModifiesDevice { get; }
        public bool Optional => false;
        public bool Enabled { get; set; } = true;
        public bool RunSerial => false;
        public virtual void Run() { }
        public bool Validate(Collection<DriverValidationError> errors) => false;
        public bool Test(Collection<DriverValidationError> errors) => false;
        public byte[] GetData(byte[] dat) => null;
        public byte[] PutData(byte[] dat) => null;
        public string Get(string msg) => null;
        public string Put(string cmd) => null;

        protected byte ReadStatusRegister1() => Api.ReadSpecialData(0x05, 1, 10).ResponseData[0];
    }

    /// <summary>Powers the device at the settings' voltage and clock, and resets the command interface.</summary>
    public class PowerUpOperation : StdOperation
    {
        public PowerUpOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings) : base("Power Up", false, api, settings) { }

        public override void Run()
        {
            float volts = (int)Settings.IoVoltage / 1000f;
            Api.VccPowerUp(volts);
            Api.VioPowerUp(volts);
            Api.ClockSpeed = Settings.ClockSpeed;
            Api.ResetCommandInterface();
        }
    }

    public class PowerDownOperation : StdOperation
    {
        public PowerDownOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings) : base("Power Down", false, api, settings) { }

        public override void Run()
        {
            Api.VioPowerUp(0);
            Api.VccPowerUp(0);
        }
    }

    /// <summary>Reads the JEDEC ID (0x9F) and refuses a device whose ID is not the settings' ChipId.</summary>
    public class IdCheckOperation : StdOperation
    {
        public IdCheckOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings) : base("ID Check", false, api, settings) { }

        public override void Run()
        {
            Api.ReadDataFifo(new SQspiCommandParameters("Read JEDEC ID", 0x9F, 1, 0, 1, 0), 0, 1, 3, out byte[] id);
            if (!id.SequenceEqual(Settings.ChipId))
            {
                throw new ViperException(ErrorCodes.VIPER_TEST_PART_ERROR,
                    $"Device ID mismatch - Expected:{Api.CreateStringFromBuffer("", Settings.ChipId).TrimEnd()} - Actual:{Api.CreateStringFromBuffer("", id).TrimEnd()}");
            }
        }
    }

    /// <summary>Writes status register 1 to 0 and verifies its writable bits.</summary>
    public class ClearStatusRegister : StdOperation
    {
        public ClearStatusRegister(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings) : base("Clear Status Register", true, api, settings) { }

        public override void Run()
        {
            spiApiResponse response = Api.WriteRegister(WriteStatus1, 0, 1);
            byte value = ReadStatusRegister1();
            if (response.Fail || (value & Settings.StatusRegisterMask) != 0)
                throw new ViperException(ErrorCodes.ClearSecurity, $"Failed to clear Status Register 1 - Actual:0x{value:X2} {response.ResponseString}");
        }
    }

    /// <summary>Status register 1 by the job: Check writes and verifies it, Blankcheck verifies it, otherwise it is read.</summary>
    public class StatusRegister : StdOperation
    {
        public byte Value { get; private set; }

        public StatusRegister(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings, int value) : base("Status Register", true, api, settings)
        {
            Value = (byte)value;
        }

        public override void Run()
        {
            if (Settings.JobOperation == JobOperation.Check)
            {
                spiApiResponse response = Api.WriteRegister(WriteStatus1, Value, 1);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.FailedProgram, $"Failed to write Status Register 1 - {response.ResponseString}");
            }
            byte actual = ReadStatusRegister1();
            if (Settings.JobOperation == JobOperation.Check || Settings.JobOperation == JobOperation.Blankcheck)
            {
                if ((actual & Settings.StatusRegisterMask) != Value)
                    throw new ViperException(ErrorCodes.FailedVerify, $"Status Register 1 - Expected:0x{Value:X2} - Actual:0x{actual:X2}");
                return;
            }
            Value = actual;
            Logger.Info($"Read - Status Register 1: 0x{actual:X2}");
        }
    }

    public class ChipErase : StdOperation
    {
        public ChipErase(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings) : base("Chip Erase", true, api, settings) { }

        public override void Run()
        {
            Api.EraseDevice(new SQspiCommandParameters("Chip Erase", 0xC7, 1, 0, 0, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF), 1,
                            (uint)(Settings.NumUserPages * Settings.PageSize), 0);
            spiApiResponse response = Api.EndVerifyData(Settings.EraseTimeoutMs);
            if (response.Fail)
                throw new ViperException(ErrorCodes.EraseFailed, $"Chip Erase - {response.ResponseString}");
        }
    }

    /// <summary>The main array: NumUserPages pages, programmed, verified, read and blank-checked with the commands given.</summary>
    public class FlashOperationCrc32 : MemoryRegionV4
    {
        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> properties, AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings,
                                   SQspiCommandParameters read, SQspiCommandParameters verify, SQspiCommandParameters program)
            : base(name, numUserPages, settings.PageSize, 0, settings.BlankState, settings.PageSize, false, 0, properties)
        {
            Operations.Add(new FlashPageOperation("Program " + name, api, settings, program, true));
            Operations.Add(new FlashPageOperation("Verify " + name, api, settings, verify, false));
            Operations.Add(new FlashReadOperation("Read " + name, api, settings, read));
            BlankCheckOperation.Add(new FlashBlankCheckOperation("Blank Check " + name, api, settings, read));
        }
    }

    /// <summary>Programs the pages handed to it (counting ProgrammedBytes), or compares them with the device.</summary>
    public class FlashPageOperation : StdOperation, IConsumeDataV3
    {
        private readonly SQspiCommandParameters _command;

        public FlashPageOperation(string name, AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings, SQspiCommandParameters command, bool program)
            : base(name, program, api, settings)
        {
            _command = command;
        }

        public long SliceSize => Settings.PageSize;
        public void BeginRange(IMemoryRegion region, long startSliceIndex) { }
        public void EndRange() { }
        public void EndRange(int[] rangeCrcs) { }

        public void BeginWrite(IMultiSlice slice)
        {
            Check(ModifiesDevice
                ? Api.BeginWriteData(_command, slice.NumberOfSlices, Settings.PageSize, slice.SliceOffset)
                : Api.BeginVerifyData(_command, slice.NumberOfSlices, Settings.PageSize, Settings.PageSize, slice.SliceOffset), slice);
        }

        public void EndWrite(IMultiSlice slice)
        {
            Check(Api.EndVerifyData(20000), slice);
            if (ModifiesDevice)
                Settings.ProgrammedBytes += (uint)slice.Length;
        }

        private void Check(spiApiResponse response, IMultiSlice slice)
        {
            if (response.Fail)
                throw new ViperException(ModifiesDevice ? ErrorCodes.DeviceProgramFail : ErrorCodes.DeviceVerifyFail, $"{Name} - Page:0x{slice.SliceOffset:X} - {response.ResponseString}");
        }
    }

    /// <summary>Compares the pages with the blank state.</summary>
    public class FlashBlankCheckOperation : FlashPageOperation, IRepeatDataV3
    {
        public FlashBlankCheckOperation(string name, AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings, SQspiCommandParameters command)
            : base(name, api, settings, command, false)
        {
            RepeatData = Enumerable.Repeat(settings.BlankState, (int)settings.PageSize).ToArray();
        }

        public long RepeatLength { get => RepeatData.Length; set { } }
        public byte[] RepeatData { get; set; }
    }

    public class FlashReadOperation : StdOperation, IProduceData
    {
        private readonly SQspiCommandParameters _command;

        public FlashReadOperation(string name, AlgoFpgaApiv04 api, StdSpiAlgorithmSettings settings, SQspiCommandParameters command)
            : base(name, false, api, settings)
        {
            _command = command;
            SliceSize = settings.PageSize;
        }

        public long SliceSize { get; set; }
        public void BeginRange(IMemoryRegion region, long startSliceIndex) { }
        public void EndRange() { }

        public void Read(IMultiSlice dataSlice)
        {
            Api.ReadData(_command, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)Settings.PageSize, dataSlice.Data, (uint)Settings.BusyTimeoutMs);
        }
    }
}
