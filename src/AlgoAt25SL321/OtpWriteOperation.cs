/*
 * Programs OTP pages from the caller's data slices. BeginRange sends the OTP entry command,
 * BeginWrite starts writing each slice, EndWrite waits for the API to report the outcome, and
 * EndRange sends the exit command. Calls must come in that order for the writes to land in the OTP
 * area. Entry and exit failures throw with OptionInvalidHardwareSetup, and write failures throw
 * with FailedMemoryProgramOperation.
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
    public class OtpWriteOperation : IConsumeData
    {
        private AlgoAt25AlgorithmSettings _parms;
        private IAlgoApi _api;
        private SQspiCommandParameters _writeCommand;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public OtpWriteOperation(IAlgoApi api, AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters writeCommand)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            // Starts enabled; the setter lets callers skip programming.
            enabled = true;
        }

        ///<inheritdoc/>
        public string Name { get { return "Program"; } }
        ///<inheritdoc/>
        public bool Optional { get { return true; } }

        private bool enabled = true;
        ///<inheritdoc/>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        ///<inheritdoc/>
        public bool ModifiesDevice { get { return true; } }

        ///<inheritdoc/>
        public long SliceSize { get { return _parms.OtpPageSize; } }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Console.WriteLine($"    OtpWriteOperation.BeginRange() - " +
                $"region.SliceSizeBytes: 0x{region.SliceSizeBytes.ToString("X8")}  startSliceIndex: 0x{startSliceIndex.ToString("X8")}  ");
            uint status;
            // Entry must come before BeginWrite; a true return from SendCommand is treated as
            // failure.
            if (_api.SendCommand(out status, (byte)UserOTProtectedCommands.Entry, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.OptionInvalidHardwareSetup,
                    $" Failed to enter secured OTP area - Status: {status} ");
            }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            Console.WriteLine($"    OtpWriteOperation.BeginWrite()  slice.SliceOffset: 0x{slice.SliceOffset.ToString("X8")}; TimeOut: {_parms.BusyTimeoutMs} ");
            // Starts writing slice.NumberOfSlices pages of OtpPageSize bytes at slice.SliceOffset.
            // BusyTimeoutMs is only logged here, not passed to the API.
            spiApiResponse apiRet = _api.BeginWriteData(_writeCommand, slice.NumberOfSlices, _parms.OtpPageSize, slice.SliceOffset);
            if (apiRet.Fail)
            {
                throw new ViperException(ErrorCodes.FailedMemoryProgramOperation,
                    $"OTP Program - Address: {slice.SliceOffset} - {apiRet.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            Console.WriteLine($"    OtpWriteOperation.EndWrite()  slice.SliceOffset: 0x{slice.SliceOffset.ToString("X8")}; TimeOut: {_parms.BusyTimeoutMs} ");
            // Waits for the write begun in BeginWrite through EndVerifyData with a fixed 9000. On
            // failure, the message includes the response value in hex.
            spiApiResponse apiRet = _api.EndVerifyData(9000);
            if (apiRet.Fail)
            {
                throw new ViperException(ErrorCodes.FailedMemoryProgramOperation,
                 $"OTP Program {apiRet.ResponseString} - Status:0x{apiRet.ResponseValue:X8}");
            }
        }

        public void EndRange()
        {
            Console.WriteLine($"    OtpWriteOperation.EndRange() - ");
            uint status;
            // Sends the exit command that pairs with the entry in BeginRange; a true return is
            // treated as failure.
            if (_api.SendCommand(out status, (byte)UserOTProtectedCommands.Exit, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.OptionInvalidHardwareSetup,
                    $" Failed to exit secured OTP area - Status: {status} ");
            }
        }

        ///<inheritdoc/>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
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
