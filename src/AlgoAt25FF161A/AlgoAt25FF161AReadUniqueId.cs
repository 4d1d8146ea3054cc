namespace AlgoAdeAt25.AlgoAt25FF161A
{
    using AlgoApi;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using System;
    using System.Collections.ObjectModel;
    using ViperExceptions;
    using AlgoFoundation;

    /// <summary>
    /// Reads the device's 128-byte unique ID into _parms.UniqueId. Enabled by default in the
    /// constructor.
    /// </summary>
    [Serializable]
    public class AlgoAt25FF161AReadUniqueId : IRun
    {
        #region  data members

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        private AlgoAt25AlgorithmSettings _parms;

        #endregion data members

        #region Properties

        /// <summary>
        /// True if this operation is optional, false otherwise.
        /// If a user wants to modify the enable flag of this operation, this field must be set to TRUE
        /// </summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// User-friendly name of this operation that will be presented to the user
        /// </summary>
        public string Name
        {
            get
            {
                return "Read Unique ID";
            }
        }
        /// <summary>
        /// True if this operation modifies the Part in any way, false otherwise
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        public bool RunSerial
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// True if this operation should be executed, false otherwise.
        /// </summary>
        public bool Enabled { get; set; }

        #endregion Properties
        public AlgoAt25FF161AReadUniqueId(IAlgoApi api, AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            // Opcode 0x4B followed by four zero bytes; 128 bytes are requested back.
            byte[] ReadCommand = new byte[5] { 0x4B, 0x00, 0x00, 0x00, 0x00 };

            apiResponseDetails readResult = _api.ReadSpecialMemory(ReadCommand, 128, 10, 8);

            // Logged before the status check, so data from a failed read still appears in the log.
            Logger.Info(_api.CreateStringFromBuffer("Unique ID from device: ", readResult.ResponseData));

            if (readResult.Status != spiApiResponseStatus.NoError)
            {
                throw new ViperException(ErrorCodes.VIPER_TEST_PART_ERROR, "Read Unique ID Error !!! ");
            }
            // Any length other than exactly 128 is rejected rather than padded or truncated.
            if (readResult.ResponseData.Length != 128)
            {
                throw new ViperException(ErrorCodes.VIPER_TEST_PART_ERROR, $"Read Unique ID Error - unexpected ID length from device - {readResult.ResponseData.Length} !!! ");
            }
            // A fresh array is filled so _parms.UniqueId holds its own copy and does not share the
            // response buffer. Nothing is stored when either check above throws.
            _parms.UniqueId = new byte[128];
            Array.Copy(readResult.ResponseData, 0, _parms.UniqueId, 0, 128);
        }

        /// <summary>
        /// Nothing to check for this step, so no errors are added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        public Byte[] GetData(Byte[] dat) { return null; }
        public Byte[] PutData(Byte[] dat) { return null; }
        public String Get(String msg) { return null; }
        public String Put(String cmd) { return null; }
    }
}
