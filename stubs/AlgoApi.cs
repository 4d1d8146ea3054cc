// Stand-in for the programming system's algorithm API (namespace AlgoApi): the SPI command
// description, the responses, the interfaces the algorithms call and the enums they name.
// The simulated chip that implements the interfaces is in AlgoFpgaApiv04.cs.
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoApi
{
    /// <summary>An operation the host runs by calling Run().</summary>
    public interface IRun : IOperation
    {
        bool RunSerial { get; }
        void Run();
        byte[] GetData(byte[] dat);
        byte[] PutData(byte[] dat);
    }

    public interface IAlgoApi
    {
        ClockFrequency ClockSpeed { set; }
        string CreateStringFromBuffer(string prefix, byte[] buffer);
        spiApiResponse WriteRegister(SQspiCommandParameters cmd, uint value, uint count);
        apiResponseDetails ReadSpecialData(byte cmd, uint count, uint position, uint option = 0);
        apiResponseDetails ReadSpecialMemory(byte[] cmd, uint count, uint position, uint bits, uint option = 0);
        void EraseDevice(SQspiCommandParameters cmd, uint blocks, uint blockSize, uint address);
        spiApiResponse EndVerifyData(int timeoutMs);
        bool SendCommand(out uint status, byte cmd, uint arg1, uint arg2, uint arg3);
        spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, long slices, long pageSize, long sliceSize, long page);
        spiApiResponse BeginWriteData(SQspiCommandParameters cmd, long slices, long pageSize, long page);
        void ReadData(SQspiCommandParameters cmd, uint page, uint slices, uint sliceSize, byte[] data, uint timeoutMs);
        void ResetCommandInterface();
        void VccPowerUp(float volts);
        void VioPowerUp(float volts);
        void SetPin(string pin, bool high);
    }

    public interface IAlgoFpgaV04
    {
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool waitForDone, bool requiredStatus);
        spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint transfers, uint count, out byte[] data);
        void EraseDevice(SQspiCommandParameters cmd, uint blocks, uint blockSize, uint address, uint sectorSize);
        spiApiResponse EndVerifyData(int timeoutMs);
        spiApiResponse BeginWriteData(SQspiCommandParameters cmd, uint slices, uint pageSize, uint page, uint otpPageSize);
        spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, uint slices, uint pageSize, uint sliceSize, uint page, uint otpPageSize);
        void ReadData(SQspiCommandParameters cmd, uint page, uint slices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs);
    }

    /// <summary>One SPI command: its name and opcode, bus widths, address bytes, dummy cycles and status polling.</summary>
    public class SQspiCommandParameters
    {
        public string Name { get; }
        public uint SpiCommandInstruction { get; }

        public SQspiCommandParameters(string name, uint spiCommandInstruction, uint cmdLines, uint addrLines, uint dataLines, uint addressBytes,
                                      uint wDummyCycles = 0, uint rDummyCycles = 0, uint lsbBitIndex = 0, uint msbBitIndex = 0,
                                      uint transactionMask = 0, uint transactionValue = 0, uint deviceIndexMask = 0)
        {
            Name = name;
            SpiCommandInstruction = spiCommandInstruction;
        }

        public SQspiCommandParameters(string name, uint spiCommandInstruction, CmdMode cmdMode, AddrMode addrMode, DataMode dataMode, uint addressBytes,
                                      uint wDummyCycles = 0, uint rDummyCycles = 0, uint lsbBitIndex = 0, uint msbBitIndex = 0,
                                      uint transactionMask = 0, uint transactionValue = 0, uint deviceIndexMask = 0)
            : this(name, spiCommandInstruction, (uint)cmdMode, (uint)addrMode, (uint)dataMode, addressBytes, wDummyCycles, rDummyCycles,
                   lsbBitIndex, msbBitIndex, transactionMask, transactionValue, deviceIndexMask)
        {
        }
    }

    public class spiApiResponse
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; } = "";
    }

    public class apiResponseDetails
    {
        public byte[] ResponseData { get; set; }
        public spiApiResponseStatus Status { get; set; }
    }

    public enum spiApiResponseStatus { AllPass = 0, NoError = 0, Success = 0 }

    public class DriverValidationError
    {
        public const int UnsupportedValue = 100;
        public int Code { get; }
        public string Message { get; }

        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public override string ToString() => $"{Code}: {Message}";
    }

    public enum CmdMode { Single = 1 }
    public enum AddrMode { Single = 1 }
    public enum DataMode { Single = 1, Dual = 2, Quad = 4 }

    /// <summary>SPI clock, in kHz.</summary>
    public enum ClockFrequency
    {
        ClockFrequency4MHz = 4000, SixMhz = 6000, FREQ_10MHZ = 10000, Mhz12 = 12000, Mhz20 = 20000,
        fMhz25 = 25000, F026_MHz = 26000, MHz27 = 27000, f030_00_MHZ = 30000
    }

    /// <summary>Supply voltage, in mV: the names of one voltage share its value.</summary>
    public enum VoltageLevel
    {
        V1_8 = 1800, Voltage_1p8V = 1800, iov18 = 1800,
        Voltage_2p5V = 2500,
        Level3300 = 3300, V3_3 = 3300, VOLT_3_3V = 3300, Volt3300 = 3300, Volt3_30 = 3300, Voltage330 = 3300, Voltage_3p3V = 3300, v3_3 = 3300
    }

    /// <summary>What the status register operations do in this job: each name the algorithms set or read.</summary>
    public enum JobOperation
    {
        None, Null, No, Nop, Idle, Check, Blankcheck, Program, Pgm, Verify, VerifyOnly, Read, ReadOnly, Write,
        DownloadOnly, LockRegs, JOB_OP_PROGRAM, JOB_OP_VERIFY, JobOperationProgram, JobOperationVerify, JobOperationRead,
        JobTypeNone, JobTypeProgramVerify, JobTypeVerify, ProgramDevice, VerifyDevice, ReadDevice,
        WriteAndScan, VerifyMattr, ReadAndScan, WriteSecurityRegM0099, WriteSecurityRegM0155, eProgram, eVerify, eReadback
    }
}

namespace AlgoApi.ExtensionMethods
{
    // The algorithms import this namespace; nothing in it is used.
    internal static class NamespaceMarker { }
}
