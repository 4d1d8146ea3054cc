using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Serializable.Data;


using AlgoFoundation;
using AlgoDioBase;
using ViperExceptions;
using DataIO.Logger;

#pragma warning disable CS1591
namespace AlgoAdeAt25.AlgoAt25XE512C
{
    /// <summary>
    /// Writes a chosen value into status register 1 and reads it back, then does the same for
    /// status register 2. Each register is confirmed before the next is written, so a failure on
    /// register 1 leaves register 2 untouched.
    /// </summary>
    [Serializable]
    public class AlgoAt25XE512CClearStatusRegister : IRun
    {
        private IAlgoApi _api;
        private AlgoAt25AlgorithmSettings _parms;
        private byte _clearValue1;
        private byte _clearValue2;

        /// <summary>
        /// operation valid
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// display name of the operation
        /// </summary>
        public string Name => "Clear Status Registers 1-6";

        /// <summary>
        /// Does this operation modify the state of the device
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// Should this operation run in serial even when in multi-processor mode
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// Is this operation enabled
        /// </summary>
        public bool Enabled { get; set; }
                
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Api</param>
        /// <param name="parms">instance of tool object</param>
        /// <param name="clearValue1">Value to clear to Status Register 1</param>
        /// <param name="clearValue2">Value to clear to Status Register 2</param>
        public AlgoAt25XE512CClearStatusRegister(IAlgoApi api, AlgoAt25AlgorithmSettings parms, byte clearValue1 = 0, byte clearValue2 = 0)
        {
            // Both clear values default to 0. A value with bits set outside the matching
            // At25StatusRegisterMask entry can never pass the read-back check, because only the
            // masked bits of the device byte are compared.
            _api = api;
            _parms = parms;
            Enabled = true;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
        }

        /// <summary>
        /// Run this operation
        /// </summary>
        public void Run()
        {
            // The two write commands differ only in their name and opcode. The register value
            // itself is passed separately to WriteRegister.
            SQspiCommandParameters wrStatus = new SQspiCommandParameters("Write Status Register 1", 0x01, 1, 1, 1, 1, 0, 0, 0x05, 6, 0xFFFFFFFE, 0, uint.MaxValue);
            spiApiResponse returnCode = _api.WriteRegister(wrStatus, _clearValue1, 1);
            if (returnCode.Fail)
            {
                throw new ViperException(ErrorCodes.Programming, string.Format(" Failed to clear Status Register 1 - Status:0x{0:X8} - {1}  ", returnCode.ResponseValue, returnCode.ResponseString));
            }

            // A one-byte read is enough here because register 1 comes back in byte 0 of the
            // response.
            apiResponseDetails responseValues = _api.ReadSpecialData(0x05, 1, 10);
            // Only bits inside the mask are compared, so excluded bits may read back as anything.
            // Example: with mask 0xFC and a clear value of 0x00, a device byte of 0x02 passes.
            if (_clearValue1 != (responseValues.ResponseData[0] & _parms.At25StatusRegisterMask[0]))
            {
                // The message shows the raw device byte, not the masked one, so Actual can contain
                // bits that played no part in the mismatch.
                throw new ViperException(ErrorCodes.Programming, string.Format("Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue1, responseValues.ResponseData[0]));
            }

            wrStatus = new SQspiCommandParameters("Write Status Register 2", 0x31, 1, 1, 1, 1, 0, 0, 0x05, 6, 0xFFFFFFFE, 0, uint.MaxValue);

            returnCode = _api.WriteRegister(wrStatus, _clearValue2, 1);
            if (returnCode.Fail)
            {
                throw new ViperException(ErrorCodes.Programming, string.Format(" Failed to clear Status Register 2 - Status:0x{0:X8} - {1}  ", returnCode.ResponseValue, returnCode.ResponseString));
            }

            // This read asks for 2 bytes because register 2 is taken from byte 1 of the response.
            responseValues = _api.ReadSpecialData(0x05, 2, 10);
            if (_clearValue2 != (responseValues.ResponseData[1] & _parms.At25StatusRegisterMask[1]))
            {
                throw new ViperException(ErrorCodes.Programming, string.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue2, responseValues.ResponseData[1]));
            }
        }
        /// <summary>
        /// Verify that the operation is valid.
        /// </summary>
        /// <param name="errors">Current collection of errors.</param>
        /// <returns>true if error found while validating the operation.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>Driver test. </summary>
        /// <param name="errors">   [inout] Collection of. </param>
        /// <returns>  true if it succeeds, false if it fails. </returns>
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

        /// <summary>Acquire the driver data. </summary>
        /// <param name="dat">  [in,out] If non-null, the dat. </param>
        /// <returns>  null if it fails, else the data. </returns>
        public byte[] GetData(byte[] dat) { return null; }

        /// <summary>Puts a driver data. </summary>
        /// <param name="dat">  [in,out] If non-null, the dat. </param>
        /// <returns>  . </returns>
        public byte[] PutData(byte[] dat) { return null; }

        /// <summary>Acquire the driver message. </summary>
        /// <param name="msg">  The message. </param>
        /// <returns>  null if it fails, else the message. </returns>
        public string Get(string msg) { return null; }

        /// <summary>Puts a driver message. </summary>
        /// <param name="cmd">  The command. </param>
        /// <returns>  . </returns>
        public string Put(string cmd) { return null; }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
