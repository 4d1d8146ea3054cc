/*
 * An optional post-region operation that can permanently lock the status registers and then check
 * the lock bit. Run branches on the job type in the shared settings. With no job it only reads and
 * logs bit 7 of the read-back byte. Verify compares that bit with the chosen option.
 * Program-verify first sends the 6Fh lock command when locking is chosen, then verifies. Validate
 * refuses a lock request unless the driver's stored Status Register 1 and 2 values have the
 * required bits set, and it reads those values through the settings' Ref.
 */
namespace AlgoAdeAt25.AlgoAt25FF161A
{
    using AlgoApi;
    using AlgoFoundation;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using System;
    using System.ComponentModel;
    using System.Collections.ObjectModel;

    [Serializable]
    public class AlgoAt25FF161ALockStatusRegisters : IRun
    {
        #region enumerations

        /// <summary>
        /// The values double as the expected bit-7 state during verification: 0x80 expects the lock
        /// bit set, and 0x00 expects it clear.
        /// </summary>
        public enum LockStatusRegisterOptions : int
        {
            [Description("Do not lock down the Status Registers (default)")]
            DefaultSelection = 0x00,
            [Description("Permanently lock down the Status Registers (6Fh)")]
            LockStatusRegister = 0x80,
        }

        #endregion enumerations

        #region static data members

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion static data members

        #region data members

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
                return "Device Register Setup";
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
        [Configurable("Enable Status Register Lock Operation", ConfigurationAccess.Enabled, "Enable Status Register Lock Operation\nFurther action is required to lock the Status Registers")]
        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// This option is offered only when the enable option above is true.
        /// </summary>
        [Configurable("Lock Status Register Operation", ConfigurationAccess.Enabled, "Send the Status Register Lock Command (6Fh)\nOnce the Status Register Lock Command is sent the contents of all Status Registers can no longer be altered\n")]
        [DependentConfigurable("Enable Status Register Lock Operation", Condition.Equal, true)]
        public LockStatusRegisterOptions LockStatusRegisterOption
        {
            get;
            set;
        }
        #endregion Properties

        public AlgoAt25FF161ALockStatusRegisters(IAlgoApi api, AlgoAt25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            // Off by default, so the normal flow does not queue this operation until the user
            // enables it.
            Enabled = false;
            LockStatusRegisterOption = LockStatusRegisterOptions.DefaultSelection;
        }

        /// <summary>
        /// Executes the Status Register lock procedure.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.JobTypeNone: // Read Flag only
                    ReadStatusRegisterLockStatus();
                    break;
                case JobOperation.JobTypeVerify: // Verify Only
                    Logger.Info("   DUT{0} - Verify Only - Status Register Lock Down Status", _parms.DutId);
                    VerifyStatusRegisterLockStatus();
                    break;
                case JobOperation.JobTypeProgramVerify: // Program and Verify
                    Logger.Info("   DUT{0} - Lock Down Status Registers Operation", _parms.DutId);
                    if (LockStatusRegisterOption == LockStatusRegisterOptions.LockStatusRegister)
                    {
                        // The write carries two data bytes, and its trailing busy-polling
                        // arguments follow the same pattern as the page and information-row
                        // program commands.
                        SQspiCommandParameters writelockcmdparms = new SQspiCommandParameters("Lock Status Register", 0x6F, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFC, 0x00, 0xFFFFFFFF);
                        const uint lockdata = 0x4D67;//in 2 bytes
                        {
                            var ret = _api.WriteRegister(writelockcmdparms, lockdata, 0x02);
                            // A failed write stops the job with the API status and text before any
                            // verification runs.
                            if (ret.Fail)
                            {
                                throw new ViperExceptions.ViperException(ErrorCodes.VIPER_API_ERROR, string.Format(" Failed to lock Status Registers - Status:0x{0:X8} - {1}  ", ret.ResponseValue, ret.ResponseString));
                            }
                        }
                    }
                    // Verification runs even when locking is not chosen, so a device whose lock
                    // bit is already set fails with expected 0x0 and actual 0x80.
                    VerifyStatusRegisterLockStatus();
                    break;
            }
        }

        private void ReadStatusRegisterLockStatus()
        {
            byte[] readCommand = new byte[3] { 0x65, 0x05, 0x00 };
            // Reads one byte. Only bit 7 is logged, and no value raises an error on this path.
            apiResponseDetails statusReadBack = _api.ReadSpecialMemory(readCommand, 0x01, 10, 8);
            Logger.Info(string.Format("Status Register Lock Status from Device: {0:X}", statusReadBack.ResponseData[0] & 0x80));
        }

        private void VerifyStatusRegisterLockStatus()
        {
            byte[] readCommand = new byte[3] { 0x65, 0x05, 0x00 };
            apiResponseDetails statusReadBack = _api.ReadSpecialMemory(readCommand, 0x01, 10, 8);
            Logger.Info(string.Format("Status Register Lock Status: {0:X}", statusReadBack.ResponseData[0] & 0x80));
                // Example: option LockStatusRegister (0x80) with read-back 0x82 masks to 0x80 and
                // passes; read-back 0x02 masks to 0x00 and throws a verification error.
                if (((byte)LockStatusRegisterOption) != (statusReadBack.ResponseData[0] & 0x80))
            {
                throw new ViperExceptions.ViperException(ErrorCodes.VIPER_VERIFICATION_ERROR, $"Status Register Lock Status - Expected:0x{(byte)LockStatusRegisterOption:X} - Actual:0x{statusReadBack.ResponseData[0] & 0x80:X} ");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns true when a status-register change is required; each missing bit adds its
            // own error with code 200.
            bool statusChangeRequired = false;

            //Check if not match and the Lock operation is enabled.
            if (LockStatusRegisterOption == LockStatusRegisterOptions.LockStatusRegister)
            {
                // Example: a StatusRegister1Value of 0x7C gives 0x7C & 0x80 = 0, so an error is
                // added and true is returned.
                if ((((AlgoAt25FF161A)_parms.Ref).StatusRegister1Value & 0x80) != 0x80)
                {
                    errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 1 - Value:0x{((AlgoAt25FF161A)_parms.Ref).StatusRegister1Value:X2} - Status Register Lock Command requires that SRP0 Bit[7] must be set "));
                    statusChangeRequired = true;
                }

                if ((((AlgoAt25FF161A)_parms.Ref).StatusRegister2Value & 0x01) != 0x01)
                {
                    errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 2 - Value:0x{((AlgoAt25FF161A)_parms.Ref).StatusRegister2Value:X2} - Status Register Lock Command requires that SRP1 Bit[1] must be set "));
                    statusChangeRequired = true;
                }
            }
            return statusChangeRequired;
        }
        /// <summary>
        /// The remaining IRun members do nothing and return false or null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        public Byte[] GetData(Byte[] dat) { return null; }
        public Byte[] PutData(Byte[] dat) { return null; }
        public String Get(String msg) { return null; }
        public String Put(String cmd) { return null; }
    }
}
