/*
 * Reads OTP pages into the data slices handed over by the caller. BeginRange must come first: it
 * stores the region, whose slice size sets the read length per page, and a start offset that is
 * only logged. Each Read call then enters the OTP area, reads the slice's pages, exits and resets
 * the command interface. As a result, every slice is wrapped in its own entry and exit. Command
 * failures throw with the AlgoMemoryReadFailure code.
 */
using AlgoApi;
using AlgoBase.Language;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoAdeAt25.AlgoAt25SL321
{
    /// <summary>
    /// AT25SL321 OTP read operation
    /// </summary>
    [Serializable]
    internal class OtpReadOperation : IProduceData
    {
        private IAlgoApi _api;
        private AlgoAt25AlgorithmSettings _parms;
        private IMemoryRegion _currentRegion;
        private SQspiCommandParameters _readCommand;
        /// <summary>
        /// Starts as OtpPageSize and can be changed through SliceSize, but Read takes its per-page
        /// length from the region instead.
        /// </summary>
        private long _pageSize;
        /// <summary>
        /// Byte offset of the range start, computed in BeginRange and only written to the log.
        /// </summary>
        private UInt32 _startOffset;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public OtpReadOperation(IAlgoApi api, AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _api = api;
            _parms = parameters;
            _pageSize = _parms.OtpPageSize;
            _readCommand = readCommand;

            Enabled = true;
        }

        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - " +
                "Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _parms.OtpPageSize);
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - " +
                "Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ",
                _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices,
                dataSlice.SliceOffset);
            uint ret;
            // Entry comes before the read so that it addresses the OTP area; a true return is
            // treated as failure.
            if (_api.SendCommand(out ret, (byte)UserOTProtectedCommands.Entry, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.AlgoMemoryReadFailure,
                    $" Failed to enter secured OTP area - Status: {ret} ");
            }

            // Needs BeginRange to have set _currentRegion. The page length comes from the region's
            // SliceSizeBytes, and the timeout comes from BusyTimeoutMs.
            _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes,
                dataSlice.Data, (uint)_parms.BusyTimeoutMs);

            if (_api.SendCommand(out ret, (byte)UserOTProtectedCommands.Exit, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.AlgoMemoryReadFailure,
                    $" Failed to exit secured OTP area - Status: {ret} ");
            }

            _api.ResetCommandInterface(); // Send Reset so a post read CRC Command will work... 
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // The byte offset is the slice index times the page size; for example, index 2 with
            // 256-byte pages gives 0x200.
            _startOffset = (UInt32)(startSliceIndex * _parms.OtpPageSize);
        }

        ///<inheritdoc/>
        public void EndRange()
        {

        }

        ///<inheritdoc/>
        public long SliceSize { get => _pageSize; set => _pageSize = value; }
        ///<inheritdoc/>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        ///<inheritdoc/>
        public bool Optional { get { return true; } }
        ///<inheritdoc/>
        public bool Enabled { get; set; }
        ///<inheritdoc/>
        public string Name { get { return "Read OTP"; } }

        ///<inheritdoc/>
        public bool ModifiesDevice { get { return false; } }

        ///<inheritdoc/>
        public virtual bool Test(Collection<DriverValidationError> errors)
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
