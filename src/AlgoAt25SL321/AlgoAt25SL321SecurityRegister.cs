/*
 * Exposes a configurable security register byte and acts on it according to the job's operation.
 * For a program job it sends the unlock command only when the value is 0x02, then reads the
 * register back and compares it. A verify job only compares, and a read job stores the device's
 * byte into SecurityReg so it shows in the configuration. Validate limits the value to the bits in
 * the settings' mask and to values that keep every bit of the constructor's initial value set.
 * Each device read fetches one byte of the register with the same special-data call.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using ViperExceptions;

namespace AlgoAdeAt25.AlgoAt25SL321
{
    [Serializable]
    public class AlgoAt25SL321SecurityRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Initial value given to the constructor. Validate treats its set bits as already
        /// programmed and requires them to stay set.
        /// </summary>
        private byte _defaultValue;
        public AlgoAt25SL321SecurityRegister(IAlgoApi api, AlgoAt25AlgorithmSettings parameter, byte initValue = 0x00)
        {
            _api = api;
            _parms = parameter;
            // Starts enabled; callers can switch it off through the setter.
            Enabled = true;
            SecurityReg = initValue;
            _defaultValue = initValue;
        }

        private IAlgoApi _api;
        private AlgoAt25AlgorithmSettings _parms;

        [Configurable("Security Register (Bit: 7-0)", ConfigurationAccess.Settable, "See Notes for more info... ", ConfigurationPresentation.IntegerHexadecimal)]
        public byte SecurityReg { get; set; }

        #region Driver Overrides 
        ///<inheritdoc/>
        public bool Optional { get { return true; } }
        ///<inheritdoc/>
        public string Name { get { return "Device Register Setup"; } }
        ///<inheritdoc/>
        public bool ModifiesDevice { get { return true; } }
        ///<inheritdoc/>
        public bool RunSerial { get { return false; } }
        ///<inheritdoc/>
        public bool Enabled { get; set; }

        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.JobOperationProgram:
                    // Only the value 0x02 triggers the command. Any other value skips it and goes
                    // straight to verification, so the device must already hold that value.
                    if (SecurityReg == 0x02)
                    {
                        Console.WriteLine("Programming the security register  <----------------------------------");
                        uint status;
                        // A true return from SendCommand is treated as failure, and the status is
                        // shown in both hex and decimal.
                        if (_api.SendCommand(out status, (byte)CommandsAt25One.Unlock, 0, 0, 0))
                        {
                            throw new ViperException(ErrorCodes.FailedMemoryProgramOperation,
                                $" Failed to write Security Register - Status:0x{status:X8} - {status}  ");
                        }
                    }
                    // Runs after the optional command, so on a program job the register is always
                    // read back and compared.
                    VerifySecurityRegister();
                    break;
                case JobOperation.JobOperationVerify:
                    VerifySecurityRegister();
                    break;
                case JobOperation.JobOperationRead:
                    apiResponseDetails apiRet = _api.ReadSpecialData((byte)DeviceSpecialCommands.ReadSecurity, 0x01, (byte)UserOTProtectedCommands.Run, 0);
                    Logger.Info(_api.CreateStringFromBuffer("Read - Security Register: ", apiRet.ResponseData));
                    // Overwrites the configured value with the byte read from the device.
                    SecurityReg = apiRet.ResponseData[0];
                    break;
                // Other job operations leave both the device and SecurityReg untouched.
                default:
                    break;
            }
        }

        private void VerifySecurityRegister()
        {
            apiResponseDetails apiRet = _api.ReadSpecialData((byte)DeviceSpecialCommands.ReadSecurity, 0x01, (byte)UserOTProtectedCommands.Run, 0);
            Logger.Info(_api.CreateStringFromBuffer("Security Register value from device: ", apiRet.ResponseData));
            // Compares the whole byte, so any differing bit fails; for example, expected 0x02 with
            // device 0x00 throws.
            if (SecurityReg != apiRet.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.OptionInvalidHardwareSetup,
                    $"Security Register - Bit:[7-0] - Expected:0x{SecurityReg:X2} - Actual:0x{apiRet.ResponseData[0]:X2} ");
            }
        }

        ///<inheritdoc/>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            bool hasIssues = false;
            // True when SecurityReg has a bit outside the mask. With mask 0x02, value 0x03 gives
            // 0x03 | 0x02 = 0x03, which differs from 0x02 and is rejected, while 0x02 passes.
            if ((SecurityReg | _parms.SecurityRegisterMask) != _parms.SecurityRegisterMask)
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.AlgoInvaildOptionValue,
                    $"Invalid value in Security Register - Value:0x{SecurityReg:X2} - Usable bit Mask:0x{_parms.SecurityRegisterMask:X2} "));
                hasIssues = true;
            }
            // Every bit set in the initial value must also be set here. Initial 0x02 with value
            // 0x00 gives 0x00 & 0x02 = 0x00 and is rejected, while 0x02 or 0x03 keeps the bit and
            // passes this check.
            if ((SecurityReg & _defaultValue) != _defaultValue)
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.AlgoInvaildOptionValue,
                    $"Invalid value in Security Register - Value:0x{SecurityReg:X2} - Already programmed bits:0x{_defaultValue:X2} "));
                hasIssues = true;
            }
            // Returns true when at least one issue was added. Both checks always run, so both
            // errors can appear in the same list.
            return hasIssues;
        }

      ///<inheritdoc/>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }


        ///<inheritdoc/>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        ///<inheritdoc/>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        ///<inheritdoc/>
        public string Get(string msg)
        {
            return null;
        }

        ///<inheritdoc/>
        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }
}
