/*
 * Describes one serial flash device to the programming framework and builds the operations that
 * program, verify, erase and read it. The constructor fills in fixed device constants and picks
 * the status-register masks and footnote text from the page count. Init, which must run before any
 * queue is built, wraps the FPGA API in flash and OTP memory regions and fills fixed-position
 * lists of pre-region and post-region operations. ConstructOperationQueue then picks entries from
 * those lists by index according to the job settings. Validate refreshes the OTP data flag from
 * the current memory ranges before checking the operation lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Serializable.Data;
using Newtonsoft.Json;
using AlgoFoundation;
using System.Collections.ObjectModel;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using ViperExceptions;
#pragma warning disable CS1591
namespace AlgoAdeAt25.AlgoAt25SL321
{
    /// <summary>
    /// This operation class is for the Adesto AT25SF641 serial flash.
    /// </summary>
    public class AlgoAt25SL321 : AlgoAt25
    {
        /// <summary>
        /// This is the Seq flash device initialization class.
        /// </summary>
        public AlgoAt25SL321()
        {
            Name = "Adesto At25xL support";
            DriverFeature = "Standard Support";
            ReleaseStatus = DriverReleaseStatus.Prod;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            Keywords = "Serial Flash Memory";

            DeviceId = 0x4F28;
            MemorySize = "64-Mbit";
            Manufacturer = ManufacturerList.Adesto;
            // Following three parameters are view only on algo gui.
            DeviceMenuName = "AT25SF641-MHB";
            PartNamesString = "AT25SF641-MHB";
            DevicePackage = "UDFN8";
            AdapterListString = "120117";
            ChipId = new byte[] { 0x1F, 0x32, 0x17 };
            PageSize = 0x100;
            // 0x8000 pages of 0x100 bytes give 8,388,608 bytes, which is the 64 Mbit stated in
            // MemorySize.
            NumUserPages = 0x8000;
            IoVoltage = VoltageLevel.Volt3300;
            FactoryQeBitEnabled = false;
            PinResourceFilter = new[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };


            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // because the ID is computed from their current values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            ClockSpeed = ClockFrequency.Mhz12;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // FootNotes is built up in steps: the register text chosen below, then the security
            // register text, then the numbered notes.
            FootNotes = "Register definition: ";
            // Setting for 8M device support
            if (NumUserPages > 0x4000)
            {
                // The mask bits match the footnote rows: 0xFC keeps S7 to S2 of register 1, and
                // 0x43 keeps S14, S9 and S8 of register 2.
                At25StatusRegisterMask = new byte[] { 0xfc, 0x43 };
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n  Bit        Name                              Settings:    \r\n   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\r\n   " +
                            "6         Sector Protect                    0: 64k Sectors, 1: 4k Sectors\r\n   5         Tob/Bottom Protection             0: TOP, 1: BOTTOM\r\n  4-2        Block Protection Bits[2:0]        See Protected Area table\r\n";
                FootNotes += "\r\nStatus Register 2: S15 - S8\r\n  Bit        Name                              Settings:    \r\n  15         Suspend Status - read only \r\n  14         Complement Protect                0: non-reversed, 1: reversed\r\n   9         Quad Enable                       0: Disabled, 1: Enabled\r\n   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled";
            }
            // setting for 4M and 2M device support
            else
            {
                // Here only S7 of register 1 and S9 and S8 of register 2 are kept, which again
                // matches the footnote rows below.
                At25StatusRegisterMask = new byte[] { 0x80, 0x03 };
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n  Bit        Name                              Settings:    \r\n   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled";
                FootNotes += "\r\n\r\nStatus Register 2: S15 - S8\r\n  Bit        Name                              Settings:    \r\n   9         Quad Enable                       0: Disabled, 1: Enabled\r\n   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled";
            }
            FootNotes += "\r\n\r\nSecurity Register: S7 - S0\r\n  Bit        Name                              Settings:\r\n   1         Lock-down Secured OTP             0: Unlocked (Default) 1: Locked (OTP)";
            FootNotes += "\r\n\r\nAdditional Notes: \r\n1. The first 128 bits of the OTP Area may have been programmed with a unique identification number by the factory.\r\n   If the device has been programmed with a unique identification number, programming of the first 128 bits of the OTP area must be avoided";
            if (FactoryQeBitEnabled)
            {
                // ORing in 0x02 sets S9, the second-register Quad Enable bit. Init later uses this
                // value as the second byte of At25StatusRegisterDefault.
                StatusRegister2Default |= 0x02; // Set the Quad enable bit in the parms to be updated at run time.
                FootNotes += "\r\n2. The Quad Enable bit is set to a default value of 1 by the factory";
            }

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Seq flash device OTP memory access.
        /// </summary>
        [MemoryRegion("OTP")]
        public AlgoAt25SL321Otp Otp { get; set; }

        /// <summary>
        /// Set by the constructor according to device size and copied into the algorithm settings
        /// in Init.
        /// </summary>
        public byte[] At25StatusRegisterMask { get; set; }

        /// <summary>
        /// Inits this instance.
        /// </summary>
        public override void Init()
        {
            // The adapter and part-name lists are rebuilt from the strings set in the constructor,
            // so changes to those strings take effect here.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            /// Setup the OpSet for serial flash
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            // Fast Read Dual Output setup - 0x3B
            SQspiCommandParameters fastReadDual = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);

            // Fast Read Quad Output setup - 0x6B
            SQspiCommandParameters fastReadQuad = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);

            // Program Fast Quad page
            SQspiCommandParameters programQuad = new SQspiCommandParameters("Page Programming Quad", 0x33, 1, 4, 4, 3, 0, 0, 0x05, 6, 0xFC, 0, 0xFF);

            /// Setup the driver operations specific to the algo hardware
            Parameters = new AlgoAt25AlgorithmSettings(this)
            {
                DutId                       = DutId,
                PageSize                    = PageSize,
                OtpPageSize                 = 256,
                NumUserPages                = NumUserPages,
                ClockSpeed                  = ClockSpeed,
                DataWidth                   = DataWidth,
                DataMode                    = DataMode,
                IoVoltage                   = IoVoltage,
                InitTimeoutMs               = InitTimeoutMs,
                BusyTimeoutMs               = BusyTimeoutMs,
                EraseTimeoutMs              = EraseTimeoutMs,
                ChipId                      = ChipId,
                BlankState                  = BlankState,
                At25StatusRegisterDefault   = new byte[] { 0x00, StatusRegister2Default },
                At25StatusRegisterMask      = At25StatusRegisterMask,
                SecurityRegisterMask        = 0x02
            };

            // The flash region is added before the OTP region; CheckForOtpData treats region index
            // 1 as OTP and relies on this order.
            Dictionary<string, string> metaDataF = new Dictionary<string, string>();
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, metaDataF, FpgaApiV04, Parameters, fastReadDual, fastReadQuad, programQuad);
            MemoryRegions.Add(FlashCrc32);

            Dictionary<string, string> metaData = new Dictionary<string, string>();
            // Both regions share the same settings object and the same dual-read command, so
            // settings changed later are seen by both.
            Otp = new AlgoAt25SL321Otp("4k OTP Area", 2, metaData, FpgaApiV04, Parameters, fastReadDual, programQuad);
            MemoryRegions.Add(Otp);

            /// Setup standardized driver operations specified by enum SdrBceOpFlow
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            // Power-up and power-down are fixed operations and do not depend on the job type.
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            /// Check the chip ID value of the inserted device.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            // The order of this list matters: ConstructOperationQueue uses index 0 for the ID
            // check, 1 for this OTP protection check and 2 for the status-register clear.
            PreRegionOperations.Add(new AlgoAt25SL321CheckOtpProtection(FpgaApiV04, Parameters));
            // Clears the top byte of the device status words and sets the QE bit in STAT 2
            PreRegionOperations.Add(new AlgoAt25ClearStatusRegister(FpgaApiV04, Parameters, 2, Parameters.At25StatusRegisterDefault[0], (byte)(Parameters.At25StatusRegisterDefault[1] | 0x02), 0, 0, 0, 0)); 

            // The post-region list is also read by position: index 0 is this status-register
            // operation and index 1 is the security-register operation below.
            PostRegionOperations.Add(new AlgoAt25StatusRegister2Bytes(FpgaApiV04, Parameters));

            PostRegionOperations.Add(new AlgoAt25SL321SecurityRegister(FpgaApiV04, Parameters, 0));
            EraseOperation = new AlgoAt25Erase(FpgaApiV04, Parameters);
        }

        /// <summary>
        /// Returns fixed JSON, {"device_id":1,"register_state":{},"pgm_erase":{}}, whatever state
        /// the device is in.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var registers_state = new { };
            var pgm_erase = new { };
            var deviceInfo = new {
                                        device_id = 1,
                                        register_state = registers_state, 
                                        pgm_erase = pgm_erase, 
                                    };
            return JsonConvert.SerializeObject(deviceInfo);
        }

        /// <summary>Construct Operation Queues for configured Operations. </summary>
        /// <param name="type">   Type of execution flow. Bce or Pgm. </param>
        /// <param name="enabledRegions"> Array of Region IDs that are enabled for execution.</param>
        /// <returns>  Constructed operation queue. </returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            // The job value is turned into an int so it can be compared with plain numbers: 0
            // means program, and other values are handled as verify.
            int jobOpt = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.Pgm)
            {
                // JobOperation is written into the shared settings, so operations that run later
                // see the job type chosen here.
                Parameters.JobOperation = jobOpt == 0 ? JobOperation.JobOperationProgram : JobOperation.JobOperationVerify;

                // The ID check is queued first for both program and verify jobs.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperations[0]));
                // The OTP protection check and the status-register clear only run when
                // programming, so a verify-only job does not write to the device.
                if (Parameters.JobOperation == JobOperation.JobOperationProgram)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperations[1]));
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperations[2]));
                }

                int jobBce = Convert.ToInt32(JobBceProcessEnum);
                // Mapping of the BCE value: 4 queues check-contents, erase and blank-check; 3
                // queues erase and blank-check; 2 queues only blank-check; 1 queues only erase;
                // any other value queues none of them.
                if (jobBce == 4)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.CheckContents, null, enabledRegions));
                }
                if (jobBce == 4 || jobBce == 3 || jobBce == 1)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }
                if (jobBce == 4 || jobBce == 3 || jobBce == 2)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }
                // With no regions enabled, a Pgm flow still runs its pre-region steps and erase or
                // blank-check, but nothing is programmed or verified.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    
                    switch (jobOpt)
                    {
                        case 0: // Pgm
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case 1: // Verify
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Bce)
            {
                // A Bce flow reads the enabled regions and must have at least one; otherwise the
                // exception below stops the queue from being built.
                Parameters.JobOperation = JobOperation.JobOperationRead;

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.BceConfiguration, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            // The two post-region operations are added to every queue, whatever the flow type. A
            // flow type that is neither Pgm nor Bce gets only these two.
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.PostRegion, PostRegionOperations[0]));
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.PostRegion, PostRegionOperations[1]));

            return operationQueue;
        }

        /// <summary>Verify the driver configuration. </summary>
        /// <param name="errors"> [out] The errors. </param>
        /// <returns> True if it succeeds, false if it fails. </returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Runs first so that OtpDataFlags matches the current memory ranges before the
            // operation lists are checked.
            CheckForOtpData(MemoryRanges);

            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>Checks for an OTP data .</summary>
        /// <param name="currentRange"> The current memory ranges. </param>
        public void CheckForOtpData(IList<MemoryRange> currentRange)
        {
            // Reset on each call so that a flag left from earlier ranges does not remain once the
            // OTP range is removed.
            OtpDataFlags = 0;
            foreach (MemoryRange data in currentRange)
            {
                // check for OTP ranges, set the OTP job bit (only bit 1 if any OTP is enabled)
                if (data.MemoryRegionIndex == 1 && data.ByteLength > 0)
                {
                    // One OTP range or several give the same result, so the flag ends as either
                    // 0x00 or 0x02; a range with zero length is ignored.
                    OtpDataFlags |= 0x02; // set the OTP job bit
                }
            }
            // Logs a line such as "Otp Data Flag = 0x02" when any OTP range holds data.
            BaseAlgo.Logger.Info(string.Format("Otp Data Flag = 0x{0:X2}", OtpDataFlags));
        }
    }
}
