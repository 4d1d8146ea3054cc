/*
 * Describes the AT25FF161A serial flash to the driver framework and builds its run plan. The
 * constructor fills in identity, geometry, timing and the register footnotes. Init copies those
 * values into one shared AlgoAt25AlgorithmSettings, registers the flash region and three
 * security-register regions, and creates the power, pre-region, post-region and erase operations,
 * which all share that settings object and the V04 API. ConstructOperationQueue later picks
 * operations out of those lists by position and by job selection, so Init must run before it.
 * Validate recomputes the OTP data flags from the current memory ranges before the operations
 * validate themselves.
 */
namespace AlgoAdeAt25.AlgoAt25FF161A  
{
    using System;
    using System.Collections.Generic;
    using DataIO.Viper.DriverInterface.Driver;
    using AlgoApi;
    using AlgoFoundation;
    using Newtonsoft.Json;
    using ViperExceptions;
    using AlgoDioBase.StdOperations;

    #region Algo_At25FF161A

    public class AlgoAt25FF161A : AlgoAt25
    {
        public AlgoAt25SecurityRegisterOtp SecurityRegister1;
        public AlgoAt25SecurityRegisterOtp SecurityRegister2;
        public AlgoAt25SecurityRegisterOtp SecurityRegister3;
        /// <summary>
        /// StatusRegister1Value and StatusRegister2Value are read by the lock operation's Validate,
        /// which casts the settings' Ref back to this class and checks bit 7 of the first and bit 0
        /// of the second before allowing a lock.
        /// </summary>
        public Byte StatusRegister1Value;
        public Byte StatusRegister2Value;
        /// <summary>
        /// Read in the constructor for the footnotes and in Init for the register-array lengths,
        /// the clear count and which status-register write operation is added. Because the
        /// constructor sets it to false just before those reads, switching to six registers means
        /// changing that assignment.
        /// </summary>
        public bool SixthStatusRegEnable;
       

        // Notes:
        // Construct Algo_At25FF161A
        // Uses standard quad support (basic spi library)

        public AlgoAt25FF161A() 
        {
            Name = "Adesto support"; 
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";           
            Manufacturer = ManufacturerList.Adesto;
            ReleaseStatus = DriverReleaseStatus.Production;

            AlgoTypeVersion = 1;
            Version = 1;                
            AlgoFlavor = 0;             

            // DeviceId, Version, AlgoTypeVersion and AlgoFlavor are combined into DriverId further
            // down, so all four must be set before that call.
            DeviceId = 0x540B;          
            MemorySize = "16-Mbit";   
            DeviceMenuName = "AT25FF161A-SSHN";                     
            PartNamesString = "AT25FF161A-SSHN,AT25FF161A-SSUN";         
            DevicePackage = "SO8";                         
            AdapterListString = "130102,330102";    

            ChipId = new byte[] { 0x1F, 0x46, 0x08 };   

            // 8192 pages of the 256-byte PageSize set below give 2,097,152 bytes, which is the 16
            // Mbit stated in MemorySize.
            NumUserPages = 8192;           

            //Set this flag to true to enable Status Register 6
            SixthStatusRegEnable = false;

            // Algo Common settings 
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);            
            ClockSpeed = ClockFrequency.ClockFrequency4MHz;                
            IoVoltage = VoltageLevel.Voltage_3p3V;               
            PageSize = 256;             
            InitTimeoutMs = 3000;        
            BusyTimeoutMs = 500;        

            FootNotes = "Register definition: ";
            // Built as one CRLF-separated text block; the Status Register 6 section is appended
            // only when SixthStatusRegEnable is true.
            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n  Bit        Name                              Settings:    \r\n   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\r\n   6         Block Protect Size                0: 64KB(Default) 1: 4KB Block Size\r\n   5         Top/Bottom                        0: Bottom Up(Default) 1: Top Down\r\n  4-2        Block Protection Bits[2:0]        See Protected Area table\r\n\r\nStatus Register 2: S7 - S0\r\n  Bit        Name                              Settings:    \r\n   6         Complement Protect                0: Normal(Default), 1: Reversed\r\n  5-3        Security Lock [3:1]               Security Register Lock Bits(Read Only)\r\n   1         Quad Enable                       0: Disabled, 1: Enabled\r\n   0         Status Register Protect 1         0: Disabled(Default), 1: Enabled\r\n\r\nStatus Register 3: S7 - S0\r\n  Bit        Name                              Settings:\r\n   7         Hold or Reset                     0: Hold(Default) 1: Reset   \r\n  6-5        DRV [1:0]                         See Driver Encoding table\r\n   2         Write Protection Select           See Write Protection Schemes\r\n\r\nStatus Register 4: S7 - S0\r\n  Bit        Name                              Settings:\r\n   7         Power Down Mode                   See Power Down Modes\r\n   3         Xip Mode Select                   See Xip Modes\r\n  2-0        Burst Wrap Settings               (001 Default) Read Only \r\n   \r\nStatus Register 5: S7 - S0\r\n  Bit        Name                              Settings:\r\n  6-4        Dummy Clocks [2:0]                See Dummy Clocks Table\r\n   1         Terminate Enable                  0: Disabled(Default) 1: Enabled\r\n   0         Double word Aligned               0: Disabled(Default) 1: Enabled";
            if (SixthStatusRegEnable)
            {
                FootNotes += "\r\n\r\nStatus Register 6: S7 - S0\r\n  Bit        Name                              Settings:\r\n  5-3        Low Battery Voltage Level         See Battery Voltage Table\r\n  2-1        Low Battery Load                  See Battery Load Table\r\n   0         Load Battery Delay                See Battery Delay Table";
            }

            PinResourceFilter = new[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Order matters here: Parameters must be assigned before the regions and operations that
        /// receive it, and the Add order of PreRegionOperations fixes the indices that
        /// ConstructOperationQueue reads by position.
        /// </summary>
        public override void Init()
        {
            // Both lists are parsed from the comma-separated strings set in the constructor,
            // giving two adapter IDs and two part names.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // Convenience cast for users of this driver that wish to directly use the SPI V04 API.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            //-- CommandParameter                            Command, Protocol,InstructionLength, DataMode,DataWidth, DummyCycle,DataQty,BusyStatusType,BusyStatusBitPosition,BusyStatusBitMask,BusyStatusWriteValue, BusyStatusHoldValue
            //Special Commands
            SQspiCommandParameters readCommandParams = new SQspiCommandParameters("Fast Read Dual", 0x3b, 1, 1, 2, 3, 0, 8);
            // The dual read, quad read and quad page-program commands go to the flash region. The
            // program command carries extra busy-polling arguments that the read commands omit.
            SQspiCommandParameters readCommandQParams = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            SQspiCommandParameters writeCommandParams = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            // Algorithm Settings
            AlgoAt25AlgorithmSettings algorithmSettings = new AlgoAt25AlgorithmSettings(this);
            algorithmSettings.DutId = DutId;
            algorithmSettings.PageSize = PageSize;
            algorithmSettings.OtpPageSize = 128;
            algorithmSettings.NumUserPages = NumUserPages;
            algorithmSettings.ClockSpeed = ClockSpeed;
            algorithmSettings.DataWidth = DataWidth;
            algorithmSettings.DataMode = DataMode;
            algorithmSettings.IoVoltage = IoVoltage;
            algorithmSettings.InitTimeoutMs = InitTimeoutMs;
            algorithmSettings.BusyTimeoutMs = BusyTimeoutMs;
            algorithmSettings.EraseTimeoutMs = EraseTimeoutMs;
            algorithmSettings.ChipId = ChipId;
            algorithmSettings.BlankState = BlankState;
            // One byte per status register: five entries normally, six with SixthStatusRegEnable.
            // The clear operation below receives the count (5 or 6) and only the first three
            // defaults.
            algorithmSettings.At25StatusRegisterDefault = SixthStatusRegEnable ? new byte[] { 0x00, 0x02, 0x20, 0x00, 0x00, 0x00 } : new byte[] { 0x00, 0x02, 0x20, 0x00, 0x00 };
            algorithmSettings.At25StatusRegisterMask = SixthStatusRegEnable ? new byte[] { 0xFC, 0x43, 0xE4, 0x88, 0x73, 0x3F } : new byte[] { 0xFC, 0x43, 0xE4, 0x88, 0x73 };
            // Assigned before any region or operation is built, because each constructor below
            // receives this same settings object.
            Parameters = algorithmSettings;

            // MaxSubRangeSize of 524288 bytes is 2048 of the 256-byte pages, one quarter of the
            // 2,097,152-byte array.
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string> { { "MaxSubRangeSize", "524288" } };
            FlashCrc32 = new AlgoDioBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, keyValuePairs, FpgaApiV04, Parameters, readCommandParams, readCommandQParams, writeCommandParams);
            // Added first, ahead of the three security registers.
            MemoryRegions.Add(FlashCrc32);

            //Information Row
            SQspiCommandParameters readSRCommandParams = new SQspiCommandParameters("Read/Verify Security Register", 0x4B, 1, 1, 1, 3, 0, 8);
            // Shared by all three security registers; only the name and the final 1, 2 or 3
            // argument differ per register.
            SQspiCommandParameters writeSRCommandParams = new SQspiCommandParameters("Write Information Row", 0x9B, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            // Information Row (OTP)
            Dictionary<string, string> securityRegisterProperties = new Dictionary<string, string>();
            // The second argument, 1, sits where the flash region takes NumUserPages, next to the
            // 128-byte OtpPageSize set above.
            SecurityRegister1 = new AlgoAt25SecurityRegisterOtp("Security Register 1", 1, securityRegisterProperties, FpgaApiV04, Parameters, readSRCommandParams, writeSRCommandParams, 1);
            MemoryRegions.Add(SecurityRegister1);

            // Security Register 2
            SecurityRegister2 = new AlgoAt25SecurityRegisterOtp("Security Register 2", 1, securityRegisterProperties, FpgaApiV04, Parameters, readSRCommandParams, writeSRCommandParams, 2);
            MemoryRegions.Add(SecurityRegister2);

            // Security Register 3
            SecurityRegister3 = new AlgoAt25SecurityRegisterOtp("Security Register 3", 1, securityRegisterProperties, FpgaApiV04, Parameters, readSRCommandParams, writeSRCommandParams, 3);
            MemoryRegions.Add(SecurityRegister3);

            // Power Up
            PowerUp = new AlgoAt25FF161APowerUpOperation(FpgaApiV04, Parameters);

            // Power Down
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // Pre-Region Operations
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            // The Add order fixes the indices used in ConstructOperationQueue: 0 is the ID check,
            // 1 the unique-ID read, 2 the status-register clear and 3 the security-register
            // protection check.
            PreRegionOperations.Add(new AlgoAt25FF161AReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoAt25ClearStatusRegister(FpgaApiV04, Parameters, (byte)(SixthStatusRegEnable ? 0x06 : 0x05), Parameters.At25StatusRegisterDefault[0], Parameters.At25StatusRegisterDefault[1], Parameters.At25StatusRegisterDefault[2]));
            PreRegionOperations.Add(new AlgoAt25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // Post-Region Operations - Write Status Registers
            if (SixthStatusRegEnable)
            {
                // Exactly one of the 5- or 6-register write operations is added, and it is added
                // before the lock operation, so the registers are written before any lock is sent.
                PostRegionOperations.Add(new AlgoAt25FF161AStatusRegister6Bytes(FpgaApiV04, Parameters));
            }
            else
            {
                PostRegionOperations.Add(new AlgoAt25FF161AStatusRegister5Bytes(FpgaApiV04, Parameters));
            }
            // Its Enabled flag starts false, so the normal flow queues it only when the user
            // enables it. The emergency-ramp flow queues it anyway, and it then only reads the
            // lock bit.
            PostRegionOperations.Add(new AlgoAt25FF161ALockStatusRegisters(FpgaApiV04, Parameters));
            // Erase Operation
            EraseOperation = new AlgoAt25Erase(FpgaApiV04, Parameters);
        }

       

        // Custom Collect data, add temperature.
        public override string CollectDeviceInfo()
        {
            // UniqueId is filled by the unique-ID pre-region operation. The result serializes as
            // an info object holding a UniqueId string, plus an empty temperature object.
            var info = new { UniqueId = FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId) };
            var temperature = new { };
            var obj = new { info, temperature };
            return JsonConvert.SerializeObject(obj);
        }

        // Include the "Lock Status Register" operation for the Main and Efficiency Runs
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            // JobProcessEnum 0 means program and verify, and any other value is treated as verify
            // only, both for JobOperation and for the switch below.
            int selection = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.Normal)
            {
                // Set JobOperation type
                Parameters.JobOperation = selection != 0 ? JobOperation.JobTypeVerify : JobOperation.JobTypeProgramVerify;
                // Pre-Region operations
                queue.Enqueue(new DriverOperation(DriverOperationType.Driver, PreRegionOperations[0]));
                // Indices 0 and 1 (ID check and unique-ID read) are always queued in the normal
                // flow; 2 and 3 are queued only for program-verify jobs.
                queue.Enqueue(new DriverOperation(DriverOperationType.Driver, PreRegionOperations[1]));
                if (Parameters.JobOperation == JobOperation.JobTypeProgramVerify)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Driver, PreRegionOperations[2]));
                    queue.Enqueue(new DriverOperation(DriverOperationType.Driver, PreRegionOperations[3]));
                }

                // Process type selections
                int processEnum = Convert.ToInt32(JobBceProcessEnum);
                // BlankCheck
                if (processEnum == 4)
                {
                    // JobBceProcessEnum selects extra steps: 4 gives blank check, erase and
                    // load-verify; 3 gives erase and load-verify; 1 gives erase only; 2 gives
                    // load-verify only; any other value adds none.
                    queue.Enqueue(new DriverOperation(DriverOperationType.EnabledRegionsBlankCheck, null, enabledRegions));
                }
                // EraseLoadVerify
                if (processEnum == 4 || processEnum == 3 || processEnum == 1)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Region, EraseOperation));
                }
                // LoadVerify
                if (processEnum == 4 || processEnum == 3 || processEnum == 2)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.EnabledRegionsLoadVerify, null, enabledRegions));
                }

                // With no enabled regions, the normal flow skips load and verify but still queues
                // the pre- and post-region operations.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (selection)
                    {
                        // Program Verify (Default selection)
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.EnabledRegionsLoad, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.EnabledRegionsVerify, null, enabledRegions));
                            break;
                        // Verify Only
                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.EnabledRegionsVerify, null, enabledRegions));
                            break;
                    }
                }
            }
            // Emergency Ramp
            else if (type == ExecutionFlowType.EmergencyRamp)
            {
                // JobTypeNone makes the lock operation only read and log its bit. An emergency
                // ramp with no enabled regions throws rather than returning an empty queue.
                Parameters.JobOperation = JobOperation.JobTypeNone;
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.EnabledRegionsShadow, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.VIPER_ALGORITHM_ERROR, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Post-Region operations
            foreach (IRun op in PostRegionOperations)
            {
                // Post-region operations are queued in list order. Disabled ones are skipped,
                // except during an emergency ramp, where every one is queued.
                if (op.Enabled || type == ExecutionFlowType.EmergencyRamp)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Driver, op));
                }
            }

            return queue;
        }

        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Recomputed first so that OtpDataFlags reflects the current ranges before the
            // operations are validated.
            CheckForSecurityRegisterData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            // Cleared first so flags from an earlier call do not carry over. Region indices 1, 2
            // and 3 set bits 3, 4 and 5: ranges in regions 1 and 3 give 0x08 | 0x20 = 0x28, and
            // flash-only ranges leave 0x00.
            OtpDataFlags = 0x00;

            foreach (MemoryRange memRange in currentRange)
            {
                if (memRange.MemoryRegionIndex == 1)
                {
                    OtpDataFlags |= (1 << 3);
                }
                if (memRange.MemoryRegionIndex == 2)
                {
                    OtpDataFlags |= (1 << 4);
                }
                if (memRange.MemoryRegionIndex == 3)
                {
                    OtpDataFlags |= (1 << 5);
                }
            }
            AlgoDioBase.BaseAlgo.Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
        }
    }
    #endregion // Algo_At25FF161A
}
