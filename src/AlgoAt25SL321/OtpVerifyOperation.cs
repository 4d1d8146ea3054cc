/*
 * Verifies programmed OTP pages against the caller's data through the API's verify calls.
 * BeginRange sends the OTP entry command and EndRange(int[]) sends the exit. The parameterless
 * EndRange does nothing, so only the CRC overload closes the OTP area. Between them, BeginWrite
 * starts the verify for each slice and EndWrite waits for its result. Every failure throws with
 * the OptionInvalidHardwareSetup code.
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
    public class OtpVerifyOperation : IConsumeDataV3
    {
        private AlgoAt25AlgorithmSettings _parms;
        private IAlgoApi _api;
        private SQspiCommandParameters _readCommand;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public OtpVerifyOperation(IAlgoApi api, AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _enabled = true;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            uint status;
            // Entry must come before any BeginWrite; a true return from SendCommand is treated as
            // failure.
            if (_api.SendCommand(out status, (byte)UserOTProtectedCommands.Entry, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.OptionInvalidHardwareSetup,
                    $" Failed to enter secured OTP area - Status: {status} ");
            }
        }

        /// <summary>
        /// The CRCs are not used; this overload only sends the exit command that matches
        /// BeginRange.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
            uint status;
            if (_api.SendCommand(out status, (byte)UserOTProtectedCommands.Exit, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.OptionInvalidHardwareSetup,
                    $" Failed to exit secured OTP area - Status: {status} ");
            }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            Console.WriteLine($"    OtpVerifyOperation.BeginWrite()  slice.SliceOffset: 0x{slice.SliceOffset.ToString("X8")} ");
            // Verifies slice.NumberOfSlices pages of OtpPageSize bytes from slice.SliceOffset. The
            // result is only known after EndWrite.
            spiApiResponse apiRet = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize, SliceSize, slice.SliceOffset);
            if (apiRet.Fail)
            {
                throw new ViperException(ErrorCodes.OptionInvalidHardwareSetup,
                    $"OTP Verify - Page: {slice.SliceOffset} - {apiRet.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            Console.WriteLine($"    OtpVerifyOperation.EndWrite()  slice.SliceOffset: 0x{slice.SliceOffset.ToString("X8")} ");
            // Completes the verify started in BeginWrite, passing a fixed 9000; a failed response
            // throws with the API's message.
            spiApiResponse apiRet = _api.EndVerifyData(9000);
            if (apiRet.Fail)
            {
                throw new ViperException(ErrorCodes.OptionInvalidHardwareSetup,
                    $"OTP Verify {apiRet.ResponseString}");
            }
        }

        ///<inheritdoc/>
        public void EndRange()
        {
        }

        ///<inheritdoc/>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        ///<inheritdoc/>
        public bool Optional { get { return true; } }

        private bool _enabled = true;
        public bool Enabled 
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        ///<inheritdoc/>
        public string Name { get { return "Verify"; } }

        ///<inheritdoc/>
        public bool ModifiesDevice { get { return false; } }

        ///<inheritdoc/>
        public long SliceSize { get { return _parms.OtpPageSize; } }

        ///<inheritdoc/>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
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
