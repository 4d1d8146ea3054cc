/*
 * Blank-checks the OTP area by having the API verify each page against a repeat buffer of 0xFF
 * bytes that is one page long. BeginRange sends the OTP entry command, each slice is checked
 * between BeginWrite and EndWrite, and either EndRange overload sends the exit command. Every
 * failure, from a command or a verify step, is raised as a ViperException with the MemoryErased
 * code. The device is only read, never written.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System;
using ViperExceptions;

namespace AlgoAdeAt25.AlgoAt25SL321
{
    [System.Serializable]
    public class OtpBlankCheckOperation : IRepeatDataV3
    {
        private AlgoAt25AlgorithmSettings _parms;
        private IAlgoApi _api;
        private SQspiCommandParameters _readCommand;

        /// <summary>
        /// One page of 0xFF, built once in the constructor and returned as RepeatData. Its length
        /// is fixed by OtpPageSize at construction time.
        /// </summary>
        private byte[] buffer;

        public OtpBlankCheckOperation(IAlgoApi api, AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _enabled = true;
            buffer = new byte[_parms.OtpPageSize];
            // Fills every byte with 0xFF, the value each OTP byte is compared against; for
            // example, a page size of 256 gives 256 bytes of 0xFF.
            for (int si = 0; si < _parms.OtpPageSize; si++)
                buffer[si] = 0xff;
        }

        ///<inheritdoc/>
        public bool Optional { get { return true; } }

        private bool _enabled = true;
        ///<inheritdoc/>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        ///<inheritdoc/>
        public string Name { get { return "Blank Check OTP"; } }

        ///<inheritdoc/>
        public bool ModifiesDevice { get { return false; } }


        ///<inheritdoc/>
        public long SliceSize { get { return _parms.OtpPageSize; } }


        ///<inheritdoc/>
        public long RepeatLength 
        {
            // The repeated pattern is always one page long, and values assigned through the setter
            // are discarded.
            get { return _parms.OtpPageSize; }
            set { }
        }

        ///<inheritdoc/>
        public byte[] RepeatData
        {
            get { return buffer; }
            // Assignments are ignored, so the 0xFF pattern cannot be replaced from outside.
            set { }
        }

        ///<inheritdoc/>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Console.WriteLine($"    OtpBlankCheckOperation.BeginRange() - " +
                $"region.SliceSizeBytes: 0x{region.SliceSizeBytes.ToString("X8")}  startSliceIndex: 0x{startSliceIndex.ToString("X8")}  ");
            uint status;
            // Must run before any BeginWrite so the following verifies address the OTP area; a
            // true return is treated as failure.
            if (_api.SendCommand(out status, (byte)UserOTProtectedCommands.Entry, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.MemoryErased,
                    $" Failed to enter secured OTP area - Status: {status} ");
            }
        }

        ///<inheritdoc/>
        public void BeginWrite(IMultiSlice slice)
        {
            Console.WriteLine($"    OtpBlankCheckOperation.BeginWrite()  slice.SliceOffset: 0x{slice.SliceOffset.ToString("X8")} ");
            // Starts a verify of slice.NumberOfSlices pages of OtpPageSize bytes each from
            // slice.SliceOffset. The outcome is only collected in EndWrite.
            spiApiResponse apiRet = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize, SliceSize, slice.SliceOffset);
            if (apiRet.Fail)
            {
                throw new ViperException(ErrorCodes.MemoryErased,
                    $"OTP BlankCheck - Page: {slice.SliceOffset} - {apiRet.ResponseString}");
            }
        }

        ///<inheritdoc/>
        public void EndWrite(IMultiSlice slice)
        {
            Console.WriteLine($"    OtpBlankCheckOperation.EndWrite()  slice.SliceOffset: 0x{slice.SliceOffset.ToString("X8")} ");
            // Completes the verify started in BeginWrite, passing a fixed argument of 9000; a
            // failed response throws with the API's message.
            spiApiResponse apiRet = _api.EndVerifyData(9000);
            if (apiRet.Fail)
            {
                throw new ViperException(ErrorCodes.MemoryErased,
                    $"OTP BlankCheck {apiRet.ResponseString}");
            }
        }


        ///<inheritdoc/>
        public void EndRange()
        {
            uint status;
            // Sends the exit command that pairs with the entry in BeginRange; a true return is
            // treated as failure.
            if (_api.SendCommand(out status, (byte)UserOTProtectedCommands.Exit, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.MemoryErased,
                    $" Failed to exit secured OTP area - Status: {status} ");
            }
        }

        ///<inheritdoc/>
        public void EndRange(int[] rangeCrcs)
        {
            // Takes range CRCs but does not use them; it only sends the exit command, as the other
            // overload does.
            Console.WriteLine($"    OtpBlankCheckOperation.EndRange() V3 - ");
            uint status;
            if (_api.SendCommand(out status, (byte)UserOTProtectedCommands.Exit, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.MemoryErased,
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
