// Stand-in for the programmer's SPI engine with one AT25 serial-flash chip in its socket.
// It keeps the chip's state (JEDEC ID, main array, security space, secured OTP space, status registers
// SR1-SR6, security byte, factory unique ID) and answers each command the algorithms send by its opcode.
// The host creates it for the algorithm's device and can save it to a file and load it again.
using System;
using System.IO;
using System.Linq;
using AlgoFoundation;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoApi
{
    public class AlgoFpgaApi : IAlgoApi
    {
        private static readonly byte[] MainArrayOpcodes = { 0x03, 0x0B, 0x3B, 0x6B, 0x3C, 0x6C, 0x02, 0x32, 0x33, 0x34, 0xA2, 0x20, 0x52, 0xD8, 0xDC, 0xC7, 0x60 };
        private static readonly byte[] SecuritySpaceOpcodes = { 0x48, 0x4B, 0x77, 0x42, 0x9B, 0x44 };

        // The chip's state: what Save writes and Load restores.
        public byte[] JedecId;
        public byte[] MainArray;
        public byte[] SecuritySpace;
        public byte[] OtpSpace;
        public byte[] StatusRegisters = new byte[6];    // SR1 to SR6
        public byte SecurityByte;
        public byte[] UniqueId = new byte[128];

        private bool _otpMode;
        private enum Transfer { None, Program, Compare, Erase }
        private Transfer _armed;
        private byte[] _target;
        private long _address;
        private long _eraseLength;
        private byte[] _data;

        public AlgoFpgaApi(byte[] jedecId, long mainArrayBytes)
        {
            JedecId = jedecId;
            MainArray = Erased(mainArrayBytes);
            SecuritySpace = Erased(0x10000);
            OtpSpace = Erased(0x1000);
            // A real part carries a fixed factory unique ID. Here each newly constructed chip
            // draws random bytes, and only Save and Load keep them from one run to the next.
            Random.Shared.NextBytes(UniqueId);
        }

        private static byte[] Erased(long length) => Enumerable.Repeat((byte)0xFF, (int)length).ToArray();

        public void Save(string path) => File.WriteAllText(path, JsonConvert.SerializeObject(this));

        // The simulated chip answers at any clock and on any pin setting.
        public ClockFrequency ClockSpeed { set { } }
        public void SetPin(string pin, bool high) { }
        public void VioPowerUp(float volts) { }

        /// <summary>Powering the chip down (0 V) leaves the secured OTP mode.</summary>
        public void VccPowerUp(float volts) => _otpMode &= volts > 0;

        public void ResetCommandInterface() => _armed = Transfer.None;

        public string CreateStringFromBuffer(string prefix, byte[] buffer) => prefix + string.Concat(buffer.Select(b => $"{b:X2} "));

        /// <summary>Sends count bytes of value, high byte first.</summary>
        public spiApiResponse WriteRegister(SQspiCommandParameters cmd, uint value, uint count)
        {
            byte[] bytes = Enumerable.Range(0, (int)count).Select(i => (byte)(value >> (8 * ((int)count - 1 - i)))).ToArray();
            return Write((byte)cmd.SpiCommandInstruction, bytes);
        }

        public apiResponseDetails ReadSpecialData(byte cmd, uint count, uint position, uint option = 0)
        {
            return new apiResponseDetails { ResponseData = Read(cmd, 0, count), Status = spiApiResponseStatus.AllPass };
        }

        public apiResponseDetails ReadSpecialMemory(byte[] cmd, uint count, uint position, uint bits, uint option = 0)
        {
            return new apiResponseDetails { ResponseData = Read(cmd[0], cmd.Length > 1 ? cmd[1] : 0, count), Status = spiApiResponseStatus.AllPass };
        }

        /// <summary>Secured OTP entry (0xB1) and exit (0xC1), OTP lock-down (0x2F); true on failure.</summary>
        public bool SendCommand(out uint status, byte cmd, uint arg1, uint arg2, uint arg3)
        {
            status = 0;
            switch (cmd)
            {
                case 0xB1: _otpMode = true; return false;
                case 0xC1: _otpMode = false; return false;
                case 0x2F: SecurityByte |= 0x02; return false;
                default: status = cmd; return true;
            }
        }

        public spiApiResponse BeginWriteData(SQspiCommandParameters cmd, long slices, long pageSize, long page)
        {
            return Arm(Transfer.Program, cmd, page * pageSize);
        }

        public spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, long slices, long pageSize, long sliceSize, long page)
        {
            return Arm(Transfer.Compare, cmd, page * pageSize);
        }

        /// <summary>Arms an erase of blocks x blockSize bytes from the address; EndVerifyData carries it out.</summary>
        public void EraseDevice(SQspiCommandParameters cmd, uint blocks, uint blockSize, uint address)
        {
            spiApiResponse armed = Arm(Transfer.Erase, cmd, address);
            if (armed.Fail)
                throw new ViperException(ErrorCodes.SpiCommandFailed, armed.ResponseString);
            _eraseLength = (long)blocks * blockSize;
        }

        public void ReadData(SQspiCommandParameters cmd, uint page, uint slices, uint sliceSize, byte[] data, uint timeoutMs)
        {
            byte[] space = Space(cmd.SpiCommandInstruction) ?? throw new ViperException(ErrorCodes.SpiCommandFailed, Unknown(cmd.SpiCommandInstruction));
            Array.Copy(space, (long)page * sliceSize, data, 0, data.Length);
        }

        /// <summary>Stand-in only: the bytes of the armed program or verify transfer, as the host hands them over.</summary>
        public void TransferData(byte[] data) => _data = data;

        /// <summary>Carries out the armed transfer: erase, program (bits only cleared) or compare.</summary>
        public spiApiResponse EndVerifyData(int timeoutMs)
        {
            // Erase and program finish within this call, and the stub never raises the busy bit in
            // SR1 by itself, while a real serial flash holds SR1 bit 0 set until the erase or
            // program completes.
            Transfer armed = _armed;
            _armed = Transfer.None;
            switch (armed)
            {
                case Transfer.Erase:
                    long start = Math.Min(_address, _target.Length);
                    Array.Fill(_target, (byte)0xFF, (int)start, (int)Math.Min(_eraseLength, _target.Length - start));
                    break;
                case Transfer.Program:
                    if (_target == OtpSpace && (SecurityByte & 0x02) != 0)
                        return Failed("Secured OTP area is locked down", SecurityByte);
                    for (int i = 0; i < _data.Length; i++)
                        _target[_address + i] &= _data[i];
                    break;
                case Transfer.Compare:
                    for (int i = 0; i < _data.Length; i++)
                    {
                        if (_target[_address + i] != _data[i])
                            return Failed($"Mismatch at address 0x{_address + i:X6} - Expected:0x{_data[i]:X2} - Actual:0x{_target[_address + i]:X2}", (uint)(_address + i));
                    }
                    break;
                default:
                    return Failed("No transfer armed", 0);
            }
            return new spiApiResponse();
        }

        protected spiApiResponse Write(byte opcode, byte[] data)
        {
            switch (opcode)
            {
                case 0x01:
                    SetStatusRegister(1, data[0]);
                    if (data.Length > 1)
                        SetStatusRegister(2, data[1]);
                    break;
                case 0x31: SetStatusRegister(2, data[0]); break;
                case 0x11: SetStatusRegister(3, data[0]); break;
                case 0x71: SetStatusRegister(data[0], data[1]); break;
                case 0x6F when data.SequenceEqual(new byte[] { 0x4D, 0x67 }): StatusRegisters[4] |= 0x80; break;
                case 0xB7: StatusRegisters[2] |= 0x01; break;
                // Write enable (06h) and write disable (04h) are accepted, but no write-enable
                // latch is kept. Program, erase and status register writes therefore go through
                // without a preceding 06h, unlike a real serial flash, which ignores them while
                // its latch is clear.
                case 0x06: case 0x04: case 0x98: break;
                default: return Failed(Unknown(opcode), opcode);
            }
            return new spiApiResponse();
        }

        /// <summary>Status registers (0x05, 0x35, 0x15, 0x65 n), JEDEC ID, security byte, unique ID.</summary>
        protected byte[] Read(uint opcode, int register, uint count)
        {
            byte[] source = opcode switch
            {
                0x05 => StatusRegisters,
                0x35 => StatusRegisters[1..],
                0x15 => StatusRegisters[2..],
                0x65 => StatusRegisters[(register - 1)..],
                0x9F => JedecId,
                0x2B => new[] { SecurityByte },
                0x4B or 0x77 => UniqueId,
                _ => throw new ViperException(ErrorCodes.SpiCommandFailed, Unknown(opcode))
            };
            return source.Take((int)count).ToArray();
        }

        // The security register lock bits (SR2 bits 3-5) and the status register lock (SR5 bit 7) stay set.
        private void SetStatusRegister(int number, byte value)
        {
            byte sticky = number == 2 ? (byte)0x38 : number == 5 ? (byte)0x80 : (byte)0;
            StatusRegisters[number - 1] = (byte)(value | (StatusRegisters[number - 1] & sticky));
        }

        private byte[] Space(uint opcode)
        {
            if (MainArrayOpcodes.Contains((byte)opcode))
                return _otpMode ? OtpSpace : MainArray;
            return SecuritySpaceOpcodes.Contains((byte)opcode) ? SecuritySpace : null;
        }

        private spiApiResponse Arm(Transfer transfer, SQspiCommandParameters cmd, long address)
        {
            _target = Space(cmd.SpiCommandInstruction);
            if (_target == null)
                return Failed(Unknown(cmd.SpiCommandInstruction), cmd.SpiCommandInstruction);
            _armed = transfer;
            _address = address;
            return new spiApiResponse();
        }

        private static string Unknown(uint opcode) => $"Unknown SPI command 0x{opcode:X2}";

        private static spiApiResponse Failed(string message, uint value) => new spiApiResponse { Fail = true, ResponseString = message, ResponseValue = value };
    }

    public class AlgoFpgaApiv04 : AlgoFpgaApi, IAlgoFpgaV04
    {
        public AlgoFpgaApiv04(byte[] jedecId, long mainArrayBytes) : base(jedecId, mainArrayBytes) { }

        public static AlgoFpgaApiv04 Load(string path)
        {
            var chip = new AlgoFpgaApiv04(Array.Empty<byte>(), 0);
            JsonConvert.PopulateObject(File.ReadAllText(path), chip);
            return chip;
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool waitForDone, bool requiredStatus)
        {
            return Write((byte)cmd.SpiCommandInstruction, data);
        }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint transfers, uint count, out byte[] data)
        {
            data = Read(cmd.SpiCommandInstruction, 0, count);
            return new spiApiResponse();
        }

        public void EraseDevice(SQspiCommandParameters cmd, uint blocks, uint blockSize, uint address, uint sectorSize)
        {
            EraseDevice(cmd, blocks, blockSize, address);
        }

        public spiApiResponse BeginWriteData(SQspiCommandParameters cmd, uint slices, uint pageSize, uint page, uint otpPageSize)
        {
            return BeginWriteData(cmd, (long)slices, pageSize, page);
        }

        public spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, uint slices, uint pageSize, uint sliceSize, uint page, uint otpPageSize)
        {
            return BeginVerifyData(cmd, (long)slices, pageSize, sliceSize, page);
        }

        public void ReadData(SQspiCommandParameters cmd, uint page, uint slices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs)
        {
            ReadData(cmd, page, slices, pageSize, data, timeoutMs);
        }
    }
}
