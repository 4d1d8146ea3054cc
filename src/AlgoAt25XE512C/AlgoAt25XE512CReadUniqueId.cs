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
    /// Reads the 64-byte unique ID from the device and stores a copy in the shared settings as
    /// UniqueId. The previous value is replaced only when both the status and length checks pass.
    /// </summary>
    [Serializable]
    public class AlgoAt25XE512CReadUniqueId : IRun
    {
        private IAlgoApi _api;
        private AlgoAt25AlgorithmSettings _parms;

        /// <summary>
        /// operation valid
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// display name of the operation
        /// </summary>
        public string Name => "Read Unique ID";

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
        public AlgoAt25XE512CReadUniqueId(IAlgoApi api, AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        /// <summary>
        /// Run this operation
        /// </summary>
        public void Run()
        {
            // Build the command for reading the Unique ID with dummy cycles
            byte[] dataCmdBytes = new byte[] {0x77, 0x00, 0x00, 0x40, 0x00, 0x00};

            // The requested length of 64 must match the 64 used in the length check and the copy
            // below.
            apiResponseDetails readBackVal = _api.ReadSpecialMemory(dataCmdBytes, 64, 10, 8, 1);

            // add this for debugging.
            Logger.Info(_api.CreateStringFromBuffer("Unique ID from device: ", readBackVal.ResponseData));

            // The ID is logged before the status is checked, so the data from a failed read still
            // reaches the log.
            if (readBackVal.Status != spiApiResponseStatus.AllPass)
            {
                throw new ViperException(ErrorCodes.Read, "Read Unique ID Error !!! ");
            }

            // Checked before copying so that Array.Copy never reads past a short response.
            if (readBackVal.ResponseData.Length != 64)
            {
                throw new ViperException(ErrorCodes.Read, string.Format("Read Unique ID Error - unexpected ID length from device - {0} !!! ", readBackVal.ResponseData.Length));
            }

            // A fresh array is allocated so UniqueId does not share storage with the response
            // buffer.
            _parms.UniqueId = new byte[64];
            Array.Copy(readBackVal.ResponseData, 0, _parms.UniqueId, 0, 64);
        }

        /// <summary>
        /// Verify that the operation is valid
        /// </summary>
        /// <param name="errors">Current collection of errors</param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>Driver test. </summary>
        /// <param name="errors">   [in,out] Collection of. </param>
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
