/*
 * Checks, before programming, that none of the security registers picked for programming is
 * already locked on the device. Run reads one status byte with command 0x35 and walks three lock
 * bits, 0x08, 0x10 and 0x20, testing each against the same bit of OtpDataFlags from the owning
 * algorithm. A bit set in both throws a PreProgramSecurityCheck ViperException. The operation only
 * reads the device and stores no result.
 */
using AlgoApi;
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoFoundation;
using ViperExceptions;
using AlgoDioBase;

namespace AlgoAdeAt25
{
    [Serializable]
    public class AlgoAt25CheckSecurityRegisterProtection : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoApi _api;
        private AlgoAdeAt25.AlgoAt25AlgorithmSettings _parms;

        public bool Optional
        {
            get { return false; }
        }
        public string Name
        {
            get { return "Check Security Register Protection"; }
        }
        public bool ModifiesDevice
        {
            get { return false; }
        }
        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public AlgoAt25CheckSecurityRegisterProtection(IAlgoApi api, AlgoAdeAt25.AlgoAt25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = false;  // this operation will executed only if some OTP segment is enabled
        }

        public void Run()
        {
            // OtpDataFlags uses the same bit positions as the status byte, so one moving mask
            // tests both values.
            var OtpDataFlags = _parms.Ref.OtpDataFlags;
            var result = _api.ReadSpecialData(0x35, 0x01, 10, 0);
            byte lockBit = 0x08;
            // Example: flags 0x10 with status 0x18 match on the second pass, where lockBit is
            // 0x10, and throw; status 0x08 alone passes because that register is not selected in
            // the flags.
            for (int i = 0; i < 3; i++) // only 3 OTP region  
            {
                if ((OtpDataFlags & lockBit) != 0 && ((result.ResponseData[0] & lockBit) != 0))
                {
                    throw new ViperException(ErrorCodes.PreProgramSecurityCheck,
                        string.Format("One or more programming enabled Security Register is already protected - Programming enabled Security Register: 0x{0:X2} - LB 3-1 (Bit13-11):0x{1:X2} ",
                                         OtpDataFlags, result.ResponseData[0]));
                }
                lockBit <<= 0x01;
            }
        }

        /// <summary>
        /// Reports false and adds nothing to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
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
    }
}
