/*
 * Provides three device operations that the flash driver queues around its memory regions, each
 * sending SPI commands through IAlgoFpgaV04 and reading masks and sizes from the shared
 * AlgoAt25AlgorithmSettings. The clear operation writes both status registers in one command and
 * reads each back under a mask. The erase operation erases the flash with 64K block commands and
 * then any security register whose lock bit is clear. The register setup operation writes and
 * verifies, only verifies, or reads back the two status registers, depending on the JobOperation
 * in the shared settings.
 */
using AlgoApi;
using AlgoAdeAt25.AlgoAt25SF081;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using System;
using System.Collections.ObjectModel;

namespace AlgoAdeAt25.AlgoAt25SF081
{
    /// <summary>
    /// Writes fixed values to status registers 1 and 2 and throws a ViperException unless the
    /// masked read-back matches them.
    /// </summary>
    [Serializable]
    public class AlgoAt25SF081ClearStatusRegister : IRun, IOperation
    {
        
        private IAlgoFpgaV04 _api;
        private AlgoAt25AlgorithmSettings _parms;
        private byte _clearValue1;
        private byte _clearValue2;
        /// <summary>
        /// Static, so each constructor call replaces the mask used by every instance of this class.
        /// The default 0xC7 drops bits 5-3, which the driver's register notes list as the security
        /// register lock bits, so locked OTP registers do not fail the check.
        /// </summary>
        private static byte _maskOtpBits;

        public bool Optional
        {
            get { return true; }
        }
        public string Name
        {
            get { return "Clear Status Register 1, 2"; }
        }        
        public bool ModifiesDevice
        {
            get { return true; }
        }
        public bool RunSerial
        {
            get { return false; }
        }
        public bool Enabled { get; set; }

        public AlgoAt25SF081ClearStatusRegister(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parms, byte clearValue1 = 0, byte clearValue2 = 0, byte maskOtpBits=0xC7)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _maskOtpBits = maskOtpBits;
        }

        public void Run()
        {
            var writeSrCmd = new SQspiCommandParameters
                ("Write Status Register", 
                0x01, 1, 1, 1, 
                0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

            // Both bytes go out in one write, status register 1 first, then status register 2.
            var srWriteResponse = _api.WriteCmdFifoData(writeSrCmd, 0, 
                new[] {_clearValue1, _clearValue2},
                true, true);

            if (srWriteResponse.Fail)
                throw new ViperException(ErrorCodes.SpiCommandFailed,
                    string.Format(" Failed to Clear Status Register 1 & 2 - Status: {0:X}  ", srWriteResponse.ResponseValue));

            var readSrCmd = new SQspiCommandParameters
                    ("Read Status Register 1",
                    0x05, 1, 1, 1,
                    0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

            byte[] readBytes;

            _api.ReadDataFifo(readSrCmd, 0, 1, 1, out readBytes);

            // Only bits kept by the 0xFC mask are compared, but the message prints the raw byte.
            // With a clear value of 0, a read of 0x03 passes, since 0x03 & 0xFC is 0.
            if (_clearValue1 != (readBytes[0] & _parms.At25StatusRegisterMask[0]))
                throw new ViperException(ErrorCodes.SpiCommandFailed,
                    String.Format("Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                        _clearValue1, readBytes[0]));


            readSrCmd = new SQspiCommandParameters
                    ("Read Status Register 2",
                    0x35, 1, 1, 1,
                    0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);


            _api.ReadDataFifo(readSrCmd, 0, 1, 1, out readBytes);

            // With the driver's clear value 0x02 and mask 0x7B, a read of 0x3A gives 0x3A & 0xC7 &
            // 0x7B = 0x02 and passes even though all three lock bits are set. A read of 0x00 fails
            // because bit 1 is missing.
            if (_clearValue2 != (readBytes[0] & _maskOtpBits & _parms.At25StatusRegisterMask[1]))
                throw new ViperException(ErrorCodes.SpiCommandFailed,
                    String.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                        _clearValue2, readBytes[0]));
        }

        /// <summary>
        /// There are no settings to check: Validate and Test return false, and the data members
        /// return null.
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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Erases the user flash with 64K block erase commands. When SecurityRegisterEraseEnabled is
    /// set, it also erases each security register whose lock bit is still clear.
    /// </summary>
    [Serializable]
    public class AlgoAt25SF081Erase : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoAt25AlgorithmSettings _parms;

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled 
        { 
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Adesto Erase Operation"; }
        }
        
        public bool ModifiesDevice
        {
            get { return true; }
        }
        
        public bool RunSerial
        {
            get { return false; }
        }

        private bool _enabled = true;

        public AlgoAt25SF081Erase(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        public void Run()
        {
           var eraseCmd = new SQspiCommandParameters
                   ("Block Erase Command - 64K",
                       0xD8, 1, 1, 1,
                       3, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

            // Steps block by 8 up to NumUserPages / 256. With 4096 pages that limit is 16, so the
            // loop runs for block 0 and block 8 and issues erases at 0x0 and 0x80000. Each call
            // waits on EndVerifyData, and the first failing response throws with that address.
            for (uint block = 0; block < _parms.NumUserPages / 256; block+=8)
            {
                uint eraseAddress = block * 0x10000;
                _api.EraseDevice(eraseCmd, 8, 0x10000, eraseAddress, 0x10000);
                
                var apiResponse = _api.EndVerifyData(20000);

                if (apiResponse.Fail)
                    throw new ViperException(ErrorCodes.EraseFailed, String.Format(" {0} at address 0x{1:X} ",
                        apiResponse.ResponseString, eraseAddress));
            }

            // Init sets this to true, so this driver's erase also covers the security registers.
            if (_parms.SecurityRegisterEraseEnabled)
            {
                var eraseSRCmd = new SQspiCommandParameters
                    ("Erase Security Register",
                        0x44, 1, 1, 1,
                        3, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                var readSrCmd = new SQspiCommandParameters
                    ("Read Security Register Values",
                        0x35, 1, 1, 1,
                        0, 0, 0);

                byte[] readBytes;
                // A single read of status register 2 (command 0x35, as in the register operations)
                // supplies all three lock bits before any security register is erased.
                _api.ReadDataFifo(readSrCmd, 0, 1, 1, out readBytes);
                // Register 1 is tested with 0x08, register 2 with 0x10 and register 3 with 0x20,
                // the same flags built in CheckForSecurityRegisterData.
                byte bitMask = 0x08;
                for (uint securityRegister = 1; securityRegister < 4; securityRegister++) // There are 3 security registers in OTP mode
                {
                    if ((readBytes[0] & bitMask) == 0) //Erase only if locked bit not set
                    {
                        // Register n is erased at n * 0x100, giving 0x100, 0x200 and 0x300; a
                        // locked register is skipped without error.
                        uint eraseAddress = securityRegister * 0x100;
                        _api.EraseDevice(eraseSRCmd, 1, 0x100, eraseAddress, 0x100);

                        var apiResponse = _api.EndVerifyData(20000);

                        if (apiResponse.Fail)
                            throw new ViperException(ErrorCodes.EraseFailed, String.Format(" {0} at address 0x{1:X} ",
                                apiResponse.ResponseString, eraseAddress));
                    }
                    bitMask <<= 1; //Move to next security register
                }
            }
        }

        /// <summary>
        /// There is nothing to validate; like Test it returns false, and the data members return
        /// null.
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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Post-test operation whose StatusReg1 and StatusReg2 are user-configurable. Run chooses
    /// between writing and verifying, verifying only, or reading device values back, based on the
    /// JobOperation set in ConstructOperationQueue.
    /// </summary>
    [Serializable]
    public class AlgoAt25SF081StatusRegister2Bytes : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoAt25AlgorithmSettings _parms;
        public bool Optional
        {
            get { return true; }
        }        
        public string Name
        {
            get { return "Device Register Setup"; }
        }        
        public bool ModifiesDevice
        {
            get { return true; }
        }        
        public bool RunSerial
        {
            get { return false; }
        }
        public bool Enabled { get; set; }

        /// <summary>
        /// Defaults to At25StatusRegisterDefault[0]; Validate rejects any bit outside
        /// At25StatusRegisterMask[0].
        /// </summary>
        [Configurable("Status Register 1 (Bit: 7-0)", 
            ConfigurationAccess.ReadWrite, "See Notes for more info... ", 
            ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 15-8)", 
            ConfigurationAccess.ReadWrite, "See Notes for more info... ", 
            ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg2 { get; set; }

        /// <summary>
        /// Reads the default register bytes at construction, so Parameters must already hold
        /// At25StatusRegisterDefault, which Init sets before creating this operation.
        /// </summary>
        public AlgoAt25SF081StatusRegister2Bytes(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            StatusReg1 = _parms.At25StatusRegisterDefault[0];
            StatusReg2 = _parms.At25StatusRegisterDefault[1];
        }

        public void Run()
        {
            // Any JobOperation value other than the three handled cases leaves the device
            // untouched.
            switch (_parms.JobOperation)
            {
                case AlgoApi.JobOperation.Program:
                {
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);
                    var writeSrCmd = new SQspiCommandParameters
                        ("Write Status Register", 
                        0x01, 1, 1, 1, 
                        0, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);

                    // Writes the configured bytes together, register 1 first; a failed write
                    // throws before any read-back.
                    var srWriteResponse = _api.WriteCmdFifoData(writeSrCmd, 0, 
                        new[] { StatusReg1, StatusReg2 }, 
                        true, true);

                    if (srWriteResponse.Fail)
                        throw new ViperException(ErrorCodes.SpiCommandFailed, 
                            string.Format(" Failed to write Status Register 1 & 2 - Status:0x{0:X8} - {1}  ", 
                                srWriteResponse.ResponseValue, srWriteResponse.ResponseString));

                   VerifyStatusRegister();
                    break;
                }

                case AlgoApi.JobOperation.VerifyOnly:
                {
                    Logger.Info("   DUT{0} - Verify Only - Device Register ", _parms.DutId);
                    VerifyStatusRegister();
                    break;
                }

                // Blank-check flow: the raw, unmasked register bytes overwrite StatusReg1 and
                // StatusReg2, replacing the configured values with what the device holds.
                case AlgoApi.JobOperation.Null:
                {
                    var readSrCmd = new SQspiCommandParameters
                        ("Read Status Register 1",
                        0x05, 1, 1, 1,
                        0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                    
                    byte[] readBytes;

                    _api.ReadDataFifo(readSrCmd, 0, 1, 1, out readBytes);
                    
                    Logger.Info($"Read - Status Register 1: 0x{readBytes[0]:X2}");

                    StatusReg1 = readBytes[0];

                    readSrCmd = new SQspiCommandParameters
                       ("Read Status Register 2",
                       0x35, 1, 1, 1,
                       0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                        
                    _api.ReadDataFifo(readSrCmd, 0, 1, 1, out readBytes);
                    
                    Logger.Info($"Read - Status Register 2: 0x{readBytes[0]:X2}");

                    StatusReg2 = readBytes[0];
                    break;
                }
            }

        }


        /// <summary>
        /// Compares each configured byte with the read-back byte masked by At25StatusRegisterMask,
        /// so bits outside the mask never cause a mismatch. A configured value with bits outside
        /// the mask can never match, and Validate rejects such values beforehand. For example,
        /// StatusReg2 0x02 against a read of 0x82 gives 0x82 &amp; 0x7B = 0x02 and passes.
        /// </summary>
        private void VerifyStatusRegister()
        {
            var readSrCmd = new SQspiCommandParameters
                            ("Read Status Register 1", 0x05, 1, 1, 1,
                                                            0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

            byte[] readBytes;
            _api.ReadDataFifo(readSrCmd, 0, 1, 1, out readBytes);

            var actualStatus1 = (byte)(readBytes[0] & _parms.At25StatusRegisterMask[0]);

            if (StatusReg1 != actualStatus1)
                throw new ViperException(ErrorCodes.InvalidResponse,
                    String.Format("Status Register1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                        StatusReg1, actualStatus1));

            readSrCmd = new SQspiCommandParameters
                ("Read Status Register 2",
                0x35, 1, 1, 1,
                0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                    
            _api.ReadDataFifo(readSrCmd, 0, 1, 1, out readBytes);

            var actualStatus2 = (byte)(readBytes[0] & _parms.At25StatusRegisterMask[1]);

            if (StatusReg2 != actualStatus2)
                throw new ViperException(ErrorCodes.InvalidResponse,
                   String.Format("Status Register2 - Bit:[15-8] - Expected:0x{0:X} - Actual:0x{1:X} ",
                   StatusReg2, actualStatus2));
        }

        /// <summary>
        /// Returns true when an error was added. A bit set outside the mask makes value | mask
        /// differ from the mask: StatusReg1 0x01 gives 0x01 | 0xFC = 0xFD and is rejected, while
        /// 0x04 gives 0xFC and is accepted. Both registers are checked, so one call can add two
        /// errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            var hasErrors = false;

            if ((StatusReg1 | _parms.At25StatusRegisterMask[0]) != _parms.At25StatusRegisterMask[0])
            {
                errors.Add(new DriverValidationError(
                                                    (int)DriverErrorCode.OperationSpecificFailure,
                                                    String.Format("Invalid value in Status Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                                                                    StatusReg1, _parms.At25StatusRegisterMask[0])));
                hasErrors = true;
            }

            if ((StatusReg2 | _parms.At25StatusRegisterMask[1]) != _parms.At25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError(
                                                    (int)DriverErrorCode.OperationSpecificFailure,
                                                    String.Format("Invalid value in Status Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                                                                    StatusReg2, _parms.At25StatusRegisterMask[1])));
                hasErrors = true;
            }
            return hasErrors;
        }

        /// <summary>
        /// No hardware test is done, so this returns false, and the data members below return null.
        /// </summary>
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

        /// <summary>
        /// One logger per class, shared by all instances; Run uses it to log the DUT id and the
        /// read-back register values.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
