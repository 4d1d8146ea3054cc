/*
 * Writes chosen values into up to six device status registers and reads each one back to confirm
 * it, stopping at the first failed write or mismatched read-back with a ClearSecurity
 * ViperException. The constructor fixes how many registers to touch and the value for each. Run
 * always handles register 1, then registers 2 to 6 in order while the count exceeds the previous
 * register number. Read-back values are masked with the matching byte of At25StatusRegisterMask
 * from the shared settings before comparison. Registers 1 to 3 use one-byte write and read
 * opcodes, while 4 to 6 share write opcode 0x71 and are read back through ReadSpecialMemory.
 */
using AlgoApi;
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoAdeAt25
{
    [Serializable]
    public class AlgoAt25ClearStatusRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoApi _api;
        private AlgoAdeAt25.AlgoAt25AlgorithmSettings _parms;
        private byte _clearValue1;
        private byte _clearValue2;
        private byte _clearValue3;
        private byte _clearValue4;
        private byte _clearValue5;
        private byte _clearValue6;
        /// <summary>
        /// Number of registers to process; register 1 is written even when this is 0, and values
        /// above 6 behave like 6.
        /// </summary>
        private byte _clearCount;

        public bool Optional
        {
            get { return true; }
        }
        public string Name
        {
            get { return "Clear Status Registers 1-6"; }
        }
        public bool ModifiesDevice
        {
            get { return true; }
        }
        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// The defaults clear only register 1 to zero. A clear value must lie inside its mask byte,
        /// because the read-back is masked before comparison and bits outside the mask can never
        /// match; the settings' mask array needs at least as many bytes as registers processed.
        /// </summary>
        public AlgoAt25ClearStatusRegister(IAlgoApi api, AlgoAdeAt25.AlgoAt25AlgorithmSettings parms, byte cnt = 1,
                                            byte clearValue1 = 0x0, 
                                            byte clearValue2 = 0x0, 
                                            byte clearValue3 = 0x0, 
                                            byte clearValue4 = 0x0, 
                                            byte clearValue5 = 0x0, 
                                            byte clearValue6 = 0x0)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _clearCount = cnt;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _clearValue3 = clearValue3;
            _clearValue4 = clearValue4;
            _clearValue5 = clearValue5;
            _clearValue6 = clearValue6;
        }

        public void Run()
        {
            SQspiCommandParameters writeStatus = new SQspiCommandParameters("Write Status Register 1", 0x01, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFF - 1u - 0u, 0x00, 0xFFFFFFFF);
            // A write failure or a read-back mismatch aborts the remaining registers, so registers
            // already written keep their new values.
            spiApiResponse response = _api.WriteRegister(writeStatus, _clearValue1, 1);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ClearSecurity, string.Format(" Failed to clear Status Register 1 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
            }
            var result = _api.ReadSpecialData(0x05, 0x01, 10, 0);
            // Example: mask 0x8C, clear value 0 and read-back 0x02 give 0x02 & 0x8C = 0, which
            // passes; a read-back of 0x84 stays 0x84 after masking and throws.
            if (_clearValue1 != (result.ResponseData[0] & _parms.At25StatusRegisterMask[0]))
            {
                throw new ViperException(ErrorCodes.ClearSecurity, string.Format("Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue1, result.ResponseData[0]));
            }

            // Each later block runs only when the count exceeds the preceding register number, so
            // a count of 3 covers registers 1 to 3.
            if (_clearCount > 1)
            {

                writeStatus = new SQspiCommandParameters("Write Status Register 2", 0x31, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFF - 1u - 0u, 0x00, 0xFFFFFFFF);
                response = _api.WriteRegister(writeStatus, _clearValue2, 1);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format(" Failed to clear Status Register 2 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                }
                result = _api.ReadSpecialData(0x35, 0x01, 10, 0);

                // Bits 0x38 are dropped before masking; they are the three bits the
                // security-register check and erase treat as lock bits, so set lock bits cannot
                // fail this comparison. Example: read-back 0x3A becomes 0x02 here.
                int status2ClearValue = result.ResponseData[0] & 0xC7;
                if (_clearValue2 != (status2ClearValue & _parms.At25StatusRegisterMask[1]))
                {
                    // The message shows the raw byte, not the masked value that was compared.
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue2, result.ResponseData[0]));
                }

            }

            if (_clearCount > 2)
            {

                writeStatus = new SQspiCommandParameters("Write Status Register 3", 0x11, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFF - 1u - 0u, 0x00, 0xFFFFFFFF);
                response = _api.WriteRegister(writeStatus, _clearValue3, 1);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format(" Failed to clear Status Register 3 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                }
                result = _api.ReadSpecialData(0x15, 0x01, 10, 0); //Read SR3            
                if (_clearValue3 != (result.ResponseData[0] & _parms.At25StatusRegisterMask[2]))
                {
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format("Status Register 3 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue3, result.ResponseData[0]));
                }
            }

            if (_clearCount > 3)
            {

                // Registers 4 to 6 share opcode 0x71 and are told apart by the value sent rather
                // than by the opcode.
                writeStatus = new SQspiCommandParameters("Write Status Register 4", 0x71, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFF - 1u - 2u, 0x00, 0xFFFFFFFF);
                // Puts the register number above the 8-bit value and sends two bytes; clear value
                // 0x12 becomes 0x0412, and since the value is a byte it never carries into the
                // register number.
                response = _api.WriteRegister(writeStatus, (uint)(0x0400 + _clearValue4), 2);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format(" Failed to clear Status Register 4 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                }

                byte[] reg4segment = new byte[] { 0x65, 0x04, 0x00 };
                // The second byte of the segment array matches the register number used in the
                // write, 4 here and 5 and 6 below.
                result = _api.ReadSpecialMemory(reg4segment, 0x01, 10, 8, 1); //re-read SR4 from memory address 10
                if (_clearValue4 != (result.ResponseData[0] & _parms.At25StatusRegisterMask[3]))
                {
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format("Status Register 4 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue4, result.ResponseData[0]));
                }

            }

            if (_clearCount > 4)
            {

                writeStatus = new SQspiCommandParameters("Write Status Register 5", 0x71, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFF - 1u - 2u, 0x00, 0xFFFFFFFF);
                // Same scheme for register 5: a clear value of 0x00 is sent as 0x0500.
                response = _api.WriteRegister(writeStatus, (uint)(0x0500 + _clearValue5), 2);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format(" Failed to clear Status Register 5 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                }

                byte[] reg5segment = new byte[] { 0x65, 0x05, 0x00 };
                result = _api.ReadSpecialMemory(reg5segment, 0x01, 10, 8, 1); //re-read SR5 from memory address 10
                if (_clearValue5 != (result.ResponseData[0] & _parms.At25StatusRegisterMask[4]))
                {
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format("Status Register 5 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue5, result.ResponseData[0]));
                }
            }

            if (_clearCount > 5)
            {

                // Register 6 follows the same write and masked read-back pattern, with prefix
                // 0x0600 and mask byte index 5.
                writeStatus = new SQspiCommandParameters("Write Status Register 6", 0x71, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFF - 1u - 2u, 0x00, 0xFFFFFFFF);
                response = _api.WriteRegister(writeStatus, (uint)(0x0600 + _clearValue6), 2);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format(" Failed to clear Status Register 6 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                }

                byte[] reg6segment = new byte[] { 0x65, 0x06, 0x00 };
                result = _api.ReadSpecialMemory(reg6segment, 0x01, 10, 8, 1); //re-read SR6 from memory address 10
                if (_clearValue6 != (result.ResponseData[0] & _parms.At25StatusRegisterMask[5]))
                {
                    throw new ViperException(ErrorCodes.ClearSecurity, string.Format("Status Register 6 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue6, result.ResponseData[0]));
                }
            }
        }

        /// <summary>
        /// Reports false and adds nothing to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
