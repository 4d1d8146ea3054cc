/*
 * Describes one 8-Mbit serial flash part for the AlgoAt25 driver base. The constructor fixes
 * identity, geometry, timing and the register notes shown to the user. Init must run before
 * anything else: it builds the shared Parameters object, the flash region, the three
 * security-register regions, and the pre-, post- and erase operations. ConstructOperationQueue
 * then turns a flow type and the job enums into an ordered queue that picks those operations by
 * list position. Validate recomputes OtpDataFlags from the selected memory ranges, one bit per
 * security register, before delegating to the base ValidateOperations.
 */
using System;
using System.Collections.Generic;
using AlgoAdeAt25.AlgoAt25SF081;
using AlgoApi;
using AlgoBase;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Newtonsoft.Json;

namespace AlgoAdeAt25.AlgoAt25SF081
{
    public class AlgoAt25SF081 : AlgoAt25
    {
        /// <summary>
        /// Set only by Init. Each one wraps one of the three one-time-programmable security
        /// registers and is also added to MemoryRegions.
        /// </summary>
        public AlgoAt25SecurityRegisterOtp SecurityRegister1, SecurityRegister2, SecurityRegister3;

        public AlgoAt25SF081()
        {
            Name = "Adesto support";
            DriverFeature = "Standard Support";
            ReleaseStatus = DriverReleaseStatus.Standard;
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            Keywords = "Serial Flash Memory";
            DeviceId = 0x4F2A;
            MemorySize = "8-Mbit";
            Manufacturer = ManufacturerList.Adesto; 
            DeviceMenuName = "AT25SF081-MHD";
            PartNamesString = "AT25SF081-MHD,AT25SF081-MHF";
            DevicePackage = "UDFN8";
            AdapterListString = "120117";
            ChipId = new byte[] {0x1F, 0x85, 0x01};

            // 256-byte pages times 4096 pages gives 1,048,576 bytes, the 8 Mbit named in
            // MemorySize. Init copies both values into Parameters, and the erase loop derives its
            // block count from NumUserPages.
            PageSize = 256;
            NumUserPages = 4096;

            PinResourceFilter = new[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };

            // Computed from the four values assigned above, so it must stay after them, and
            // changing any of them changes the driver id.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            ClockSpeed = ClockFrequency.fMhz25;
            IoVoltage = VoltageLevel.Volt3_30;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // Reference text for the hexadecimal StatusReg1 and StatusReg2 settings of the
            // post-test register operation, whose Configurable descriptions point to these notes.
            FootNotes = "Register definition: ";
            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                         "  Bit        Name                              Settings:    \r\n" +
                         "   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\r\n" +
                         "   6         Sector Protect                    0: 64k Sectors, 1: 4k Sectors\r\n" +
                         "   5         Tob/Bottom Protection             0: TOP, 1: BOTTOM\r\n" +
                         "  4-2        Block Protection Bits[2:0]        See Protected Area table\n" +
                         "\nStatus Register 2: S7 - S0\r\n" +
                         "  Bit        Name                              Settings:    \r\n" +
                         "   6         Complement Protect                0: Non-Reversed, 1: Reversed\r\n" +
                         "  5-3        Security Register Lock Bits 3-1   0: Unlocked(Default) 1: Locked (OTP)\r\n" +
                         "   1         Quad Enable                       0: Disabled, 1: Enabled\r\n" +
                         "   0         Status Register Protect 1         0: Disabled(Default), 1: Enabled";

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Parses the adapter and part-name strings again so that values set from the command line
        /// take effect. It then wires every region and operation to the same FpgaApiV04 and
        /// Parameters instances.
        /// </summary>
        public override void Init()
        {
            //---------------------------------------------------------------------
            //--------Validate and parse comma separated string properties---------
            //---This is required when the properties are set at the command-line--
            //---------------------------------------------------------------------
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            //------------------------------------------------------------------------
            //--------Setup the FlashCRC32 Memory Region (Primary Flash Operation)---
            //------------------------------------------------------------------------

            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            var fastReadDual = new SQspiCommandParameters
                ("Fast Read Dual",
                0x3B, 1, 1, 2, 3, 0, 8);

            var fastReadQuad = new SQspiCommandParameters
                ("Fast Read Quad",
                0x6B, 1, 1, 4, 3, 0, 8);

            var pageProgramming = new SQspiCommandParameters
                ("Page Programming",
                0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF);

            // A single settings object is shared by all regions and operations, so later changes
            // such as JobOperation in ConstructOperationQueue are seen by each of them. Both
            // default register bytes are zero. The masks 0xFC and 0x7B select which status
            // register bits are compared and which may be configured.
            Parameters = new AlgoAt25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                OtpPageSize = PageSize,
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
                At25StatusRegisterDefault = new byte[2],
                At25StatusRegisterMask = new byte[] { 0xFC, 0x7B },
                SecurityRegisterEraseEnabled = true
            };

            // Empty info dictionary for the flash region; the three security registers share a
            // separate one.
            var flashInfo = new Dictionary<String, String>();

            FlashCrc32 = new FlashOperationCrc32 ("Flash", NumUserPages, flashInfo, FpgaApiV04, Parameters, fastReadDual, fastReadQuad, pageProgramming);
            MemoryRegions.Add(FlashCrc32);
            
            //------------------------------------------------------------------------
            //--------Setup the Security Register Memory Regions
            //--------and populate the MemoryRegions
            //------------------------------------------------------------------------
            var readVerifySRCmd = new SQspiCommandParameters
                                  ("Read/Verify Security Register", 
                                  0x48, 1, 1, 1, 3, 0, 8);
            
            var writeSRCmd = new SQspiCommandParameters
                ("Write Security Register", 
                0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF);
            
            var srFileInfo = new Dictionary<String, String>();

            // All three security registers share the same read command, write command and info
            // dictionary; only the name and the trailing number 1, 2 or 3 differ.
            SecurityRegister1 = new AlgoAt25SecurityRegisterOtp("Security Register 1", 1, srFileInfo, FpgaApiV04, Parameters, readVerifySRCmd, writeSRCmd, 1);
            MemoryRegions.Add(SecurityRegister1);
            SecurityRegister2 = new AlgoAt25SecurityRegisterOtp("Security Register 2", 1, srFileInfo, FpgaApiV04, Parameters, readVerifySRCmd, writeSRCmd, 2);
            MemoryRegions.Add(SecurityRegister2);
            SecurityRegister3 = new AlgoAt25SecurityRegisterOtp("Security Register 3", 1, srFileInfo, FpgaApiV04, Parameters, readVerifySRCmd, writeSRCmd, 3);
            MemoryRegions.Add(SecurityRegister3);

            //------------------------------------------------
            //-------Setup the Status Register Populate Operation
            //------------------------------------------------

            //---- Power-Up -------
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters); 

            //---- Power-Down -----
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters); 


            //---- IdCheck for Pre-test -----
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));

            //------ Security Register Check for Pre-test -----
            PreRegionOperations.Add(new AlgoAt25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));

            //------ Clear Status Register Check for Pre-test -----
            PreRegionOperations.Add(new AlgoAt25SF081ClearStatusRegister(FpgaApiV04, Parameters,
                Parameters.At25StatusRegisterDefault[0], (byte)(Parameters.At25StatusRegisterDefault[1] | 0x02)));

            //------ Device Register Values set/verificaton for Post-Test -----
            PostRegionOperations.Add(new AlgoAt25SF081StatusRegister2Bytes(FpgaApiV04, Parameters));

            //------------------------------------------------
            //--------Setup the Erase Operation
            //------------------------------------------------
            EraseOperation = new AlgoAt25SF081Erase(FpgaApiV04, Parameters);
        }

        /// <summary>
        /// Returns JSON with two freshly constructed, unfilled AlgoAt25Info objects under the keys
        /// dataOne and data. Nothing is read from the device here.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var jsonOne = new AlgoAt25Info();
            var info = new AlgoAt25Info();
            var deviceInfo = new { dataOne = jsonOne, data = info };
            return JsonConvert.SerializeObject(deviceInfo);
        }

        /// <summary>
        /// Depends on the list positions set in Init: PreRegionOperations[0] is the ID check, [1]
        /// the security register protection check and [2] the status register clear, while
        /// PostRegionOperations[0] is the register setup. That setup is enqueued last for every
        /// flow type, so any type other than Test or Bce yields a queue holding only the post
        /// operation.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {

            var operationQueue = new Queue<DriverOperation>();
            // A value of 0 selects program-and-verify. Any other value sets JobOperation to
            // VerifyOnly, but only 1 also enqueues a Verify step.
            var jobProcessing = Convert.ToInt32(JobProcessEnum);
                       
          
            switch (type)
            {
                case ExecutionFlowType.Test:
                   

                    // Set before the queue runs so the shared Parameters tell the post operation
                    // whether to write and verify the status registers or only verify them.
                    Parameters.JobOperation = jobProcessing == 0 ? AlgoApi.JobOperation.Program : AlgoApi.JobOperation.VerifyOnly;

                    //Pre Processing
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.CoreOperation, PreRegionOperations[0]));

                    //Status & Security Register Settings - Perform only Test flow
                    if (Parameters.JobOperation == AlgoApi.JobOperation.Program)
                    {
                        
                        // The protection check and the status register clear both modify the
                        // device and are queued only when programming; a verify-only job starts
                        // with just the ID check.
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.CoreOperation, PreRegionOperations[1]));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.CoreOperation, PreRegionOperations[2]));
                    }

                    //Pre Processing of Erase, Blank, Program
                    var combinedOperation = Convert.ToInt32(JobBceProcessEnum);

                    //Check Setup
                    if (combinedOperation == 4)
                    {                        
                        // JobBceProcessEnum value 4 queues region setup, erase and blank verify; 3
                        // queues erase and blank verify; 2 blank verify only; 1 erase only; any
                        // other value none of them. For example, 3 with programming yields ID
                        // check, protection check, clear, erase, VerifyBlank, Program, Verify,
                        // then the post operation.
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.SetupRegionRange, null, enabledRegions));
                    }

                    //Erase Setup
                    if (combinedOperation == 4 || combinedOperation == 3 || combinedOperation == 1)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                    }

                    //Blank Verification Setup
                    if (combinedOperation == 4 || combinedOperation == 3 || combinedOperation == 2)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyBlank, null, enabledRegions));
                   
                    }

                    //Core Operation
                    if (enabledRegions != null && enabledRegions.Length > 0)
                    {
                        // Program and Verify are skipped when no region is enabled, while the
                        // erase and blank steps above do not depend on enabledRegions.
                        if (jobProcessing == 0)
                        {
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                        }
                        else if (jobProcessing == 1)
                        {
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                        }
                    }

                    break;

                case ExecutionFlowType.Bce:
                     // Null makes the post operation read both status registers back into its
                     // properties instead of writing or verifying them.
                     Parameters.JobOperation = AlgoApi.JobOperation.Null;

                    if (enabledRegions != null && enabledRegions.Length > 0)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                    }
                    else
                    {
                        // A blank-check flow needs at least one region, so a null or empty array
                        // throws here rather than returning a queue with only the post operation.
                        throw new ViperException(ErrorCodes.InvalidData,
                            "ConstructOperationQueue has been called without a region enabled.");
                    }

                    break;
            }

            //Post Processing
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.CoreOperation, PostRegionOperations[0]));

            return operationQueue;
        }

        /// <summary>
        /// OtpDataFlags is rebuilt from MemoryRanges before the pre- and post-operation sets are
        /// validated.
        /// </summary>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            //Get region check
            CheckForSecurityRegisterData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Resets OtpDataFlags, then ORs in 0x08, 0x10 or 0x20 for each range whose region index is
        /// 1, 2 or 3. This is the bit order the erase operation uses for the security register lock
        /// bits. Ranges with indexes 1 and 3 give 0x28, while index 0 and duplicates add nothing,
        /// and an empty list leaves 0.
        /// </summary>
        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            OtpDataFlags = 0;

            foreach (var tempCurrentRange in currentRange)
            {
                if (tempCurrentRange.MemoryRegionIndex == 1)
                    OtpDataFlags |= 0x8;
                if (tempCurrentRange.MemoryRegionIndex == 2)
                    OtpDataFlags |= 0x10;
                if (tempCurrentRange.MemoryRegionIndex == 3)
                    OtpDataFlags |= 0x20;
            }

            Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
        }
    }
}
