namespace AlgoAdeAt25.AlgoAt25SFxxxxC
{
    using System;
    using System.Collections.ObjectModel;
    using AlgoApi;
    using AlgoFoundation;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using ViperExceptions;
    using ViperExceptions.Extensions;

    /// <summary>
    /// AT25SF512C Unlock Block Memory Protect Algorithm
    /// </summary>
    [Serializable]
    public class AlgoAt25SFxxxxC_UnlockBlockMemoryProtect : IRun
    {
        /// <summary>
        /// Logging variable
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Api for FPGA calls
        /// </summary>
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// Object to hold the algorithm settings.
        /// </summary>
        private AlgoAt25AlgorithmSettings _parms;

        /// <summary>
        /// Close or open algorithm manure.
        /// </summary>
        public bool Optional { get { return true; } }

        /// <summary>
        /// Gets name of the algorithm
        /// </summary>
        public string Name
        {
            get
            {
                return "Unlock Block Memory Protect";
            }
        }

        /// <summary>
        /// Gets a value indicating whether 
        /// this algorithm modifies the device contents.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating if this algorithm operation should be executed serially.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the algorithm is enabled.
        /// The not repeatable Enabled should allow programmatic disabling
        /// of the algorithm for special circumstances.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parms"></param>
        public AlgoAt25SFxxxxC_UnlockBlockMemoryProtect(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            // Enabled starts true, so the unlock runs unless a caller turns it off.
            Enabled = true;
        }

        /// <summary>
        /// Execute!
        /// </summary>
        public void Run()
        {
            // Software Unlock
            AlgoApi.SQspiCommandParameters readStatusCmd = new AlgoApi.SQspiCommandParameters("Read Status Register 3 for WPS Bit", 0x15, 1, 1, 1, 0, 0, 0);
            // Status register 3 is read as a single byte; only dat_in[0] is examined below.
            byte[] dat_in;
            if (_api.ReadDataFifo(readStatusCmd, 0, 1, 1, out dat_in).Fail)
            {
                // Without the register value the WPS bit cannot be tested, so the method stops
                // instead of guessing.
                throw new ViperException(ErrorCodes.FailedToVerifyData, "Failed to Read Status Register 3");
            }
            // Bit 2 of Status Register 3 is the Write Protect Selection bit. WPS = 1 selects individual block protection, so a global unlock is needed.
            if (((dat_in[0]>>2) & 0x01) == 1)
            {
                // This is reached only when WPS is 1. With WPS 0 the method sends no command at
                // all and leaves protection as it is.
                AlgoApi.SQspiCommandParameters globalUnlockCmd = new AlgoApi.SQspiCommandParameters("Global Block Unlock", 0x98, 1, 0, 0, 0, 0, 0, 5, 6, 0xfe, 0, 0xff);
                // The empty array means the command carries no data bytes, only the opcode.
                if (_api.WriteCmdFifoData(globalUnlockCmd, 0, new byte[] { }, true, true).Fail)
                {
                    throw new ViperException(ErrorCodes.FailedToWriteData, "Failed to Send Global Block Unlock Command");
                }
                // Write Disable follows the unlock, so the device does not remain write-enabled
                // after this step.
                AlgoApi.SQspiCommandParameters writeDisableCmd = new AlgoApi.SQspiCommandParameters("Write Disable", 0x04, 1, 0, 0, 0, 0, 0, 5, 6, 0xfc, 0, 0xff);
                if (_api.WriteCmdFifoData(writeDisableCmd, 0, new byte[] { }, false, true).Fail)
                {
                    // A failure here is reported separately from a failed unlock, so the log shows
                    // which of the two commands went wrong.
                    throw new ViperException(ErrorCodes.FailedToWriteData, "Failed to Write Disable");
                }
            }
        }

        /// <summary>
        /// Algorithm version must have a method named validate that accepts a ValidationError Collection. This collection is the error output for the driver.
        /// </summary>
        /// <param name="errors">Output - Collection of found errors</param>
        /// <returns>bool</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }


        /// <summary>
        /// Algorithm version must have a method named test that accepts a ValidationError Collection. This collection is the error output for the driver.
        /// </summary>
        /// <returns>bool</returns>
        /// <param name="errors">Output - Collection of found errors</param>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Get data from the algorithm
        /// </summary>
        /// <param name="dat">To set</param>
        /// <returns>byte[]</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// put data to the algorithm
        /// </summary>
        /// <param name="dat">To get</param>
        /// <returns>byte[]</returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Get data from the algorithm
        /// </summary>
        /// <param name="msg">To set</param>
        /// <returns>string</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// put data to the algorithm
        /// </summary>
        /// <param name="cmd">To set</param>
        /// <returns>A string</returns>
        public string Put(string cmd)
        {
            return null;
        }
    }
}
