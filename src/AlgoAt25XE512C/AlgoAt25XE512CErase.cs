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
    /// <content>
    /// Block erase of the device memory.
    /// </content>
    [Serializable]
    public class AlgoAt25XE512CErase : IRun
    {
        private IAlgoApi _api;
        private AlgoAt25AlgorithmSettings _parms;

        /// <summary>operation valid. </summary>
        public bool Optional => false;
                
        private bool _enabled = true;

        /// <summary>Is this operation enabled. </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        /// <summary>Display name of the operation. </summary>
        public string Name => "Adesto Erase Operation";

        /// <summary>Does this operation modify the state of the device. </summary>
        public bool ModifiesDevice => true;

        /// <summary>Should this operation run in serial even when in multi-processor mode. </summary>
        public bool RunSerial => false;

        /// <summary>Default Constructor for AlgoAt25XE512CErase.</summary>
        /// <param name="api">   Api. </param>
        public AlgoAt25XE512CErase(IAlgoApi api, AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }
        /// <summary>Runs the operation. </summary>
        public void Run()
        {
            spiApiResponse response;

            // One command object is reused for every block group; only the address passed to
            // EraseDevice changes.
            SQspiCommandParameters blockErase = new SQspiCommandParameters("Block Erase Command - 32K", 0xD8, 1, 1, 1, 3, 0, 0, 0x05, 6, 0xFFFFFFFE, 0, uint.MaxValue);

            // The bound uses integer division and the counter steps by 8, so each pass covers
            // eight 0x8000-byte blocks. Example: NumUserPages = 65536 gives a bound of 256 and 32
            // passes, at 0x0, 0x40000, up to 0x7C0000. If NumUserPages is below 256, nothing is
            // erased.
            for (uint sectorCount = 0; sectorCount < _parms.NumUserPages / 256; sectorCount += 8)
            {
                // sectorCount counts 0x8000 blocks, so the address advances by 0x40000 per pass,
                // matching the 8 x 0x8000 span handed to EraseDevice.
                uint sectorAddress = sectorCount * 0x8000;

                // Fire off the erase of the Sector
                _api.EraseDevice(blockErase, 8, 0x8000, sectorAddress);
                // Waiting and checking after each group means a failing group stops the loop and
                // reports its own start address. Later groups are left unerased.
                response = _api.EndVerifyData(20000);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.Erase, string.Format(" {0} at address 0x{1:X} ", response.ResponseString, sectorAddress));
                }
            }
        }

        /// <summary>Verify that the operation is valid. </summary>
        /// <param name="errors">   [in,out] Current collection of errors. </param>
        /// <returns>  . </returns>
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
