using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using AlgoApi;
using AlgoApi.ExtensionMethods;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoAdeAt25.AlgoAt25DNxxx
{
    /// <summary>
    /// AT25DN011 variant. It replaces Init, the device info report and the queue construction, and
    /// adds a security register region alongside the flash.
    /// </summary>
    public class AlgoAt25DNxxx : AlgoAt25
    {
        #region Public Fields

        /// <summary>
        /// Security Register Memory region
        /// </summary>
        public AlgoAt25SecurityRegisterOtp SecurityRegister;

        #endregion Public Fields

        #region Public Constructors

        /// <summary>
        /// Constructor for the AlgoAt25DNxxx
        /// </summary>
        public AlgoAt25DNxxx()
        {
            #region Chip specific information (DO NOT USE THE FASTEST CLOCK SPEED OR TOO HIGH OF A VOLTAGE SETTING)

            Name = "Adesto support";

            DriverFeature = "Standard Support";

            Keywords = "Serial Flash Memory";

            Manufacturer = ManufacturerList.Adesto;

            ReleaseStatus = DriverReleaseStatus.PreAlpha;

            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;

            DeviceId = 0x4CEB;
            MemorySize = "1-Mbit";

            DeviceMenuName = "AT25DN011-SSHF";
            PartNamesString = "AT25DN011-SSHF";
            DevicePackage = "SO8";
            AdapterListString = "130102";

            ChipId = new byte [3] { 0x1F, 0x42, 0x00 };

            // 512 pages of 256 bytes give 131072 bytes, the 1 Mbit named in MemorySize. The erase
            // operation derives its block count from this value.
            NumUserPages = 512;
            // Must follow the assignments of DeviceId, Version, AlgoTypeVersion and AlgoFlavor,
            // which feed the calculation.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            #endregion Chip specific information (DO NOT USE THE FASTEST CLOCK SPEED OR TOO HIGH OF A VOLTAGE SETTING)

            #region Tester specific information

            ClockSpeed = ClockFrequency.Mhz20;
            IoVoltage = VoltageLevel.Level3300;   // 3.3V

            #endregion Tester specific information

            #region Pin Resource Information

            // Unlike the base algorithm, EX11, EX12 and EX18 carry the &SKIP suffix here.
            PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18&SKIP" };

            #endregion Pin Resource Information

            #region Page Size information

            // PageSize and NumUserPages reach the settings object only when Init runs, so their
            // order within the constructor does not matter.
            PageSize = 256;

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            #endregion Page Size information

            #region Description

            FootNotes = "Register definition: ";

            FootNotes = FootNotes + "\r\nStatus Register 1: S7 - S0\r\n" +
                "  Bit        Name                              Settings:    \r\n" +
                "   7         Block Protection Locked           0: Unlocked (Default), 1: Locked\r\n" +
                "   2         Block Protection                  0: Entire Memory array is NOT protected (Default) 1: Entire Memory array is protected\r\n\r\n" +
            "Status Register 2: S7 - S0\r\n" +
                "  Bit        Name                              Settings:    \r\n" +
                "   4         Reset Enabled                     0: Disabled (Default), 1: Enabled";

            #endregion Description

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Initialization for the AlgoAt25DNxxx
        /// </summary>
        public override void Init()
        {
            // Base Init is not called, so the operations and regions it would add are not created
            // here. The lists hold only what this method adds.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            #region Command Definitions

            var strCmdReadDualIoFast = new SQspiCommandParameters("Fast Read Dual", 0x3b, 0x01, 0x01, 0x02, 0x03, 0, 0x08);
            var strCmdPageProg = new SQspiCommandParameters("Page Programming", 0x02, 0x01, 0x01, 0x01, 0x03, 0, 0, 0x05, 0x06, 0xfc, 0x00, 0xff);
            #endregion Command Definitions

            #region At25 Specific Parameters

            // The clear operation reads only entry 0 of At25StatusRegisterMask, where 0x84 covers
            // bits 7 and 2. Status Register 2 is tested there against a fixed 0x18, so entry 1 has
            // no effect on it.
            Parameters = new AlgoAt25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                OtpPageSize = 64,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,

                // AT25 Status Register 1 bit [7] & [2] - these will be compared after reading for defaults det below
                // AT25 Status Register 2 bit [4:3]
                // bits read should be 0
                At25StatusRegisterDefault = new byte [2] { 0x00, 0x00 },

                // AT25 Status Register 1 bit [7] & [2] - these will be compared after reading for defaults
                // AT25 Status Register 2 bit [4:3]
                // bits read should be 0
                At25StatusRegisterMask = new byte [2] { 0x84, 0x00 },

            };

            #endregion At25 Specific Parameters

            // 4194304 bytes is 4 MiB, larger than the whole 131072-byte flash array.
            var operationDataCrc32 = new Dictionary<string, string>
            {
                ["MaxSubRangeSize"] = "4194304"
            };

            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, operationDataCrc32, FpgaApiV04, Parameters, strCmdReadDualIoFast, strCmdReadDualIoFast, strCmdPageProg);

            MemoryRegions.Add(FlashCrc32);

            // Identical to the command built in AlgoAt25DNxxxReadUniqueId, so a change to one does
            // not reach the other.
            var strCmdReadSecurityReg = new SQspiCommandParameters("Read/Verify Security Register", 0x77, 0x01, 0x01, 0x01, 0x03, 0, 0x10);

            // WORKAROUND: Default STM_Toolkit Memory Regions SecurityRegister always erases, programs and reads from 
            //             address 0.   This results in verification failure at first programming pass since security
            //             register addresses are not zero based. 
            //             Using a customized region driver provides a means to override the erase, program, and read
            //             commands address.  Also, need to consider a new erase command to set to all zeroes used by
            //             older parts where erase not allowed.

            var strCmdInfoWritePageProg = new SQspiCommandParameters(        
               "Write Information Row", 0x9B, 1, 1, 1, 3, 0, 0, 0x05, 0x06, 0xFC, 0x00, 0xFF);

            var securityRegisterProperties = new Dictionary<string, string>(); //define security register as a MemoryRegion

            SecurityRegister = new AlgoAt25SecurityRegisterOtp("Security Register", 1, securityRegisterProperties, FpgaApiV04, Parameters, strCmdReadSecurityReg, strCmdInfoWritePageProg, 16);

            MemoryRegions.Add(SecurityRegister);

            #region Operations Initialization

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);

            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // PreRegionOperations[0]
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));

            // PreRegionOperations[1]
            PreRegionOperations.Add(new AlgoAt25DNxxxReadUniqueId(FpgaApiV04, Parameters));

            // PreRegionOperations[2]
            PreRegionOperations.Add(new AlgoAt25DNxxxClearStatusRegister(FpgaApiV04, Parameters));

            // PreRegionOperations[3]
            PreRegionOperations.Add(new AlgoAt25DNxxxReadStatusRegister(FpgaApiV04, Parameters));

            // ConstructOperationQueue fetches the PreRegionOperations above by index and queues
            // [3] before [2], so adding them in another order changes what runs. In Verify, every
            // post-region operation added here runs regardless of Enabled.
            PostRegionOperations.Add(new AlgoAt25DNxxxStatusRegister2Bytes(FpgaApiV04, Parameters));

            //Note: Do not use FlashOperationEraseChip, it does not erase the device properly
            EraseOperation = new AlgoAt25DNxxxErase(FpgaApiV04, Parameters);

            #endregion Operations Initialization
        }

        /// <summary>
        /// Return device info in JSON format as a string. The overriding methods should use the following members to
        /// retrieve the device level information and use them with string.Format to format them per the JSON value syntax: 
        /// 
        ///     string.Format("{0:X2}", DutId)
        ///     string.Format("{0:X2}", Parameters.ChipId[0])
        ///     string.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2])
        ///     ConvertByteArrayToString(Parameters.UniqueId)
        ///     FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming)
        ///     FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming)
        ///     string.Format("{0:X8}", Parameters.ProgrammedBytes)
        ///     Parameters.Failures
        ///     
        /// An example implementation of CollectDeviceInfo in the base algorithm:
        /// 
        ///    public override string CollectDeviceInfo()
        ///    {
        ///        //
        ///        // Device info example
        ///        //
        ///        JsonDevice device_info = new JsonDevice
        ///        (
        ///            new JsonDeviceMap
        ///            (
        ///                string.Format("{0:X2}", DutId),
        ///                string.Format("{0:X2}", Parameters.ChipId[0]),
        ///                string.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2]),
        ///                ConvertByteArrayToString(Parameters.UniqueId),
        ///                FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming),
        ///                FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming),
        ///                string.Format("{0:X8}", Parameters.ProgrammedBytes),
        ///                Parameters.Failures
        ///            ),
        ///            new JsonExtended
        ///            (
        ///                string.Format("{0:X2}", 0x49)
        ///            )
        ///        );
        ///
        ///        // Convert to string
        ///        string sJsonDeviceInfo = JsonConvert.SerializeObject(device_info);
        ///
        ///        Logger.Info("{0}", sJsonDeviceInfo);
        ///
        ///        return sJsonDeviceInfo;
        ///    }
        /// </summary>
        /// <returns>string</returns>
        public override string CollectDeviceInfo()
        {
            #region Devices

            // Runs once per device after programming. It formats the collected values and then
            // clears them, so the next device starts from zeros and "None".
            string device_map_dut_id = string.Format("{0:X2}", DutId);
            string device_map_chip_id_big = string.Format("{0:X2}", Parameters.ChipId[0]);
            string device_map_chip_id_little = string.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2]);
            // Substring throws when the formatted unique ID is shorter than 192 characters or a
            // status string is shorter than 6. UniqueId and both status arrays must therefore hold
            // full-length data before this runs.
            string device_map_unique_id = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            string device_map_status_reg_before = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming);
            string device_map_status_reg_after = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming);
            string device_map_programmed_bytes = string.Format("{0:X8}", Parameters.ProgrammedBytes);

            #endregion Devices

            #region Biased JSON Device Info

            // Create the device map
            var jsonDeviceInfoDevice = new JsonDeviceMap
            (
                device_map_dut_id.TrimEnd(' '),
                device_map_chip_id_big.TrimEnd(' '),
                device_map_chip_id_little.TrimEnd(' '),
                device_map_unique_id.Substring(0, 192).TrimEnd(' '),
                device_map_status_reg_before.Substring(0, 6).TrimEnd(' '),
                device_map_status_reg_after.Substring(0, 6).TrimEnd(' '),
                device_map_programmed_bytes.TrimEnd(' '),
                Parameters.Failures.TrimEnd(' ')
            );

            // Create the extended map
            var jsonDeviceInfoExtended = new JsonExtended
            (
            );

            // Create the device info
            var jsonDeviceInfo = new JsonDevice
            (
                jsonDeviceInfoDevice,
                jsonDeviceInfoExtended
            );

            #endregion Biased JSON Device Info

            // Convert to string
            string strJsonDeviceInfo = JsonConvert.SerializeObject(jsonDeviceInfo);

            // Logged through BaseAlgo's logger, not this class's own.
            BaseAlgo.Logger.Info("{0}", strJsonDeviceInfo);

            #region Cleanup

            // Clearing must follow the serialization above; moved earlier, it would report zeros.
            // Array.Clear zeroes the contents but keeps each array's length, so the Substring
            // lengths still hold for the next device.
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";

            #endregion Cleanup

            return strJsonDeviceInfo;
        }
        
        /// <summary>
        /// This method is responsible to construct a device programming operation queue based on algorithm setting
        /// It is called by a PSV (Production Services) or similar routine.  
        /// This is where the algorithm is structured per models defined by product and device requirements.
        /// 
        /// Confirm operation execution order by setting debug databit [13] in BaseAlgo.DebugMode to true.
        /// 
        /// From a psv command line window issue:
        /// psv -run algoname -load -no_verif -debug_mode <value>
        /// list debug databits: psv -list_debug_databits
        /// 
        /// debug mode value for databit [13] is  ((2^13) = 8192)
        /// {operation type}|{Operation Name}
        /// </summary>
        /// <param name="type">Execution flow type of Execute when this value is ExecutionFlowType.Execute; otherized Verify</param>
        /// <param name="enabledRegions">array of enabled Memory Region IDs </param>
        /// <returns></returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Builds the per-device operation list. Flow types other than Execute and Verify get
            // only the enabled post-region operations.
            var operationQueue = new Queue<DriverOperation>();

            #region AT25 Specific Load and Verify operations

            // This tells several below operations which specific programming mode to execute
            int jobProcessEnum = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.Execute)
            {
                // JobProcessEnum 0 means program and any other value means verify within the
                // Execute flow. Only program also clears the status registers.
                Parameters.JobOperation = jobProcessEnum == 0 ? JobOperation.eProgram : JobOperation.eVerify;

                #region Pre-Region Operations

                // Read Status Register ([3]) is queued before the clear ([2]), so
                // StatusRegisterBeforeProgramming records the state the part arrived in.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[0]));   // Check ID
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[1]));   // Read Unique ID
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[3]));   // Read Status Register

                //PreRegionOperations[2] is only needed if the memory regions are > 64kbytes in size or the erase was called improperly with
                // the status register bits by hardware. With that in mind, it is safer to call it explictly then to enable it by default, 
                // in order to not cause unexpected results for a part that may not suffer the status register bit push by the hardware
                if (Parameters.JobOperation == JobOperation.eProgram)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[2]));   // Clear Status Registers

                }

                #endregion

                #region Main Operations and Validation

                // 4 loads the file, erases and blank-checks; 3 erases and blank-checks; 1 only
                // erases; 2 only blank-checks. Any other value adds none of these.
                int jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);

                //If MainOps or Fast_LP_Ops program from a file
                if (jobBceProcessEnum == 4)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadFile, null, enabledRegions));
                }

                //If MainOps or EraseOnly or FastLP_Ops, erase before programming
                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 1)
                {
                    // The erase must precede the blank check queued next; swapped, the blank check
                    // would run on unerased memory.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionOperation, EraseOperation));
                }

                //If MainOps or OTP_Ops or EraseOnly, Blank Check
                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 2)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankRegionCheck, null, enabledRegions));
                }

                //If any region has been selected by the user, perform the main ops. If no region is selected, no need to program or verify
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    // JobProcessEnum values other than 0 and 1 add no region step.
                    switch (jobProcessEnum)
                    {
                        //Create CRCRecord, which is in the case of AT25DN, the Compare Value (expected) and Raw Value (actual) crc values, then load the regions.
                        case 0:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.CreateCrcRecord, null, enabledRegions));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadRegionsCrc, null, enabledRegions));
                            break;

                        //Load the regions only.
                        case 1:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.LoadRegionsCrc, null, enabledRegions));
                            break;
                    }
                }

                #endregion Main Operations and Validation
            }
            else if (type == ExecutionFlowType.Verify)
            {
                // Verify skips the unique ID read and the clear, so UniqueId keeps whatever the
                // last read or cleanup left.
                Parameters.JobOperation = JobOperation.eReadback;

                #region Pre-Region Operations for ExecutionFlowType.Verify

                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[0]));   // Check ID
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[3]));   // Read Status Register
                #endregion Pre-Region Operations for ExecutionFlowType.Verify

                #region Verification Operations

                // With a null array the null-conditional yields null, the comparison is false, and
                // the else branch throws.
                if (enabledRegions?.Length > 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyRegion, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.OneOrMoreMemoryRegionNotEnabled, "ConstructOperationQueue has been called without a region enabled.");
                }

                #endregion Verification Operations
            }

            #endregion AT25 Specific Load and Verify operations

            #region Post-Region Operations

            foreach (var operation in PostRegionOperations)
            {
                // In Verify every post-region operation is queued regardless of Enabled; in the
                // other flows only enabled ones are queued.
                if (operation.Enabled || type == ExecutionFlowType.Verify)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, operation));
                }
            }

            #endregion Post-Region Operations

            return operationQueue;
        }

        /// <summary>
        /// This method currently does not add extra checks with its sibling implemenations.
        /// This is primary PSV operation validation util for user defined regions, per attached (adapter) product hardware requirements.
        /// select at least one region and perform load or verif.
        /// Error text defintions created can be found in Viper.Exceptions.ErrorDefinitions; where as the error emun is loaction in AlgoFoundation.ErrorCodes.
        /// 
        /// For custom PSV algo region valdiation, at the Region Model object place additional checks pertaining to regions and sub regions. This methods 
        /// validation is the super set of sub creation and thus executes after child objects in the Parent/Child creational pattern.
        /// 
        /// Note: PreOps, Regions, and PostOps are subject to individual test methods, provided as an overloaded classes.
        /// </summary>
        /// <param name="errors">Error string collection of pass-by-ref object</param>
        /// <returns>Validation pass/fail condition</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors,PreRegionOperations,PreRegionOperationsSet2,PostRegionOperations,PostRegionOperationsSet2 );
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Clear status register bits
    /// </summary>
    [Serializable]
    public class AlgoAt25DNxxxClearStatusRegister: IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stores the fpgaApi to communicate with the fpga
        /// </summary>
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// At25StatusRegisterMask[0] must be set. Byte 2 is checked against a fixed mask instead.
        /// </summary>
        private AlgoAt25AlgorithmSettings _parms;

        private byte _clearValue1;
        private byte _clearValue2;

        /// <summary>
        /// returns whether the operation is Optional
        /// </summary>
        public bool Optional { get { return true; } }

        /// <summary>
        /// Name of the operation
        /// </summary>
        public string Name { get { return "Clear Status Registers 1-2"; } }

        /// <summary>
        /// Indictates whether to program is selected
        /// </summary>
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// Indicates if it is serial
        /// </summary>
        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Indicates if the operation is enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// initialize start variables
        /// </summary>
        /// <param name="api">stores fpga api to access functions</param>
        /// <param name="parms">stores the algo parameters</param>
        public AlgoAt25DNxxxClearStatusRegister(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parms, byte clearValue1 = 0x00, byte clearValue2 = 0x00)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
        }

        /// <summary>
        /// Implements the clear status register operation
        /// </summary>
        public void Run()
        {
            //--------------------------------------------------------------
            // Clear Status Register bytes 1-2
            //--------------------------------------------------------------

            // Write Status Register Bytes 1-2 commands
            var clrStatusRegister1 = new SQspiCommandParameters("Write Status Register Byte 1", 0x01, 0x01, 0x01, 0x01, 0, 0x00, 0x00, 0x05, 0x06, 0xfffffffC, 0, 0xffffffff);

            // Clear status register Byte 1 with default value
            var response = _api.WriteCmdFifoData(
                clrStatusRegister1,     //  sQspiCommand,
                0x00 ,                  //  address, 
                new []{_clearValue1},  // dataIn, 
                true,                   //  waitForDone, 
                true);                  //  requiredStatus

            // Each write is checked before its read-back, so a failure here stops the operation
            // before Status Register 2 is touched.
            if (response.Fail == true)
            {
                throw new ViperException(ErrorCodes.WriteOperationFailed,
                    $"Failed to clear Status Register Byte 1 - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
            }

            //--------------------------------------------------------------
            // Read status register back, verify with mask
            //--------------------------------------------------------------
            var rdStatusRegister = new SQspiCommandParameters(
                                                "Read Status Register",    
                                                0x05,
                                                0x01,
                                                0x01,
                                                0x01,
                                                0,
                                                0x00,
                                                0x00);

            // The 0x05 read returns two bytes. Byte [0] is used here as Status Register 1, and
            // byte [1] as Status Register 2 in the second read below.
            response = _api.ReadDataFifo(rdStatusRegister, 0x00, 0x01, 0x02,
                out var statusRegister);

            if (response.Fail == true)
            {
                throw new ViperException(ErrorCodes.ReadOperationFailed,
                   "Failed to Read Status Register - " + response.ResponseString);
            }

            Logger.Info($"Status Register 1 value from device: 0x{statusRegister[0]:X2}");

            //Compare device status register read versus architecture defaults and mask 

            if (_clearValue1 != (statusRegister[0] & _parms.At25StatusRegisterMask[0]))
            {
                // clearValue1 must lie within the mask to ever match. With mask 0x84, the default
                // 0x00 passes only when bits 7 and 2 read 0. The message shows the raw byte.
                throw new ViperException(
                    ErrorCodes.AlgorithmBceFail,
                    $"Status Register Byte 1 - Bit:[7-0] - Expected:0x{_clearValue1:X2} - Actual:0x{statusRegister[0]:X2}");
            }

            //--------------------------------------------------------------
            // Clear Status register byte 2
            //--------------------------------------------------------------

            // Write Status Register Bytes 1-2 commands
            var clrStatusRegister2 = new SQspiCommandParameters("Write Status Register Byte 2", 0x31, 0x01, 0x01, 0x01, 0, 0x00, 0x00, 0x05, 0x06, 0xfffffffC, 0, 0xffffffff);

            // Clear status register Byte 2 with default value
            response = _api.WriteCmdFifoData(
                clrStatusRegister2,     //  sQspiCommand,
                0x00,                   //  address, 
                    new[]{ _clearValue2 },    // dataIn, 
                true,                   //  waitForDone, 
                true);                  //  requiredStatus

            if (response.Fail == true)
            {
                throw new ViperException(ErrorCodes.WriteOperationFailed,
                    $"Failed to clear Status Register Byte 2 - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
            }

            //--------------------------------------------------------------
            // Read status register back, verify with mask
            //--------------------------------------------------------------
             rdStatusRegister = new SQspiCommandParameters(
                                                "Read Status Register",    
                                                0x05,
                                                0x01,
                                                0x01,
                                                0x01,
                                                0,
                                                0x00,
                                                0x00);

            // Status Register 2 is not read with its own opcode; the same two-byte 0x05 read is
            // repeated and byte [1] is used.
            response = _api.ReadDataFifo(rdStatusRegister, 0x00, 0x01, 0x02,
                out var statusRegister2);

            if (response.Fail == true)
            {
                throw new ViperException(ErrorCodes.ReadOperationFailed,
                   "Failed to Read Status Register - " + response.ResponseString);
            }

            Logger.Info($"Status Register 2 value from device: 0x{statusRegister2[1]:X2}");

            //Compare device status register read versus architecture defaults and mask 

            if (_clearValue2 != (statusRegister2[1] & 0x18))
            {
                // The fixed 0x18 keeps only bits 4 and 3, so a clearValue2 with any other bit set
                // always throws. A read of 0x1C compares as 0x18.
                throw new ViperException(
                    ErrorCodes.AlgorithmBceFail,
                    $"Status Register Byte 2 - Bit:[7-0] - Expected:0x{_clearValue2:X2} - Actual:0x{statusRegister2[1]:X2}");
            }

        }
        //------------------------------------------------------------------------

        public  bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual  bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public  byte[] GetData(byte[] dat) {
            return null;
        }

        public  byte[] PutData(byte[] dat) {
            return null;
        }

        public  string Get(string msg)
        {
            return null;
        }

        public  string Put(string cmd)
        {
            return null;
        }
    }
    //------------------------------------------------------------------------
    /// <summary>
    /// Block erase operation for the AlgoAt25DNxxx
    /// </summary>
    [Serializable]
    public class AlgoAt25DNxxxErase : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stores the fpgaApi to communicate with the fpga
        /// </summary>
        private IAlgoFpgaV04 _api;

        private AlgoAt25AlgorithmSettings _parms;

        private bool _enabled = true;

        /// <summary>
        /// returns whether the operation is Optional
        /// </summary>
        public bool Optional { get { return false; } }

        /// <summary>
        /// returns if the operation is enabled
        /// </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        /// <summary>
        /// returns the name of the operation
        /// </summary>
        public string Name { get { return "Adesto Erase Operation"; } }

        /// <summary>
        /// Indictates whether to program is selected
        /// </summary>
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// whether this is run with serial port
        /// </summary>
        public bool RunSerial { get { return false; } }

        /// <summary>
        /// initialize startup variables
        /// </summary>
        /// <param name="api">stores fpga api for other functions</param>
        /// <param name="parms">stores the algo parameters</param>
        public AlgoAt25DNxxxErase(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        /// <summary>
        /// Implement the block erase operation for the chosen memory regions
        /// </summary>
        public void Run()
        {
            // Opcode 0xd8, stepped in 32768-byte blocks as the name states.
            var command = new SQspiCommandParameters("Block Erase Command - 32K", 0xd8, 0x01, 0x01, 0x01, 0x03, 0, 0x00, 0x05, 0x06, 0xfffffffC, 0, 0xffffffff);

            //Erases blocks of 32k until full device is erased, or region is erased (Page size 256, 128 pages = one 32K block)
            for (var i = 0; i < _parms.NumUserPages /128; i++)
            {
                // Block i starts at i × 32768. With 512 pages, 512 / 128 = 4 blocks, at 0x0,
                // 0x8000, 0x10000 and 0x18000. Integer division drops any pages past the last
                // whole 128-page block, and fewer than 128 pages erase nothing.
                var dstPtr = (uint)i * 32768;

                _api.EraseDevice(command, 8, 32768, dstPtr, 32768);

                // Each block is confirmed before the next starts, so a failure stops the loop and
                // the message gives that block's start address.
                var response = _api.EndVerifyData(20000);

                if (response.Fail == true)
                {
                    throw new ViperException( ErrorCodes.EraseOperationFailed, $"{response.ResponseString} at address 0x{dstPtr:X}");
                }
            }
        }

        /// <summary>
        /// Validate The operation.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public  bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual  bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public  byte[] GetData(byte[] dat) {
            return null;
        }

        public  byte[] PutData(byte[] dat) {
            return null;
        }

        public  string Get(string msg)
        {
            return null;
        }

        public  string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// Read status register operation for the AlgoAt25DNxxx
    /// </summary>
    [Serializable]
    public class AlgoAt25DNxxxReadStatusRegister: IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stores the fpgaApi to communicate with the fpga
        /// </summary>
        private IAlgoFpgaV04 _api;

        private AlgoAt25AlgorithmSettings _parms;

        /// <summary>
        /// initialize start variables
        /// </summary>
        /// <param name="api">stores fpga api to access functions</param>
        /// <param name="parms">stores the algo parameters</param>
        public AlgoAt25DNxxxReadStatusRegister(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public bool Optional { get { return true; } }
        public string Name { get { return "Read Status Register"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        public bool Enabled { get; set; }

        /// <summary>
        /// Implements the read status register operation
        /// </summary>
        public void Run()
        {
            //--------------------------------------------------------------
            // Read Status Register 1-2
            //--------------------------------------------------------------
            var command = new SQspiCommandParameters("Read Status Register", 0x05, 0x01, 0x01, 0x01, 0, 0x00, 0x00);

            // Reads two bytes in one command, Status Register 1 then Status Register 2.
            var response = _api.ReadDataFifo(command, 0x00, 0x01, 0x02, out var data);

            if (response.Fail == true)
            {
                throw new ViperException(ErrorCodes.ReadOperationFailed,
                   "Failed to Read Status Register - " + response.ResponseString);
            }

            // Writes into the existing array, which must hold at least two bytes.
            // CollectDeviceInfo reports these as the before-programming values and then clears
            // them.
            _parms.StatusRegisterBeforeProgramming[0] = data[0];
            _parms.StatusRegisterBeforeProgramming[1] = data[1];
        }

        //------------------------------------------------------------------------

        public  bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual  bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public  byte[] GetData(byte[] dat) {
            return null;
        }

        public  byte[] PutData(byte[] dat) {
            return null;
        }

        public  string Get(string msg)
        {
            return null;
        }

        public  string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// Read the unique ID of the device
    /// </summary>
    [Serializable]
    public class AlgoAt25DNxxxReadUniqueId: IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stores the fpgaApi to communicate with the fpga
        /// </summary>
        private IAlgoFpgaV04 _api;

        private AlgoAt25AlgorithmSettings _parms;

        /// <summary>
        /// returns whether the operation is Optional
        /// </summary>
        public bool Optional { get { return true; } }

        /// <summary>
        /// Name of the operation
        /// </summary>
        public string Name { get { return "Read Unique ID"; } }

        /// <summary>
        /// Indictates whether to program is selected
        /// </summary>
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// Indicates if it is serial
        /// </summary>
        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Indicates if the operation is enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// initialize start variables
        /// </summary>
        /// <param name="api">stores fpga api to access functions</param>
        /// <param name="parms">stores the algo parameters</param>
        public AlgoAt25DNxxxReadUniqueId(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        /// <summary>
        /// Implements the read unique ID operation
        /// </summary>
        public void Run()
        {
            //--------------------------------------------------------------
            // Read unique ID from the device
            //--------------------------------------------------------------

            const uint cReadIdInstruction = 0x77;
            // Same opcode and parameters as the security register region command in Init.
            var cReadIDCommand    = new SQspiCommandParameters("Read Unique ID",cReadIdInstruction,0x01,0x01,0x01,0x03, 0, 0x10);

            //Read 64 bytes of unique id
            var response = _api.ReadDataFifo(cReadIDCommand, 0x40, 0x01, 0x40, 
                out var uiUniqueID);

            if (response.Fail == true)
            {
                throw new ViperException(ErrorCodes.ReadUniqueIdFailed,
                   "Failed to Read Unique ID - " + response.ResponseString);
            }

            // Logged before the length check, so a short read still shows in the log.
            Logger.Info("Unique ID from device: " + BitConverter.ToString(uiUniqueID));

            //If unique id is not equal to 64 bytes, raise the below exception
            if (uiUniqueID.Length != 0x40)
            {
                // Only an exact 64-byte result is kept. A fresh 64-byte array then replaces
                // UniqueId, giving CollectDeviceInfo a full-length value even after the previous
                // one was cleared.
                throw new ViperException(ErrorCodes.ReadUniqueIdFailed, $"Read Unique ID Error - unexpected ID length from device - {uiUniqueID.Length} !!!");
            }

            //Create a blank array where the unique ID will be saved
            _parms.UniqueId = new byte[0x40];

            //And save what the part returns in the parms.UniqueId param
            Array.Copy(uiUniqueID,0, _parms.UniqueId,0,0x40);
        }

        /// <summary>
        /// Validating the operation
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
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
