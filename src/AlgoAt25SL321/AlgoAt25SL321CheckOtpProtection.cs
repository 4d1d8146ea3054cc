/*
 * Compares the OTP flags from the job's reference data with the device's security register. It
 * throws when both already have bit 0x02 set, so an already protected security OTP area is
 * reported before anything else touches it. Run reads a single byte through one special-data call
 * and writes both values to the console before testing them. It changes nothing on the device, and
 * the other interface members return fixed defaults. Enabled is an auto-property, so it starts
 * false until a caller sets it.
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
    public class AlgoAt25SL321CheckOtpProtection : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public AlgoAt25SL321CheckOtpProtection(IAlgoApi api, AlgoAt25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
        }

        private IAlgoApi _api;
        private AlgoAt25AlgorithmSettings _parms;


        ///<inheritdoc/>
        public bool Optional { get { return false; } }
        ///<inheritdoc/>
        public string Name { get { return "Check OTP protection"; } }
        ///<inheritdoc/>
        public bool ModifiesDevice { get { return false; } }
        ///<inheritdoc/>
        public bool RunSerial { get { return false; } }
        ///<inheritdoc/>
        public bool Enabled { get; set; }

        ///<inheritdoc/>
        public void Run()
        {
            // The flags come from the reference data held in the settings, not from the device.
            byte fileFlags = _parms.Ref.OtpDataFlags;
            // Reads one byte of the security register; only ResponseData[0] is used below.
            apiResponseDetails result = _api.ReadSpecialData((byte)DeviceSpecialCommands.ReadSecurity, 1, (byte)UserOTProtectedCommands.Run, 0);
            Console.WriteLine($" Security Register Protection Test: " +
               $"FileFlags: 0x{fileFlags:X2}, From Device: 0x{result.ResponseData[0]:X2}");
            byte flag = 0x02;
            // Both sides must have bit 0x02 set for the check to fail. For example, file 0x03 with
            // device 0x02 throws, while file 0x01 with device 0x02, or file 0x02 with device 0x00,
            // passes.
            if ((fileFlags & flag) != 0 && (result.ResponseData[0] & flag) != 0)
            {
                throw new ViperException(ErrorCodes.OptionInvalidHardwareSetup,
                    $"Security OTP area is already protected - " +
                    $"SecurityRegister (Bits 7-0):0x{result.ResponseData[0]:X2} ");
            }
        }

        ///<inheritdoc/>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Reports no validation issues and adds nothing to the list.
            return false;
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
    }
}
