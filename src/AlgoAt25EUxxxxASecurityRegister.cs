/*
 * Defines a memory region whose program, read, verify and blank-check operations reach the device
 * through the FPGA API. Each operation addresses the device at the slice offset plus a fixed
 * memory page offset. The region constructor builds one instance of each nested operation from the
 * same settings, commands and offset. It adds three of them to Operations and the blank check to
 * BlankCheckOperation. Each consuming operation starts a transfer in BeginWrite and collects the
 * result in EndWrite, throwing a ViperException with a program, verify or blank-check error code
 * when either step fails. The read operation needs BeginRange before Read, because Read takes the
 * slice byte size from the region stored there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;

using ViperExceptions;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;

namespace AlgoAdeAt25
{

    //------------------------------------------------
    // Begin Security Registers
    //------------------------------------------------
    public class AlgoAt25EUxxxxASecurityRegister : MemoryRegionV4
    {
        /// <summary>
        /// Both size arguments to the base come from parameters.PageSize, which matches the
        /// SliceSize each nested operation reports. The read command is shared by read, verify and
        /// blank check, and only the write operation gets writeCommand. Inside this class the
        /// nested Sec* types are chosen over the same-named namespace-level types, because C# name
        /// lookup finds nested types first.
        /// </summary>
        public AlgoAt25EUxxxxASecurityRegister(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand, uint memPageOffset) : base(name, numUserPages, parameters.PageSize, 0, 0xFF, parameters.PageSize, false, 0, regionFeature)
        {
            this.Operations.Add(new SecRegWriteOperation(api, parameters, writeCommand, memPageOffset));
            this.Operations.Add(new SecRegReadOperation(api, parameters, readCommand, memPageOffset));
            this.Operations.Add(new SecRegVerifyOperation(api, parameters, readCommand, memPageOffset));
            // Blank check goes into its own list rather than Operations, so it is kept apart from
            // program, read and verify.
            this.BlankCheckOperation.Add(new SecRegBlankCheckOperation(api, parameters, readCommand, memPageOffset));
        }
        /// <summary>
        /// Programs slices in two steps: BeginWrite starts the write at the offset-shifted address
        /// and EndWrite waits for the API to report completion. BeginRange and EndRange are empty,
        /// so no state carries from one range to the next.
        /// </summary>
        [Serializable]
        public class SecRegWriteOperation : IConsumeData
        {
            StdSpiAlgorithmSettings _parms;
            IAlgoFpgaV04 _api;
            SQspiCommandParameters _writeCommand;
            /// <summary>
            /// Added to every slice offset before it reaches the API. For example, a slice at 0x100
            /// with an offset of 0x1000 is sent as 0x1100. The sum is cast to uint, so in an
            /// unchecked context it is truncated to 32 bits.
            /// </summary>
            uint _memOffset;

            public string Name
            {
                get
                {
                    return "Program";
                }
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
            public bool ModifiesDevice
            {
                get
                {
                    return true;
                }
            }
            /// <summary>
            /// Reported from PageSize, the size the region was built with, while the API calls
            /// below pass OtpPageSize; both come from the one settings object.
            /// </summary>
            public long SliceSize
            {
                get
                {
                    return _parms.PageSize;
                }
            }
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public SecRegWriteOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters writeCommand, uint memOffset)
            {
                this._parms = parameters;
                this._api = api;
                this._writeCommand = writeCommand;
                this._memOffset = memOffset;
                Enabled = true;
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void BeginWrite(IMultiSlice slice)
            {
                // The slice count and offset come from the slice the caller hands over, and
                // OtpPageSize is passed in two argument positions of the call.
                spiApiResponse response = _api.BeginWriteData(_writeCommand, (uint)slice.NumberOfSlices, (uint)_parms.OtpPageSize, (uint)(slice.SliceOffset + _memOffset), (uint)_parms.OtpPageSize);
                // A failure here throws before EndWrite is reached, and the message shows the
                // slice offset without _memOffset added.
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.DeviceProgramFail, string.Format("Address: {0} - {1}", slice.SliceOffset, response.ResponseString));
                }
            }
            public void EndWrite(IMultiSlice slice)
            {
                // The write's completion is collected through EndVerifyData with the same argument
                // the verify and blank-check operations use. On failure the message carries the
                // response text and the response value as eight hex digits.
                spiApiResponse response = this._api.EndVerifyData(9000);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.DeviceProgramFail, string.Format("Program {0} - Status:0x{1:X8}", response.ResponseString, response.ResponseValue));
                }
            }
            public void EndRange()
            {

            }

            #region Not Implemented
            /// <summary>
            /// Validate and Test return false and Get and Put return null in this class; none of
            /// them touch the device.
            /// </summary>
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
        /// Checks slices against the device with the read command. BeginWrite starts the comparison
        /// for the slice's count and offset, and EndWrite collects the outcome. Either step throws
        /// DeviceVerifyFail on failure, and no state is kept between calls beyond the constructor
        /// fields.
        /// </summary>
        [Serializable]
        public class SecRegVerifyOperation : IConsumeData
        {
            StdSpiAlgorithmSettings _parms;
            IAlgoFpgaV04 _api;
            SQspiCommandParameters _readCommand;
            uint _memOffset;

            #region IOperation Members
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
                    return "Verify";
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
                    return _parms.PageSize;
                }
            }

            public SecRegVerifyOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memOffset)
            {
                this._parms = parameters;
                this._api = api;
                this._readCommand = readCommand;
                this._memOffset = memOffset;
                Enabled = true;
            }
            #endregion

            #region IConsumeData members
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }
            public void BeginWrite(IMultiSlice slice)
            {
                // Unlike the write call, this call also passes SliceSize, which is PageSize here,
                // next to OtpPageSize.
                spiApiResponse response = _api.BeginVerifyData(_readCommand, (uint)slice.NumberOfSlices, (uint)_parms.OtpPageSize, (uint)SliceSize, (uint)(slice.SliceOffset + _memOffset), (uint)_parms.OtpPageSize);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.DeviceVerifyFail, string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
                }
            }
            public void EndWrite(IMultiSlice slice)
            {
                spiApiResponse response = _api.EndVerifyData(9000);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.DeviceVerifyFail, string.Format("Verify {0}", response.ResponseString));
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
        /// Runs the same verify sequence as SecRegVerifyOperation but throws BlankCheckFail. As an
        /// IRepeatDataV3 it exposes one page of 0xFF bytes as its repeat pattern.
        /// </summary>
        [Serializable]
        public class SecRegBlankCheckOperation : IRepeatDataV3
        {
            StdSpiAlgorithmSettings _parms;
            IAlgoFpgaV04 _api;
            /// <summary>
            /// Filled once in the constructor with PageSize bytes of 0xFF and handed out by
            /// RepeatData.
            /// </summary>
            byte[] buffer;
            SQspiCommandParameters _readCommand;
            uint _memOffset;


            #region IOperation Members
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
                    return "Blank Check";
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
                    return _parms.PageSize;
                }
            }

            /// <summary>
            /// Both setters below discard the assigned value, so the length stays tied to PageSize
            /// and the pattern stays the constructor's buffer.
            /// </summary>
            public long RepeatLength
            {
                get
                {
                    return _parms.PageSize;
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


            public SecRegBlankCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memOffset)
            {
                this._parms = parameters;
                this._api = api;
                this._readCommand = readCommand;
                this._memOffset = memOffset;
                Enabled = true;
                // A PageSize of 256 gives 256 bytes all set to 0xFF; a PageSize of zero gives an
                // empty array and the loop never runs.
                buffer = new byte[this._parms.PageSize];
                for (int i = 0; i < this._parms.PageSize; i++)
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
                spiApiResponse response = _api.BeginVerifyData(_readCommand, (uint)slice.NumberOfSlices, (uint)_parms.OtpPageSize, (uint)SliceSize, (uint)(slice.SliceOffset + _memOffset), (uint)_parms.OtpPageSize);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.BlankCheckFail, string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
                }
            }
            public void EndWrite(IMultiSlice slice)
            {
                spiApiResponse response = _api.EndVerifyData(9000);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.BlankCheckFail, string.Format("Blank Check {0}", response.ResponseString));
                }
            }
            public void EndRange()
            {

            }
            /// <summary>
            /// This overload ignores the range CRCs it receives, like the parameterless EndRange.
            /// </summary>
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
        /// Reads slices straight into the slice's Data buffer through ReadData. BeginRange records
        /// the region and a start offset, and Read needs that region for the slice byte size, so a
        /// Read before any BeginRange dereferences a null region. Having no access modifier, this
        /// nested class is private to the outer region class.
        /// </summary>
        [Serializable]
        class SecRegReadOperation : IProduceData
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            IAlgoFpgaV04 _api;
            StdSpiAlgorithmSettings _parms;

            IMemoryRegion _currentRegion;
            /// <summary>
            /// Byte position of the range start; it appears only in log messages, and the read
            /// address itself comes from the slice offset.
            /// </summary>
            uint _startOffset;
            /// <summary>
            /// Starts as PageSize and can be replaced through the SliceSize setter, which changes
            /// the start offset that later BeginRange calls compute.
            /// </summary>
            long _pageSize;

            SQspiCommandParameters _readCommand;
            uint _memOffset;

            public SecRegReadOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memOffset)
            {
                _api = api;
                _parms = parameters;
                _readCommand = readCommand;
                _pageSize = parameters.PageSize;
                _memOffset = memOffset;
                Enabled = true;
            }

            #region IRead Members

            public void Read(IMultiSlice dataSlice)
            {
                Logger.Info("   DUT{0}  ****   SecRegReadOperation **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _pageSize);
                Logger.Info("   DUT{0}  ****   SecRegReadOperation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
                // The address is the slice offset plus _memOffset, the length is given as a slice
                // count with the region's slice byte size, and the bytes land in dataSlice.Data.
                this._api.ReadData(_readCommand, (uint)(dataSlice.SliceOffset + _memOffset), (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes, (uint)this._parms.OtpPageSize, dataSlice.Data, (uint)this._parms.BusyTimeoutMs);
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // For example, startSliceIndex 3 with a 0x100-byte page gives 0x300; the product
                // is cast to uint, so very large indexes are truncated.
                _startOffset = (uint)(startSliceIndex * _pageSize);
                Logger.Info("  ****   SecRegReadOperation - BeginRange**** : DUT{0} Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _pageSize);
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
                    return "Read";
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
    //------------------------------------------------
    // End Security Registers
    //------------------------------------------------
}
