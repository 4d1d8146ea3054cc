/*
 * Defines an OTP memory region plus namespace-level program, read, verify and blank-check
 * operations, sized by OtpPageSize and addressed through the general algorithm API. The region
 * constructor gives each operation the region name, which appears in every operation Name and
 * error message. It also gives each the same memory page offset, which is added to every slice
 * offset before the API sees it. Program, verify and blank check start a transfer in BeginWrite
 * and collect its result in EndWrite, throwing a ViperException when either step fails. Read
 * copies bytes straight into the slice and then resets the command interface, and it relies on
 * BeginRange having stored the region first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using AlgoApi;
using AlgoFoundation;
using ViperExceptions;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;

namespace AlgoAdeAt25
{

    //------------------------------------------------
    // Security Registers
    //------------------------------------------------
    public class AlgoAt25SecurityRegisterOtp : MemoryRegionV4
    {
        /// <summary>
        /// Both size arguments to the base come from OtpPageSize, matching the SliceSize each
        /// operation below reports. Passing the region name keeps the names and messages of
        /// different regions' operations apart.
        /// </summary>
        public AlgoAt25SecurityRegisterOtp(String name, long otpPages, IDictionary<string, string> regionFeature, IAlgoApi api, AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand, uint memPageOffset)
            : base(name, otpPages, parameters.OtpPageSize, 0, 0xFF, parameters.OtpPageSize, false, 0, regionFeature)
        {
            this.Operations.Add(new SecRegWriteOperation(api, parameters, writeCommand, name, memPageOffset));
            this.Operations.Add(new SecRegReadOperation(api, parameters, readCommand, name, memPageOffset));
            this.Operations.Add(new SecRegVerifyOperation(api, parameters, readCommand, name, memPageOffset));
            this.BlankCheckOperation.Add(new SecRegBlankCheckOperation(api, parameters, readCommand, name, memPageOffset));
        }
    }

    /// <summary>
    /// Programs OTP slices: BeginWrite starts the write at the offset-shifted address and EndWrite
    /// collects completion. Each step throws DeviceProgramFail with the region name on failure, and
    /// the range hooks are empty.
    /// </summary>
    [Serializable]
    public class SecRegWriteOperation : IConsumeData
    {
        AlgoAt25AlgorithmSettings _parms;
        IAlgoApi _api;
        readonly SQspiCommandParameters _writeCommand;
        readonly uint _memOffset;
        /// <summary>
        /// Used only to build Name and error text; for a region named X, Name reads "Program X".
        /// </summary>
        readonly string _regionName;

        public string Name
        {
            get
            {
                return String.Format("Program {0}", _regionName);
            }
        }
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Starts true both here and in the constructor, and callers can switch the operation off
        /// through the setter.
        /// </summary>
        private bool enabled = true;
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
            }
        }
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        public long SliceSize
        {
            get
            {
                return _parms.OtpPageSize;
            }
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public SecRegWriteOperation(IAlgoApi api, AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters writeCommand, string regionName, uint memOffset)
        {
            this._parms = parameters;
            this._api = api;
            this._writeCommand = writeCommand;
            this._regionName = regionName;
            this._memOffset = memOffset;
            enabled = true;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // The call passes the slice count, OtpPageSize and the offset-shifted address; for
            // example, 0x40 plus an offset of 0x800 is sent as 0x840, truncated to uint.
            spiApiResponse response = _api.BeginWriteData(_writeCommand, (uint)slice.NumberOfSlices, (uint)_parms.OtpPageSize, (uint)(slice.SliceOffset + this._memOffset));
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceProgramFail, String.Format("{0} Program - Address: {1} - {2}", _regionName, slice.SliceOffset, response.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completion is gathered with EndVerifyData using the same argument as verify and
            // blank check, and the error text includes the response value as eight hex digits.
            spiApiResponse response = this._api.EndVerifyData(9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceProgramFail, String.Format("{0} Program {1} - Status:0x{2:X8}", _regionName, response.ResponseString, response.ResponseValue));
            }
        }

        public void EndRange()
        {

        }

        #region Not Implemented

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public String Get(String msg)
        {
            return null;
        }
        public String Put(String cmd)
        {
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Compares OTP slices against the device using the read command, with empty range hooks,
    /// including an EndRange overload that ignores the range CRCs it receives.
    /// </summary>
    [Serializable]
    public class SecRegVerifyOperation : IConsumeDataV3
    {
        AlgoAt25AlgorithmSettings _parms;
        IAlgoApi _api;

        readonly SQspiCommandParameters _readCommand;
        readonly uint _memOffset;
        readonly string _regionName;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region IOperation Members

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        public String Name
        {
            get
            {
                return String.Format("Verify {0}", _regionName);
            }
        }
        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }


        public long SliceSize
        {
            get
            {
                return _parms.OtpPageSize;
            }
        }

        public SecRegVerifyOperation(IAlgoApi api, AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters readCommand, string regionName, uint memOffset)
        {
            this._parms = parameters;
            this._api = api;
            this._readCommand = readCommand;
            this._regionName = regionName;
            this._memOffset = memOffset;
            _enabled = true;
        }

        #endregion

        #region IConsumeData members

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }
        public void EndRange(int[] rangeCrcs)
        {
        }
        public void BeginWrite(IMultiSlice slice)
        {
            // SliceSize equals OtpPageSize here, so the same value goes into both size positions
            // of the call.
            spiApiResponse response = _api.BeginVerifyData(_readCommand, (uint)slice.NumberOfSlices, (uint)_parms.OtpPageSize, (uint)SliceSize, (uint)(slice.SliceOffset + _memOffset));
            if (response.Fail)
            {
                // The page reported is the slice offset before _memOffset is added.
                throw new ViperException(ErrorCodes.DeviceVerifyFail, String.Format("{0} Verify - Page: {1} - {2}", _regionName, slice.SliceOffset, response.ResponseString));
            }
        }
        public void EndWrite(IMultiSlice slice)
        {
            spiApiResponse response = this._api.EndVerifyData(9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceVerifyFail, String.Format("{0} Verify {1}", _regionName, response.ResponseString));
            }
        }
        public void EndRange()
        {

        }
        #endregion

        #region Not Implemented
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public String Get(String msg)
        {
            return null;
        }
        public String Put(String cmd)
        {
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Runs the verify sequence with the read command but reports BlankCheckFail. It exposes one
    /// OtpPageSize page of 0xFF bytes as its repeat pattern, and the RepeatLength and RepeatData
    /// setters discard whatever is assigned.
    /// </summary>
    [Serializable]
    public class SecRegBlankCheckOperation : IRepeatDataV3
    {
        AlgoAt25AlgorithmSettings _parms;
        IAlgoApi _api;
        byte[] buffer;

        readonly SQspiCommandParameters _readCommand;
        readonly uint _memOffset;
        readonly string _regionName;

        #region IOperation Members
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }
        public String Name
        {
            get
            {
                return String.Format("BlankCheck {0}", _regionName);
            }
        }
        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        public long SliceSize
        {
            get
            {
                return _parms.OtpPageSize;
            }
        }

        public long RepeatLength
        {
            get
            {
                return _parms.OtpPageSize;
            }
            set
            {
            }
        }

        public byte[] RepeatData
        {
            get
            {
                return buffer;
            }
            set
            {
            }
        }


        public SecRegBlankCheckOperation(IAlgoApi api, AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters readCommand, string regionName, uint memOffset)
        {
            this._parms = parameters;
            this._api = api;
            this._readCommand = readCommand;
            this._regionName = regionName;
            this._memOffset = memOffset;
            _enabled = true;
            // An OtpPageSize of 64 yields 64 bytes of 0xFF. The buffer is built once here and is
            // not rebuilt if the settings change later.
            buffer = new byte[this._parms.OtpPageSize];
            for (int i = 0; i < this._parms.OtpPageSize; i++)
            {
                buffer[i] = 0xFF;
            }
        }
        #endregion

        #region IConsumeData members

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse response = _api.BeginVerifyData(_readCommand, (uint)slice.NumberOfSlices, (uint)_parms.OtpPageSize, (uint)SliceSize, (uint)(slice.SliceOffset + _memOffset));
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckFail, String.Format("{0} BlankCheck - Page: {1} - {2}", _regionName, slice.SliceOffset, response.ResponseString));
            }
        }
        public void EndWrite(IMultiSlice slice)
        {
            spiApiResponse response = _api.EndVerifyData(9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckFail, String.Format("{0} BlankCheck {1}", _regionName, response.ResponseString));
            }
        }
        public void EndRange()
        {

        }
        public void EndRange(int[] rangeCrcs)
        {

        }
        #endregion

        #region Not Implemented
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public String Get(String msg)
        {
            return null;
        }
        public String Put(String cmd)
        {
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Reads OTP slices into the slice's Data through ReadData and then calls
    /// ResetCommandInterface, so the reset is the last API call of each Read. Read uses the region
    /// stored by BeginRange, which is null before the first BeginRange. Without an access modifier,
    /// this class is internal to its assembly, unlike the other operation types here.
    /// </summary>
    [Serializable]
    class SecRegReadOperation : IProduceData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        IAlgoApi _api;
        AlgoAt25AlgorithmSettings _parms;

        IMemoryRegion _currentRegion;

        readonly SQspiCommandParameters _readCommand;
        readonly uint _memOffset;
        readonly string _regionName;
        long _pageSize;
        /// <summary>
        /// Byte offset of the range start, kept only for logging.
        /// </summary>
        uint _startOffset;

        public SecRegReadOperation(IAlgoApi api, AlgoAt25AlgorithmSettings parameters, SQspiCommandParameters readCommand, string regionName, uint memOffset)
        {
            _api = api;
            _parms = parameters;
            // _pageSize starts at OtpPageSize and can be changed through SliceSize, but BeginRange
            // and the log lines read OtpPageSize directly.
            _pageSize = _parms.OtpPageSize;
            _readCommand = readCommand;
            _regionName = regionName;
            _memOffset = memOffset;

            Enabled = true;

        }

        #region IRead Members
        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  **** {1} Read Operation **** - Read @ 0x{2:X} - Page Size: 0x{3:X} ", _parms.DutId, _regionName, _startOffset, _parms.OtpPageSize);
            Logger.Info("   DUT{0}  **** {1} Read Operation **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ", _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
            // No separate OTP page size argument is passed here; the length is described by the
            // slice count and the region's slice byte size.
            this._api.ReadData(_readCommand, (uint)(dataSlice.SliceOffset + _memOffset), (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes, dataSlice.Data, (uint)this._parms.BusyTimeoutMs);
            // The reset runs only when ReadData returns without throwing.
            _api.ResetCommandInterface();
        }
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // For startSliceIndex 2 and an OtpPageSize of 64, this gives 128 (0x80).
            _startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
        }
        public void EndRange()
        {

        }
        #endregion

        #region IProduceData Members

        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        #endregion


        #region Not Implemented
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public bool Optional
        {
            get
            {
                return true;
            }
        }
        public bool Enabled
        {
            get;
            set;
        }
        public String Name
        {
            get
            {
                return String.Format("Read {0}", _regionName);
            }
        }
        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public String Get(String msg)
        {
            return null;
        }
        public String Put(String cmd)
        {
            return null;
        }
        #endregion
    }
}
