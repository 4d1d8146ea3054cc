/*
 * Programs, checks or reads back a flash device's status registers through a QSPI command
 * interface; one class handles two register bytes and the other handles three. Run picks its path
 * from the job operation in the settings object: write then verify, verify only, or read and
 * capture. Register values live in configurable byte properties. The constructor seeds them from
 * the settings' default array, and Validate checks them against the settings' usable-bit mask
 * array. Every verify or read that succeeds stores the device's raw bytes back into the settings'
 * after-programming array. Any failed transfer or mismatch throws a ViperException, which ends the
 * step part-way through.
 */
namespace AlgoAdeAt25.AlgoAt25EUxxxxA
{
    using AlgoApi;
    using AlgoBase;
    using AlgoFoundation;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface;
    using DataIO.Viper.DriverInterface.Driver;
    using DataIO.Viper.DriverInterface.XmlDriverDescription;
    using System;
    using System.Collections.ObjectModel;
    using ViperExceptions;

    /// <summary>
    /// Step for devices with two status register bytes, both written by one combined command.
    /// </summary>
    [Serializable]
    public class AlgoAt25EUxxxxAStatusRegister2Bytes : IRun
    {
        /// <summary>
        /// One logger is shared by all instances; only the read path uses it, to record each
        /// register value in hex.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Command interface for every register transfer, set once in the constructor.
        /// </summary>
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// Settings supply the defaults, the masks and the job operation, and receive the bytes
        /// read back. This is the caller's own instance, so results written here are visible
        /// outside this step.
        /// </summary>
        private AlgoAt25AlgorithmSettings _parms;

        public bool Optional => true;

        public string Name => "Device Register Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        /// <summary>
        /// Byte sent to register 1 on write and expected on verify. After a read it holds the
        /// device's value. Validate rejects it if it sets any bit outside mask byte 0.
        /// </summary>
        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.Inspection_and_Manufacturing,
        "See Notes for more info... ", ConfigurationPresentation.DropDownEditable)]
        public byte StatusReg1 { get; set; }

        /// <summary>
        /// Byte paired with register 1 in the combined write and checked against mask byte 1. A
        /// read overwrites it with the device's value.
        /// </summary>
        [Configurable("Status Register 2 (Bit: 15-8)", ConfigurationAccess.Inspection_and_Manufacturing,
        "See Notes for more info... ", ConfigurationPresentation.DropDownEditable)]
        public byte StatusReg2 { get; set; }

        /// <summary>
        /// The default array must hold at least two entries or indexing throws
        /// IndexOutOfRangeException. A null settings object throws NullReferenceException here,
        /// before any device access.
        /// </summary>
        public AlgoAt25EUxxxxAStatusRegister2Bytes(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parameter)
        {
            this._api = api;
            this._parms = parameter;

            this.Enabled = true;

            this.StatusReg1 = this._parms.At25StatusRegisterDefault[0];
            this.StatusReg2 = this._parms.At25StatusRegisterDefault[1];
        }

        public void Run()
        {
            // Job operations other than the three handled cases reach the default case, which
            // leaves both the device and the settings untouched.
            switch (this._parms.JobOperation)
            {
                case JobOperation.WriteAndScan:
                    // Write the Status registers.
                    SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register 1 and 2", 1, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                    // Both bytes go in one command, register 1 first and then register 2, so they
                    // are updated together. If the write reports failure, the step throws before
                    // any read-back.
                    spiApiResponse rv = this._api.WriteCmdFifoData(cmd, 0, new byte[] { this.StatusReg1, this.StatusReg2 }, true, true);

                    if (rv.Fail)
                    {
                        throw new ViperException(ErrorCodes.BufferFull, $"Failed to write Status Register 1 and 2 - Status:0x{rv.ResponseValue:X8} - {rv.ResponseString}");
                    }

                    // The read-back compares the device's usable bits with the bytes just sent and
                    // throws on the first mismatch, so a write that reports success is still
                    // checked.
                    this.VerifyStatusRegister();

                    break;

                // Checks the device against the configured values without writing anything.
                case JobOperation.VerifyMattr:
                    this.VerifyStatusRegister();
                    break;

                case JobOperation.ReadAndScan:
                    // Reads each register with its own command and copies the result into the
                    // properties, replacing whatever values were configured.
                    cmd = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0);

                    // One word is requested per read, and only the first byte of the returned
                    // buffer is used.
                    uint returnDataWordLength = 1;
                    rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack);

                    if (rv.Fail)
                    {
                        throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 1");
                    }

                    // The value is logged before it replaces the property, so the log shows
                    // exactly what the device returned.
                    Logger.Info($"Read - Status Register 1: 0x{readBack[0]:X2}");

                    // Assign the value to the driver.
                    this.StatusReg1 = readBack[0];

                    cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);

                    // The second read reuses the same one-word length. A failure here leaves
                    // StatusReg1 already overwritten by the first read.
                    rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack2);

                    if (rv.Fail)
                    {
                        throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 2");
                    }

                    Logger.Info($"Read - Status Register 2: 0x{readBack2[0]:X2}");

                    // Assigned the read data from the QSPI command.
                    this.StatusReg2 = readBack2[0];

                    //-----------------------------------------
                    // SPI Status reg
                    this._parms.StatusRegisterAfterProgramming[0] = this.StatusReg1;
                    // The bytes are stored unmasked, so bits outside the usable mask reach the
                    // settings exactly as read.
                    this._parms.StatusRegisterAfterProgramming[1] = this.StatusReg2;

                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Reads register 1, then register 2, keeps only the bits in the matching mask byte and
        /// compares each result with its property. For example, with mask 0x7C and a device byte of
        /// 0x83, 0x83 &amp; 0x7C gives 0x00, so a configured 0x04 throws with Expected 0x04 and
        /// Actual 0x00. Register 2 is not read if register 1 fails.
        /// </summary>
        private void VerifyStatusRegister()
        {
            // ---check the Status Register 1 value.
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0);

            uint returnDataWordLength = 1;
            spiApiResponse rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack);

            if (rv.Fail)
            {
                throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 1");
            }

            // Get the valid bits.
            byte value = (byte)(readBack[0] & this._parms.At25StatusRegisterMask[0]);

            // The comparison is exact, so a configured value with bits outside the mask could
            // never match. Validate exists to reject such values before running.
            if (this.StatusReg1 != value)
            {
                throw new ViperException(ErrorCodes.SetSpiBitFailure, $"Status Register 1 - Bit:[7-0] - Expected:0x{this.StatusReg1:X2} - Actual:0x{value:X2}");
            }

            // ---check the Status Register 2 value.
            cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);

            // The same one-word length is reused for register 2.
            rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack2);

            if (rv.Fail)
            {
                throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 2");
            }

            // Get the valid bits.
            value = (byte)(readBack2[0] & this._parms.At25StatusRegisterMask[1]);

            if (this.StatusReg2 != value)
            {
                throw new ViperException(ErrorCodes.SetSpiBitFailure, $"Status Register 2 - Bit:[7-0] - Expected:0x{this.StatusReg2:X2} - Actual:0x{value:X2}");
            }

            //-----------------------------------------
            // SPI Status reg
            this._parms.StatusRegisterAfterProgramming[0] = readBack[0];
            // Reached only when both checks pass. The raw bytes are stored here, not the masked
            // values used in the comparisons.
            this._parms.StatusRegisterAfterProgramming[1] = readBack2[0];
        }

        /// <summary>
        /// Returns true when at least one error was added, so true means the configuration is
        /// invalid. OR-ing a value with its mask gives the mask back only if every set bit lies
        /// inside it. With mask 0x7C, the value 0x80 gives 0xFC and is reported, while 0x0C gives
        /// 0x7C and passes. Both registers are always checked, so every bad register is listed.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool ret = false;

            // Check the SPI Status Register 1
            if ((this.StatusReg1 | this._parms.At25StatusRegisterMask[0]) != this._parms.At25StatusRegisterMask[0])
            {
                // Both registers share error code 200; only the message, which shows the value and
                // the mask in hex, tells them apart.
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", this.StatusReg1, this._parms.At25StatusRegisterMask[0])));
                ret = true;
            }

            // Check the SPI Status Register 2
            if ((this.StatusReg2 | this._parms.At25StatusRegisterMask[1]) != this._parms.At25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", this.StatusReg2, this._parms.At25StatusRegisterMask[1])));
                ret = true;
            }

            return ret;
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
    } // AlgoAt25EUxxxxAStatusRegister2Bytes
    /// <summary>
    /// Step for devices with three status register bytes. Registers 1 and 2 are written by the same
    /// combined command as the two-byte step, and register 3 by a separate command.
    /// </summary>
    [Serializable]
    public class AlgoAt25EUxxxxAStatusRegister3Bytes : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Command interface for all register transfers, set once in the constructor.
        /// </summary>
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// Caller's settings instance: the source of defaults, masks and the job operation, and the
        /// target for the bytes read back.
        /// </summary>
        private AlgoAt25AlgorithmSettings _parms;

        public bool Optional => true;

        public string Name => "Device Register Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.Inspection_and_Manufacturing,
        "See Notes for more info... ", ConfigurationPresentation.DropDownEditable)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 15-8)", ConfigurationAccess.Inspection_and_Manufacturing,
        "See Notes for more info... ", ConfigurationPresentation.DropDownEditable)]
        public byte StatusReg2 { get; set; }

        /// <summary>
        /// Third register byte, written on its own and checked against mask byte 2.
        /// </summary>
        [Configurable("Status Register 3 (Bit: 23-16)", ConfigurationAccess.Inspection_and_Manufacturing,
        "See Notes for more info... ", ConfigurationPresentation.DropDownEditable)]
        public byte StatusReg3 { get; set; }

        /// <summary>
        /// The default array needs at least three entries here, one more than the two-byte step
        /// requires.
        /// </summary>
        public AlgoAt25EUxxxxAStatusRegister3Bytes(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parameter)
        {
            this._api = api;
            this._parms = parameter;

            this.Enabled = true;

            this.StatusReg1 = this._parms.At25StatusRegisterDefault[0];
            this.StatusReg2 = this._parms.At25StatusRegisterDefault[1];
            this.StatusReg3 = this._parms.At25StatusRegisterDefault[2];
        }

        public void Run()
        {
            // As in the two-byte step, unlisted operations fall through to a default case that
            // does nothing.
            switch (this._parms.JobOperation)
            {
                case JobOperation.WriteAndScan:
                    //-----------------------------------------
                    // Write the SPI Status Register 1 and 2
                    SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register 1 and 2", 1, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                    // Registers 1 and 2 travel together first. If this fails, register 3 is never
                    // written.
                    spiApiResponse rv = this._api.WriteCmdFifoData(cmd, 0, new byte[] { this.StatusReg1, this.StatusReg2 }, true, true);

                    if (rv.Fail)
                    {
                        throw new ViperException(ErrorCodes.BufferFull, $" Failed to write Status Register 1 - Status:0x{rv.ResponseValue:X8} - {rv.ResponseString}");
                    }

                    //-----------------------------------------
                    // Write the SPI Status Register 3
                    cmd = new SQspiCommandParameters("Write Status Register 3", 0x11, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                    // Register 3 is written only after the combined write succeeds. If this write
                    // fails, registers 1 and 2 already hold the new values and no verify runs.
                    rv = this._api.WriteCmdFifoData(cmd, 0, new byte[] { this.StatusReg3 }, true, true);

                    if (rv.Fail)
                    {
                        throw new ViperException(ErrorCodes.BufferFull, $" Failed to write Status Register 3 - Status:0x{rv.ResponseValue:X8} - {rv.ResponseString}");
                    }

                    // The single verify covers all three registers, after both writes.
                    this.VerifyStatusRegister();
                    break;

                case JobOperation.VerifyMattr:
                    this.VerifyStatusRegister();
                    break;

                case JobOperation.ReadAndScan:
                    // Three separate reads follow, each copying its byte into the matching
                    // property before the next read starts.
                    cmd = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0);

                    uint returnDataWordLength = 1;
                    rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack);

                    if (rv.Fail)
                    {
                        throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 1");
                    }

                    Logger.Info($"Read - Status Register 1: 0x{readBack[0]:X2}");

                    // Assign the value to the driver.
                    this.StatusReg1 = readBack[0];

                    //-----------------------------------------
                    cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);

                    rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack2);

                    if (rv.Fail)
                    {
                        throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 2");
                    }

                    Logger.Info($"Read - Status Register 2: 0x{readBack2[0]:X2}");

                    // Assigned the read data from the QSPI command.
                    this.StatusReg2 = readBack2[0];

                    //-----------------------------------------
                    cmd = new SQspiCommandParameters("Read Status Register 2", 0x15, 1, 1, 1, 0, 0, 0);

                    // The third read fills StatusReg3. A failure here leaves the first two
                    // properties already replaced by device values.
                    rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack3);

                    if (rv.Fail)
                    {
                        throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 3");
                    }

                    Logger.Info($"Read - Status Register 3: 0x{readBack3[0]:X2}");

                    // Assigned the read data from the QSPI command.
                    this.StatusReg3 = readBack3[0];

                    //-----------------------------------------
                    // SPI Status reg
                    this._parms.StatusRegisterAfterProgramming[0] = this.StatusReg1;
                    this._parms.StatusRegisterAfterProgramming[1] = this.StatusReg2;
                    // All three raw bytes are stored, and only after every read succeeded.
                    this._parms.StatusRegisterAfterProgramming[2] = this.StatusReg3;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Checks registers 1, 2 and 3 in that order against their mask bytes 0, 1 and 2. It throws
        /// at the first mismatch, so later registers go unread once an earlier one fails.
        /// </summary>
        private void VerifyStatusRegister()
        {
            // ---check the Status Register 1 value.
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0);

            uint returnDataWordLength = 1;
            spiApiResponse rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack);

            if (rv.Fail)
            {
                throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 1");
            }

            // Get the valid bits.
            byte value = (byte)(readBack[0] & this._parms.At25StatusRegisterMask[0]);

            if (this.StatusReg1 != value)
            {
                throw new ViperException(ErrorCodes.SetSpiBitFailure, $"Status Register 1 - Bit:[7-0] - Expected:0x{this.StatusReg1:X2} - Actual:0x{value:X2}");
            }

            //-----------------------------------------
            // ---check the Status Register 2 value.
            cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);

            rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack2);

            if (rv.Fail)
            {
                throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 2");
            }

            // Get the valid bits.
            value = (byte)(readBack2[0] & this._parms.At25StatusRegisterMask[1]);

            if (this.StatusReg2 != value)
            {
                throw new ViperException(ErrorCodes.SetSpiBitFailure, $"Status Register 2 - Bit:[7-0] - Expected:0x{this.StatusReg2:X2} - Actual:0x{value:X2}");
            }

            //-----------------------------------------
            // ---check the Status Register 3 value.
            cmd = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 1, 1, 0, 0, 0);

            // Register 3's read-back is masked with the third mask byte before comparison.
            rv = this._api.ReadDataFifo(cmd, 0, 1, returnDataWordLength, out byte[] readBack3);

            if (rv.Fail)
            {
                throw new ViperException(ErrorCodes.BufferEmpty, "Failed to Read Status Register 3");
            }

            // Get the valid bits.
            value = (byte)(readBack3[0] & this._parms.At25StatusRegisterMask[2]);

            if (this.StatusReg3 != value)
            {
                throw new ViperException(ErrorCodes.SetSpiBitFailure, $"Status Register 3 - Bit:[7-0] - Expected:0x{this.StatusReg3:X2} - Actual:0x{value:X2}");
            }

            //-----------------------------------------
            // SPI Status reg
            this._parms.StatusRegisterAfterProgramming[0] = readBack[0];
            this._parms.StatusRegisterAfterProgramming[1] = readBack2[0];
            // Stored only when all three comparisons pass, again as raw unmasked bytes.
            this._parms.StatusRegisterAfterProgramming[2] = readBack3[0];
        }

        /// <summary>
        /// Same rule as the two-byte step, extended to mask byte 2. The result is true when any
        /// register has a bit outside its mask, and every offending register adds its own error.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool ret = false;

            // Check the SPI Status Register 1
            if ((this.StatusReg1 | this._parms.At25StatusRegisterMask[0]) != this._parms.At25StatusRegisterMask[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", this.StatusReg1, this._parms.At25StatusRegisterMask[0])));
                ret = true;
            }

            // Check the SPI Status Register 2
            if ((this.StatusReg2 | this._parms.At25StatusRegisterMask[1]) != this._parms.At25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", this.StatusReg2, this._parms.At25StatusRegisterMask[1])));
                ret = true;
            }

            // Check the SPI Status Register 3
            if ((this.StatusReg3 | this._parms.At25StatusRegisterMask[2]) != this._parms.At25StatusRegisterMask[2])
            {
                // Register 3 uses the same error code 200 as the other two registers.
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", this.StatusReg3, this._parms.At25StatusRegisterMask[2])));
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Adds no errors and returns false.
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
    }// AlgoAt25EUxxxxAStatusRegister3Bytes
}
