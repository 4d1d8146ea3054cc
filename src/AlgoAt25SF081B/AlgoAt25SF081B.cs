/*
 * Describes one serial flash part for a device-programmer driver and turns that description into
 * the operations that run against it. The constructor fills in identification, timing and
 * status-register defaults and builds the register footnote text. Init then packs those values
 * into a shared AlgoAt25AlgorithmSettings object and creates the flash region, three
 * security-register regions and the pre- and post-region operations, all bound to the same FPGA
 * API and settings. ConstructOperationQueue picks from those lists by position to build the run or
 * simulate sequence, so Init must run first. CollectDeviceInfo reports values the operations left
 * in the settings as JSON, then clears them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using AlgoApi;
using AlgoDioBase;
using StdOperations = AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoAdeAt25.AlgoAt25SF081B {
    public class AlgoAt25SF081B : AlgoAt25 {
        /// <summary>
        /// Each security register region is created in Init and added to MemoryRegions right after
        /// the flash region.
        /// </summary>
        public AlgoAt25SecurityRegisterOtp SecurityRegister1;
        public AlgoAt25SecurityRegisterOtp SecurityRegister2;
        public AlgoAt25SecurityRegisterOtp SecurityRegister3;

        /// <summary>
        /// These version flags choose which register layout goes into FootNotes.
        /// StatusRegister2Version1 also decides the status register 2 mask, and
        /// StatusRegister3Version1 decides whether two or three status registers are handled.
        /// </summary>
        public bool StatusRegister1Version1;
        public byte StatusRegisterCounter;
        public bool StatusRegister2Version1;
        public bool StatusRegister3Version1;

        /// <summary>
        /// Mask for status register 2 that is passed to the settings alongside
        /// StatusRegister2Default. It is 0x7A for the version 1 layout and is replaced by 0xC3
        /// otherwise.
        /// </summary>
        protected byte StatusRegister2DefaultMask;

        public AlgoAt25SF081B() {
            // Driver Identification
            Name = "Adesto support";
            DriverFeature = "Standard Support";
            ReleaseStatus = DriverReleaseStatus.Active;
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;

            // Device Identification
            Keywords = "Serial Flash Memory";
            DeviceId = 0x318e;
            MemorySize = "64-Mbit";
            Manufacturer = ManufacturerList.Adesto;
            DeviceMenuName = "AT25SF641B-SHB-B";
            PartNamesString = "AT25SF641B-SHB-B,AT25SF641B-SHB-T,AT25SF641B-SPB-T";
            DevicePackage = "SO8";
            AdapterListString = "130104,330104";
            ChipId = new byte[] { 0x1F, 0x88, 0x01 };
            PageSize = 256;
            NumUserPages = 32768;
            StatusRegister1Version1 = true;
            StatusRegister2Version1 = true;
            StatusRegister3Version1 = true;
            FactoryQeBitEnabled = false;

            // Version Identification
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Test Conditions
            ClockSpeed = ClockFrequency.MHz27;
            IoVoltage = VoltageLevel.Voltage330;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            // This must be set before the FactoryQeBitEnabled check below, which ORs into it. If
            // the flag were true the default would become 0x00 | 0x02 = 0x02.
            StatusRegister2Default = 0x0;
            StatusRegister2DefaultMask = 0x7A;

            // Notes
            FootNotes = "Register definition: ";
            // Only the FootNotes text depends on this branch. The status register 1 mask passed in
            // Init stays 0xFC either way.
            if (StatusRegister1Version1) {
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n"
                             + "  Bit        Name                              Settings:    \r\n"
                             + "   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\r\n"
                             + "  6-2        Block Protection Bits[4:0]        See Protected Area table";
            } else
              {
                  FootNotes += "\r\nStatus Register 1: S7 - S0\r\n"
                               + "  Bit        Name                              Settings:    \r\n"
                               + "   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\r\n"
                               + "   6         Sector Protect                    0: 64k Sectors, 1: 4k Sectors\r\n"
                               + "   5         Tob/Bottom Protection             0: TOP, 1: BOTTOM\r\n"
                               + "  4-2        Block Protection Bits[2:0]        See Protected Area table";
              }

            if (StatusRegister2Version1) {
                FootNotes += "\r\n\r\nStatus Register 2: S15 - S8\r\n"
                             + "  Bit        Name                              Settings:    \r\n"
                             + "   6         Complement Protect                0: Non-Reversed, 1: Reversed\r\n"
                             + "  5-3        Security Register Lock Bits 3-1   0: Unlocked(Default) 1: Locked (OTP)\r\n"
                             + "   1         Quad Enable                       0: Disabled, 1: Enabled\r\n"
                             + "   0         Status Register Protect 1         Volatile Protection bit";
            } else
              {
                  // The non-version-1 layout uses a different mask, overwriting the 0x7A set in
                  // the test conditions above.
                  StatusRegister2DefaultMask = 0xC3;
                  FootNotes += "\r\n\r\nStatus Register 2: S15 - S8\r\n"
                               + "  Bit        Name                              Settings:    \r\n"
                               + "  14         Complement Protect                0: Non-Reversed, 1: Reversed\r\n"
                               + "   9         Quad Enable                       0: Disabled, 1: Enabled\r\n"
                               + "   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled";
              }

            // No status register 3 text is added when this flag is false. Init then also reports
            // two status registers instead of three.
            if (StatusRegister3Version1) {
                FootNotes += "\r\n\r\nStatus Register 3: S23 - S16\r\n"
                             + "  Bit        Name                              Settings:\r\n"
                             + "  6-5       DRV 1-0                           See Driver Encoding table";
            }

            if (FactoryQeBitEnabled) {
                StatusRegister2Default |= 0x02;
                FootNotes += "\r\n\r\nAdditional Notes: The Quad Enable bit is set to a default value of 1 by the factory";
            }

            PinResourceFilter = new[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };

            // Initialize driver Versioning
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Builds every region and operation object from the values set by the constructor.
        /// ConstructOperationQueue and CollectDeviceInfo depend on the objects and settings created
        /// here.
        /// </summary>
        public override void Init() {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // If FpgaApi is not an AlgoFpgaApiv04, the as cast yields null, and that null is
            // handed to every region and operation below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            var fastReadDualparameters = new SQspiCommandParameters("Fast Read Dual", 0x3B, 0x01, 0x01, 0x02, 0x03,
                0x00, 0x08);
            var fastReadQuadparameters = new SQspiCommandParameters("Fast Read Quad", 0x6B, 0x01, 0x01, 0x04, 0x03, 0x00,
                0x08);
            var programQuadParameters = new SQspiCommandParameters("Page Programming Quad", 0x32, 0x01, 0x01, 0x04, 0x03,
                0x00, 0x00, 0x05, 0x06, 0xFC, 0x00, 0xFF);

            // A single settings object is shared by all regions and operations. Status register
            // defaults and masks are three-byte arrays, one entry per register: defaults {0x00,
            // StatusRegister2Default, 0x00} and masks {0xFC, StatusRegister2DefaultMask, 0x60}.
            Parameters = new AlgoAt25AlgorithmSettings(this) {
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
                At25StatusRegisterDefault = new byte[] { 0x0, StatusRegister2Default, 0x00 },
                At25StatusRegisterMask = new[] { (byte)0xFC, StatusRegister2DefaultMask, (byte)0x60 },
                SecurityRegisterEraseEnabled = true,
                StatusRegisterCount = StatusRegister3Version1 ? (byte)3 : (byte)2
            };

            var dictionaryFlash = new Dictionary<string, string>();
            // The flash region gets both the dual and quad read command sets plus the quad
            // page-program command defined above.
            FlashCrc32 = new AlgoDioBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, dictionaryFlash,
                FpgaApiV04, Parameters, fastReadDualparameters, fastReadQuadparameters, programQuadParameters);
            MemoryRegions.Add(FlashCrc32);

            var readSecurityRegisterParameters = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 0x01,
                0x01, 0x01, 0x03, 0x00, 0x08);
            var writeInformationRow = new SQspiCommandParameters("Write Information Row", 0x42, 0x01, 0x01, 0x01,
                0x03, 0x00, 0x00, 0x05, 0x06, 0xFC, 0x00, 0xFF);
            var dictionarySecurityRegister = new Dictionary<string, string>();
            // All three security registers share one dictionary and the same read and write
            // command objects. They differ only in name and in the last argument (0x10, 0x20,
            // 0x30).
            SecurityRegister1 = new AlgoAt25SecurityRegisterOtp("Security Register 1", 1, dictionarySecurityRegister,
                FpgaApiV04, Parameters, readSecurityRegisterParameters, writeInformationRow, 0x10);
            // The order in which the three registers are added matches the region indices 1, 2 and
            // 3 that CheckForSecurityRegisterData tests.
            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoAt25SecurityRegisterOtp("Security Register 2", 1, dictionarySecurityRegister,
                FpgaApiV04, Parameters, readSecurityRegisterParameters, writeInformationRow, 0x20);
            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoAt25SecurityRegisterOtp("Security Register 3", 1, dictionarySecurityRegister,
                FpgaApiV04, Parameters, readSecurityRegisterParameters, writeInformationRow, 0x30);
            MemoryRegions.Add(SecurityRegister3);

            PowerUp = new StdOperations.PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new StdOperations.PowerDownOperation(FpgaApiV04, Parameters);

            //Add in individual Algorithmic Tests Here
            PreRegionOperations.Add(new StdOperations.IdCheckOperation(FpgaApiV04, Parameters));
            // PreRegionOperations is read by position in ConstructOperationQueue: [0] ID check,
            // [1] unique ID read, [2] security register protection check, [3] status register
            // clear, [4] status register read. Inserting or reordering entries here changes which
            // operation runs at each step.
            PreRegionOperations.Add(new AlgoAt25Read64UniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoAt25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // The status register 2 value passed here always has bit 1 set, which the footnote
            // lists as Quad Enable. With the default of 0x00 it becomes 0x02.
            PreRegionOperations.Add(new AlgoAt25ClearStatusRegister(FpgaApiV04, Parameters,
                StatusRegister3Version1 ? (byte)3 : (byte)2, Parameters.At25StatusRegisterDefault[0],
                (byte)(Parameters.At25StatusRegisterDefault[1] | 0x02), Parameters.At25StatusRegisterDefault[2], 0, 0,
                0x00));
            PreRegionOperations.Add(new AlgoWinAt25.AlgoAt25ReadStatusRegister(FpgaApiV04, Parameters));

            // ConstructOperationQueue enqueues only PostRegionOperations[0], so exactly one of
            // these two operations is used.
            if (StatusRegister3Version1) {
                PostRegionOperations.Add(new AlgoAt25StatusRegister3Bytes(FpgaApiV04, Parameters));
            } else {
                PostRegionOperations.Add(new AlgoAt25StatusRegister2Bytes(FpgaApiV04, Parameters));
            }

            // ERASE
            EraseOperation = new AlgoAt25Erase(FpgaApiV04, Parameters);
        }

        /// <summary>
        /// The hex strings are all built before the arrays are cleared, so the JSON still holds the
        /// values. A second call without fresh reads reports zeroed buffers.
        /// </summary>
        public override string CollectDeviceInfo() {
            var dutHexResult = $"{DutId:X2}";
            var chip0HexResult = $"{Parameters.ChipId[0]:X2}";
            var chip1AndChip2HexResult = $"{Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2}";
            var uniqueId = FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId);
            var sr1HexResult = FpgaApiV04.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming);
            var sr2HexResult = FpgaApiV04.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming);
            var numBytesHexResult = $"{Parameters.ProgrammedBytes:X8}";


            var deviceInfo = new {
                DutId = dutHexResult.TrimEnd(' '),
                ManufacturerId = chip0HexResult.TrimEnd(' '),
                DeviceId = chip1AndChip2HexResult.TrimEnd(' '),
                UniqueId = uniqueId,
                StatusRegisterBefore = sr1HexResult.Substring(
                    0,
                    Parameters.StatusRegisterCount * 3
                ).TrimEnd(' '),
                StatusRegisterAfter = sr2HexResult.Substring(
                    0,
                    Parameters.StatusRegisterCount * 3
                ).TrimEnd(' '),
                ProgrammedBytes = numBytesHexResult.TrimEnd(' '),
                Failures = Parameters.Failures.TrimEnd(' ')
            };

            var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(new { Version = 1, DeviceInfo = deviceInfo });

            // Erase uniqueId After Printing to DeviceInfo
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);

            return jsonString;
        }

        /// <summary>
        /// Every queue starts with the ID check, unique ID read and status register read, and ends
        /// with PostRegionOperations[0]. For any type other than Run or Simulate, only those four
        /// steps are queued.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(
            ExecutionFlowType type,
            int[] enabledRegions) {
            var operationQueue = new Queue<DriverOperation>();
            // A JobProcessEnum value of 0 means program. Any other value is treated as verify in a
            // Run.
            var downloadMode = Convert.ToInt32(JobProcessEnum);

            operationQueue.Enqueue(new DriverOperation(DriverOperationType.StandardOperation,
                PreRegionOperations[0], null));

            operationQueue.Enqueue(new DriverOperation(DriverOperationType.StandardOperation,
                PreRegionOperations[1], null));

            operationQueue.Enqueue(new DriverOperation(DriverOperationType.StandardOperation,
                PreRegionOperations[4], null));

            if (type == ExecutionFlowType.Run) {
                Parameters.JobOperation = downloadMode == 0 ? JobOperation.JobOperationProgram : JobOperation.JobOperationVerify;

                if (Parameters.JobOperation == JobOperation.JobOperationProgram) {
                    // The protection check and status register clear are queued only when
                    // programming, after the status register read.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.StandardOperation,
                        PreRegionOperations[2], null));

                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.StandardOperation,
                        PreRegionOperations[3], null));
                }

                // JobBceProcessEnum selects erase and unlock steps: 4 queues mass erase, region
                // erase and unlock; 3 queues erase and unlock; 1 queues erase only; 2 queues
                // unlock only. Any other value queues neither.
                var operation = Convert.ToInt32(JobBceProcessEnum);

                if (operation == 4) {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.MassErase, null,
                        enabledRegions));
                }

                if (operation == 4 || operation == 3 || operation == 1) {
                    // Erase Regions that are in the Range List
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.EraseRegions, EraseOperation, null));
                }

                if (operation == 4 || operation == 3 || operation == 2) {
                    // Unlock registers
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.UnlockRegs, null, enabledRegions));
                }

                // With no enabled regions, a Run skips programming and locking without error,
                // unlike Simulate below.
                if (enabledRegions != null && enabledRegions.Length > 0) {
                    // Mode 0 programs and then locks the regions. Mode 1 only queues the lock
                    // step. Any other mode adds nothing here.
                    switch (downloadMode) {
                        case 0:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramRegions, null,
                                enabledRegions));

                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.LockRegs, null,
                                enabledRegions));

                            break;
                        case 1:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.LockRegs, null,
                                enabledRegions));

                            break;
                    }
                }
            } else if (type == ExecutionFlowType.Simulate) {
                Parameters.JobOperation = JobOperation.JobOperationRead;

                if (enabledRegions != null && enabledRegions.Length > 0) {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyRegions, null,
                        enabledRegions));
                } else {
                    // A simulation has nothing to verify without a region, so it fails here rather
                    // than returning a queue with no region step.
                    throw new ViperException(ErrorCodes.AlgorithmFailure,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }


            operationQueue.Enqueue(new DriverOperation(DriverOperationType.StandardOperation,
                PostRegionOperations[0], null));

            return operationQueue;
        }

        /// <summary>
        /// OtpDataFlags is recomputed from the current ranges before the operations are validated.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors) {
            CheckForSecurityRegisterData(MemoryRanges);

            return ValidateOperations(ref errors, PreRegionOperations,
                PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Rebuilds OtpDataFlags from scratch so flags from a previous range list do not persist.
        /// Regions 1, 2 and 3 set 0x08, 0x10 and 0x20. For example, ranges in regions 1 and 3 give
        /// 0x28, and several ranges in the same region set the same bit only once. A null list
        /// throws from Where.
        /// </summary>
        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange) {
            OtpDataFlags = 0;

            foreach (var x in currentRange.Where(x => x.MemoryRegionIndex == 1)) {
                OtpDataFlags |= 0x08;
            }

            foreach (var y in currentRange.Where(y => y.MemoryRegionIndex == 2)) {
                OtpDataFlags |= 0x10;
            }

            foreach (var z in currentRange.Where(z => z.MemoryRegionIndex == 3)) {
                OtpDataFlags |= 0x20;
            }

            BaseAlgo.Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
        }
    }
}
