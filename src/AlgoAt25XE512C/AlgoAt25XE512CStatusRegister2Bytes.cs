using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Serializable.Data;


using AlgoFoundation;
using AlgoDioBase;
using ViperExceptions;
#pragma warning disable CS1591
namespace AlgoAdeAt25.AlgoAt25XE512C
{
    /// <summary>
    /// Configurable operation for status registers 1 and 2. On program it writes both and then
    /// verifies them, on verify it only checks them, and on read it loads the device values into
    /// StatusReg1 and StatusReg2. Any other JobOperation does nothing.
    /// </summary>
    [Serializable]
    public class AlgoAt25XE512CStatusRegister2Bytes : IRun
    {
        private IAlgoApi _api;
        private AlgoAt25AlgorithmSettings _parms;
        public bool Optional => true;

        public string Name => "Device Register Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        /// <summary>
        /// Shown in hex and marked read-only in configuration. The constructor seeds it from
        /// At25StatusRegisterDefault[0].
        /// </summary>
        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 7-0)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg2 { get; set; }

        /// <summary>
        /// Creates the status register operation with the default register values.
        /// </summary>
        /// <param name="api">Algorithm api object. </param>
        public AlgoAt25XE512CStatusRegister2Bytes(IAlgoApi api, AlgoAt25AlgorithmSettings parameter)
        {
            // The defaults are copied from the settings at construction, so later changes to
            // At25StatusRegisterDefault are not picked up by this instance.
            _api = api;
            _parms = parameter;
            Enabled = true;
            StatusReg1 = _parms.At25StatusRegisterDefault[0];
            StatusReg2 = _parms.At25StatusRegisterDefault[1];
        }

        /// <summary>
        /// Writes, verifies or reads the status registers depending on the job operation.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.JobOperationProgram:
                    {
                        Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);
                        // Register 1 is written before register 2 and each write is checked on its
                        // own, so a failure on register 1 aborts before register 2 is written.
                        SQspiCommandParameters wrStatus = new SQspiCommandParameters("Write Status Register1", 0x01, 1, 1, 1, 1, 0, 0, 0x05, 6, 0xFFFFFFFC, 0, uint.MaxValue);
                        spiApiResponse returnCode = _api.WriteRegister(wrStatus, StatusReg1, 1);
                        if (returnCode.Fail)
                        {
                            throw new ViperException(ErrorCodes.Programming, string.Format(" Failed to write Status Register 1 - Status:0x{0:X8} - {1}  ", returnCode.ResponseValue, returnCode.ResponseString));
                        }

                        wrStatus = new SQspiCommandParameters("Write Status Register2", 0x31, 1, 1, 1, 1, 0, 0, 0x05, 6, 0xFFFFFFFC, 0, uint.MaxValue);

                        returnCode = _api.WriteRegister(wrStatus, StatusReg2, 1);
                        if (returnCode.Fail)
                        {
                            throw new ViperException(ErrorCodes.Programming, string.Format(" Failed to write Status Register 2 - Status:0x{0:X8} - {1}  ", returnCode.ResponseValue, returnCode.ResponseString));
                        }

                        // Both registers are checked with a single read, and only after both
                        // writes have succeeded.
                        VerifyStatusRegister();

                    }
                    break;

                case JobOperation.JobOperationVerify:
                    Logger.Info("   DUT{0} - Verify Only - Device Register ", _parms.DutId);
                    VerifyStatusRegister();
                    break;

                case JobOperation.JobOperationRead:
                    {
                        // Stored as read, without applying At25StatusRegisterMask, so bits outside
                        // the mask are kept in StatusReg1 and StatusReg2.
                        apiResponseDetails responseValues = _api.ReadSpecialData(0x05, 2, 10);
                        StatusReg1 = responseValues.ResponseData[0];
                        StatusReg2 = responseValues.ResponseData[1];
                        Logger.Info(string.Format("Read - Status Register1: {0:X}", responseValues.ResponseData[0]));
                        Logger.Info(string.Format("Read - Status Register2: {0:X}", responseValues.ResponseData[1]));
                    }

                    break;
            }
        }

        /// <summary>
        /// Reads both registers in one 2-byte read and compares each against its configured value
        /// under its mask. It throws a Validation error on the first mismatch, checking register 1
        /// first.
        /// </summary>
        private void VerifyStatusRegister()
        {
            apiResponseDetails responseValues = _api.ReadSpecialData(0x05, 2, 10);
            Logger.Info(string.Format("Read - Status Register 1: {0:X}", responseValues.ResponseData[0]));
            // Example: with mask 0xFC and StatusReg1 0x3C, a device byte of 0x3D passes because
            // bit 0 is masked away.
            if (this.StatusReg1 != (responseValues.ResponseData[0] & _parms.At25StatusRegisterMask[0]))
            {
                throw new ViperException(ErrorCodes.Validation, string.Format("Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg1, responseValues.ResponseData[0]));
            }
            Logger.Info(string.Format("Read - Status Register 2: {0:X}",  responseValues.ResponseData[1]));
            if (this.StatusReg2 != (responseValues.ResponseData[1] & _parms.At25StatusRegisterMask[1]))
            {
                throw new ViperException(ErrorCodes.Validation, string.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg2, responseValues.ResponseData[1]));
            }
        }

        /// <summary>
        /// Verify all driver properties/configurations.
        /// </summary>
        /// <param name="errors">Storage for configuration errors.</param>
        /// <returns>True if failed, else false.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Both registers are checked even if the first fails, so errors can receive two
            // entries from one call.
            bool error = false;

            // A value is valid only if it sets no bit outside the mask; OR-ing it with the mask
            // must leave the mask unchanged. Example: mask 0xFC and value 0x01 give 0xFD, which is
            // rejected.
            if ((this.StatusReg1 | _parms.At25StatusRegisterMask[0]) != _parms.At25StatusRegisterMask[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                        StatusReg1, _parms.At25StatusRegisterMask[0])));
                error = true;
            }
            if ((this.StatusReg2 | _parms.At25StatusRegisterMask[1]) != _parms.At25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                        StatusReg2, _parms.At25StatusRegisterMask[1])));
                error = true;
            }

            // True means at least one error was added to the collection.
            return error;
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
}
