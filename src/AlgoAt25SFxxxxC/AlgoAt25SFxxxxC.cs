/*
 * Defines a device driver for one 64-Mbit serial flash part, plus two custom device steps it uses:
 * entering 4-byte address mode, and writing and reading back three status registers. The
 * constructor sets fixed device data and help text. Init then builds one shared settings object, a
 * flash region, three security-register regions and an ordered list of pre-region steps, all using
 * the same FPGA interface. ConstructOperationQueue picks those steps by their list position to
 * build a job flow or a region-read flow, so Init must run first and keep its add order.
 * CollectDeviceInfo reports values held in the shared settings as JSON, then resets them for the
 * next device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using DataIO.Viper.DriverInterface.Driver;
using AlgoDioBase.StdOperations;
using AlgoApi;
using DataIO.Logger;
using AlgoFoundation;
using AlgoWinAt25;
using AlgoAdeAt25.AlgoAt25EUxxxxA;

namespace AlgoAdeAt25.AlgoAt25SFxxxxC
{
    /// <summary>
    /// PageSize 256 times NumUserPages 32768 gives 8,388,608 bytes, which is the 64 Mbit named in
    /// MemorySize. Every branch on NumUserPages &gt; 32768 in this class is therefore skipped for
    /// this part as configured. Those branches choose the alternate read, program and
    /// security-register commands and add the 4-byte address mode step.
    /// </summary>
    public class AlgoAt25SFxxxxC : AlgoAt25
    {
        // Security Register definitions
        public AlgoAt25EUxxxxASecurityRegister SecurityRegister1;
        /// <summary>
        /// The three security registers are assigned only in Init and stay null until it runs.
        /// </summary>
        public AlgoAt25EUxxxxASecurityRegister SecurityRegister2;
        public AlgoAt25EUxxxxASecurityRegister SecurityRegister3;

        /// <summary>
        /// Only fixed device data and help text are set here. Regions, settings and operations are
        /// built later in Init, which reads several of these fields.
        /// </summary>
        public AlgoAt25SFxxxxC()
        {
            Name = "Adesto support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";
            Manufacturer = ManufacturerList.Adesto;
            ReleaseStatus = DriverReleaseStatus.Release;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 65924; //0x10184
            MemorySize = "64-Mbit";
            DeviceMenuName = "AT25QL0641C-MUE";
            PartNamesString = "AT25QL0641C-MUE";
            DevicePackage = "UDFN8";
            AdapterListString = "120117,220117";
            // CollectDeviceInfo reports byte 0 as MFGID and bytes 1 and 2 as DEVID, so this array
            // needs at least three entries.
            ChipId = new byte[] { 0x1F, 0x68, 0x81 };
            NumUserPages = 32768;
            IoVoltage = VoltageLevel.V1_8;

            FactoryQeBitEnabled = true;
            // Both arrays hold one byte per status register, three in all, to match
            // StatusRegisterCount in Init; the clear steps index them 0 to 2. Init ORs 0x02 into
            // byte 1 before passing it to the clear step, so that bit is written set whatever this
            // default holds.
            At25StatusRegisterDefault = new byte[] { 0x00, 0x02, 0x40 };
            At25StatusRegisterMask = new byte[] { 0xFC, 0x7A, 0xE3 };

            // DriverId is derived from four values, so this call must stay after DeviceId,
            // Version, AlgoTypeVersion and AlgoFlavor are assigned.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ClockSpeed = ClockFrequency.F026_MHz;
            PageSize = 256;

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            FootNotes = "Register definition: ";
            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n";
            FootNotes += "\u0020\u0020Bit       Name                            Settings:    \r\n";
            FootNotes += "\u0020\u0020\u00207        SRP0                            0: Disable (Default), 1: Enabled\r\n";
            FootNotes += "\u0020\u00206-2       Block Protect Size [4:0]        See Memory Protection Table\r\n";
            FootNotes += "\r\nStatus Register 2: S7 - S0\r\n";
            FootNotes += "\u0020\u0020Bit       Name                            Settings:    \r\n";
            FootNotes += "\u0020\u0020\u00206        Complement Protect              0: Disabled (Default), 1: Enabled\r\n";
            FootNotes += "\u0020\u00205-3       Security Register Lock [3:1]    0: Unlocked (Default), 1: Locked (OTP)";
            if (FactoryQeBitEnabled)
                FootNotes += "\r\n\u0020\u0020\u00201        Quad Enable                     1: Enabled";
            else
                FootNotes += "\r\n\u0020\u0020\u00201        Quad Enable                     0: Disabled (Default), 1: Enabled";
            FootNotes += "\r\nStatus Register 3: S7 - S0\r\n";
            FootNotes += "\u0020\u0020Bit       Name                            Settings: \r\n";
            FootNotes += "\u0020\u0020\u00207        HOLD/RST                        0: HOLD pin (Default), 1: RESET pin\r\n";
            FootNotes += "\u0020\u00206-5       Driver Strength                 00: 100%, 01: 75%, 10: 50%, 11: 25%";
            // With NumUserPages at 32768, the test 32768 <= 32768 holds, so the text lists Dummy
            // Cycles at bits 1-0. Larger parts get Dummy Configuration at bits 4-3 and a WPS line
            // at bit 2 instead.
            if (NumUserPages <= 32768)
                FootNotes += "\r\n\u0020\u00201-0       Dummy Cycles                    See Dummy Configuration Matrix";
            else
            {
                FootNotes += "\r\n\u0020\u00204-3       Dummy Configuration             See Dummy Configuration Matrix";
                FootNotes += "\r\n\u0020\u0020\u00202        WPS                             0: Block Protection Mode enable (Default), 1: Individual Block Memory Protection Mode (OTP)";
            }
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        public override void Init()
        {
            // Adapter and part-name lists are parsed from the strings set in the constructor.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast yields null when FpgaApi is not an AlgoFpgaApiv04. Every region and step
            // built below receives this value.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Read Command Information                   
            SQspiCommandParameters readDual = new SQspiCommandParameters("Fast Read Dual", 0x3b, 1, 1, 2, 3, 0, 8);
            SQspiCommandParameters readQuad = new SQspiCommandParameters("Fast Read Quad", 0x6b, 1, 1, 4, 3, 0, 8);
            SQspiCommandParameters programQuad = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xff);
            // Compared with the defaults, each replacement changes the opcode and changes the
            // fourth numeric argument from 3 to 4. This matches the 4-byte address mode step that
            // the queue adds only for these larger parts.
            if (NumUserPages > 32768)
            {
                readDual = new SQspiCommandParameters("Fast Read Dual", 0x3c, 1, 1, 2, 4, 0, 8);
                readQuad = new SQspiCommandParameters("Fast Read Quad", 0x6c, 1, 1, 4, 4, 0, 8);
                programQuad = new SQspiCommandParameters("Page Programming Quad", 0x34, 1, 1, 4, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xff);
            }

            // This one settings instance is handed to every region and step below. Values that one
            // step stores in it, such as the unique ID or the status register snapshots, are what
            // CollectDeviceInfo later reads.
            Parameters = new AlgoAt25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                OtpPageSize = 256,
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
                At25StatusRegisterDefault = At25StatusRegisterDefault,
                At25StatusRegisterMask = At25StatusRegisterMask,
                StatusRegisterCount = 3,
                SecurityRegisterEraseEnabled = true
            };

            var flashProperties = new Dictionary<string, string>();
            // The flash region is added first, so it sits at region index 0 and the security
            // registers take indexes 1 to 3.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashProperties, FpgaApiV04, Parameters, readDual, readQuad, programQuad);
            MemoryRegions.Add(FlashCrc32);

            // Read/Write Security Register
            SQspiCommandParameters readSecurityRegister = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters writeSecurityRegister = new SQspiCommandParameters("Write Security Register", 0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xfc, 0x00, 0xff);
            if (NumUserPages > 32768)
            {
                readSecurityRegister = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 4, 0, 8);
                writeSecurityRegister = new SQspiCommandParameters("Write Security Register", 0x42, 1, 1, 1, 4, 0, 0, 5, 6, 0xfc, 0x00, 0xff);
            }

            // All three security registers receive this same dictionary instance, so any entry
            // added through one region is seen by the other two.
            var securityRegister1Properties = new Dictionary<string, string>();
            SecurityRegister1 = new AlgoAt25EUxxxxASecurityRegister("Security Register 1", 4, securityRegister1Properties, FpgaApiV04,
                                                        Parameters,
                                                        readSecurityRegister, writeSecurityRegister, 0x10);
            // CheckForSecurityRegisterData maps region indexes 1, 2 and 3 to these three
            // registers, so their add order must not change.
            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoAt25EUxxxxASecurityRegister("Security Register 2", 4, securityRegister1Properties, FpgaApiV04,
                                                        Parameters,
                                                        readSecurityRegister, writeSecurityRegister, 0x20);
            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoAt25EUxxxxASecurityRegister("Security Register 3", 4, securityRegister1Properties, FpgaApiV04,
                                                        Parameters,
                                                        readSecurityRegister, writeSecurityRegister, 0x30);
            MemoryRegions.Add(SecurityRegister3);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // ConstructOperationQueue selects these steps by position. The order is 0 ID check, 1
            // unique ID read, 2 security register protection check, 3 status register read, 4
            // status register clear, 5 block protection unlock, and 6 4-byte address mode.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoAt25EUxxxxAReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoAt25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoWinAt25.AlgoAt25ReadStatusRegister(FpgaApiV04, Parameters));
            // This part is configured for V1_8, so the generic clear step is used here with
            // StatusRegisterCount 3 and three trailing zeros. Either way, the SR2 value is the
            // default ORed with 0x02; with the default 0x02, that gives 0x02.
            if (IoVoltage == VoltageLevel.V3_3)
                PreRegionOperations.Add(new AlgoAt25SFxxxxC_ClearStatusRegister(FpgaApiV04, Parameters, Parameters.At25StatusRegisterDefault[0],
                                                                                (byte)(Parameters.At25StatusRegisterDefault[1] | 0x02),
                                                                                Parameters.At25StatusRegisterDefault[2]));
            else
                PreRegionOperations.Add(new AlgoAt25ClearStatusRegister(FpgaApiV04, Parameters, (byte)Parameters.StatusRegisterCount, At25StatusRegisterDefault[0],
                                                                        (byte)(Parameters.At25StatusRegisterDefault[1] | 0x02),
                                                                        Parameters.At25StatusRegisterDefault[2], 0, 0, 0));
            // Position 5 is enqueued only when IoVoltage is V3_3.
            PreRegionOperations.Add(new AlgoAt25SFxxxxC_UnlockBlockMemoryProtect(FpgaApiV04, Parameters));
            // Position 6 is enqueued only when NumUserPages exceeds 32768.
            PreRegionOperations.Add(new AlgoAt25SFxxxxC_4ByteAddressMode(FpgaApiV04, Parameters));

            // Post-region steps run after the regions, and ConstructOperationQueue iterates this
            // list in full.
            PostRegionOperations.Add(new AlgoAt25StatusRegister3Bytes(FpgaApiV04, Parameters));

            EraseOperation = new AlgoAt25SFxxxxC_Erase(FpgaApiV04, Parameters);
        }


        public override string CollectDeviceInfo()
        {
            // DutId prints as at least two uppercase hex digits, so 5 becomes "05".
            string dut = string.Format("{0:X2}", DutId);
            string mfct = string.Format("{0:X2}", Parameters.ChipId[0]);
            string cid = string.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2]);

            // The Substring calls below throw ArgumentOutOfRangeException if a string is shorter
            // than the requested length. That is 48 characters for the unique ID and
            // StatusRegisterCount * 3 = 9 for each status register string.
            string uniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            string statusRegister = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming);
            string statusRegisterAfter = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming);

            // X8 pads to eight hex digits, so 256 programmed bytes becomes "00000100".
            string devinfo = string.Format("{0:X8}", Parameters.ProgrammedBytes);

            var all = new
            {
                SITE = dut.TrimEnd(' '),
                MFGID = mfct.TrimEnd(' '),
                DEVID = cid.TrimEnd(' '),
                UID = uniqueId.Substring(0, 48).TrimEnd(' '),
                SR_B4_PROG = statusRegister.Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
                SR_AFT_PROG = statusRegisterAfter.Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
                DEV_INF = devinfo.TrimEnd(' '),
                STATUS = Parameters.Failures.TrimEnd(' '),
            };

            // An anonymous type with no members serializes as {}, so S_1_1 is always an empty JSON
            // object.
            var dutSpecific = new { };

            var obj = new { CLS1_1 = all, S_1_1 = dutSpecific };

            // The result has two top-level keys: CLS1_1 holding the fields above, and S_1_1
            // holding the empty object.
            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(obj);

            Logger.Info("{0}", jsonString);

            // The buffers are zeroed and the counters reset only after the JSON has been built and
            // logged. The next device's report therefore does not carry over these values, and
            // moving the reset above the serialization would report zeros.
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";

            return jsonString;
        }

        /// <summary>
        /// This function creates the ordered list of DriverOperations that make up this driver. This is currently used to support optimization and the
        /// expected flow.
        /// </summary>
        /// <param name="enabledRegions">may be null. The index of the enabled region as
        /// defined by the algo when the operation is process or write</param>
        /// <returns>the queue of driver operations</returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            // JobProcessEnum is converted to int so it can be compared with the JobProcess values
            // cast the same way.
            var opmode = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.JobSettings)
            {
                // This must be set before the check at the program branch below, which reads it
                // back. Any job mode other than ProgramVerify is treated as a verify job.
                Parameters.JobOperation = opmode == (int)JobProcess.ProgramVerify ? JobOperation.JobOperationProgram : JobOperation.JobOperationVerify;

                // The ID check and unique ID read always come first. The 4-byte mode step follows
                // for large parts, then the status register read at position 3.
                queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[0]));
                queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[1]));
                if (NumUserPages > 32768)
                    queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[6]));
                queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[3]));

                // Only program jobs add the protection check and status register clear. The block
                // protection unlock is added as well only at V3_3.
                if (Parameters.JobOperation == JobOperation.JobOperationProgram)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[2]));
                    queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[4]));
                    if (IoVoltage == VoltageLevel.V3_3)
                        queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[5]));
                }

                // BlankCheckAndErase gives blank check before erase, erase, and blank check. Erase
                // gives erase then blank check. EraseOnly gives only erase, and BlankCheckOnly
                // gives only blank check. Any other value adds none of these.
                int erase = Convert.ToInt32(JobBceProcessEnum);
                if (erase == (int)BlankCheckOrErase.BlankCheckAndErase) queue.Enqueue(new DriverOperation(DriverOperationType.ErfBlankCheckBeforeEraseOperation, null, enabledRegions));

                if (erase == (int)BlankCheckOrErase.BlankCheckAndErase ||
                    erase == (int)BlankCheckOrErase.Erase || erase == (int)BlankCheckOrErase.EraseOnly)
                    queue.Enqueue(new DriverOperation(DriverOperationType.ErfEraseOperation, EraseOperation));
                if (erase == (int)BlankCheckOrErase.BlankCheckAndErase ||
                    erase == (int)BlankCheckOrErase.Erase || erase == (int)BlankCheckOrErase.BlankCheckOnly)
                    queue.Enqueue(new DriverOperation(DriverOperationType.ErfBlankCheckOperation, null, enabledRegions));

                // Returning here with no enabled regions also skips the post-region steps at the
                // end, so a job without regions never queues the final status register step.
                if (enabledRegions == null || enabledRegions.Length == 0) return queue;
                // A job mode other than ProgramVerify or VerifyOnly adds no region program or
                // verify step.
                switch (opmode)
                {
                    case (int)JobProcess.ProgramVerify:
                        queue.Enqueue(new DriverOperation(DriverOperationType.ErfProgramOperation, null, enabledRegions));
                        queue.Enqueue(new DriverOperation(DriverOperationType.ErfVerifyOperation, null, enabledRegions));
                        break;
                    case (int)JobProcess.VerifyOnly:
                        queue.Enqueue(new DriverOperation(DriverOperationType.ErfVerifyOperation, null, enabledRegions));
                        break;
                }
            }
            else if (type == ExecutionFlowType.RegionSettings)
            {
                // A region-read flow runs only the ID check, unique ID read and, for large parts,
                // the 4-byte mode step before the enabled regions.
                Parameters.JobOperation = JobOperation.JobOperationRead;
                queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[0]));
                queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[1]));
                if (NumUserPages > 32768)
                    queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, PreRegionOperations[6]));

                // Unlike the job flow, a region-read flow with a null or empty region list is
                // rejected with an exception rather than returned.
                if (enabledRegions != null && enabledRegions.Length > 0)
                    queue.Enqueue(new DriverOperation(DriverOperationType.RunEnabledRegionOperation, null, enabledRegions));
                else
                    throw new ViperExceptions.ViperException(ErrorCodes.BadArguments,
                        "ConstructOperationQueue has been called without a region enabled.");
            }

            // Add post region operations
            foreach (IRun runOperation in PostRegionOperations)
            {
                // In a region-read flow, post-region steps are queued even when disabled. In any
                // other flow, only enabled ones are queued. A flow type that is neither
                // JobSettings nor RegionSettings gets only these.
                if (runOperation.Enabled || type == ExecutionFlowType.RegionSettings)
                    queue.Enqueue(new DriverOperation(DriverOperationType.PreUniqueProcessingOperation, runOperation));
            }

            return queue;
        }


        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Rebuilds the OTP Flag by Scanning the Memory Range 
            // since user can change OTP Flag after Read_From_File operation
            CheckForSecurityRegisterData(MemoryRanges);
            // The OTP flags are rebuilt from MemoryRanges before the operation lists are
            // validated.
            return
                ValidateOperations(
                    ref errors,
                    PreRegionOperations, PreRegionOperationsSet2,
                    PostRegionOperations, PostRegionOperationsSet2);
        }
        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            // The flags are reset first, so a register whose data was removed from the ranges no
            // longer keeps its bit.
            OtpDataFlags = 0x00;

            foreach (var mr in currentRange)
            {
                // Region 1 sets 0x08, region 2 sets 0x10 and region 3 sets 0x20. For example,
                // ranges in regions 1 and 3 give 0x28, and several ranges in the same region set
                // the same bit once. Ranges in the flash region, index 0, leave the flags
                // untouched.
                if (mr.MemoryRegionIndex == 1) OtpDataFlags = (byte)(OtpDataFlags | 0x08);
                if (mr.MemoryRegionIndex == 2) OtpDataFlags = (byte)(OtpDataFlags | 0x10);
                if (mr.MemoryRegionIndex == 3) OtpDataFlags = (byte)(OtpDataFlags | 0x20);
            }
            Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
        }
    }

    /// <summary>
    /// Switches the device into 4-byte address mode, sends Write Disable, then confirms the mode by
    /// reading status register 3. Init adds it at pre-region position 6, and it is queued only for
    /// parts with more than 32768 pages.
    /// </summary>
    [Serializable]
    public class AlgoAt25SFxxxxC_4ByteAddressMode : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoAt25AlgorithmSettings _parms;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Inherited from IRun.The IRun interface dictates this property
        /// but it is not utilized by the driver
        /// </summary>
        public bool Optional { get { return true; } }


        /// <summary>
        /// Inherited from IRun. This is the Name of the IRun algo when viewed
        /// in VIPER
        /// </summary>
        public string Name { get { return "Enter 4 Byte Address Mode"; } }

        /// <summary>
        /// Inherited from IRun. This marks the algo as destructive so it
        /// is excluded from ReadFromFile tests, we are assuming that it's
        /// operation will be destructive
        /// </summary>
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// Inherited from IRun. This indicates that the algo is not serial
        /// meaning when it is run it doesn't depend on another algo
        /// </summary>
        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Inherited from IRun. This indicates whether the algo is executed on the
        /// specified jobs.
        /// </summary>
        public bool Enabled { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Interface to the FPGA</param>
        /// <param name="parms">The common parameters for an SPI Flash algo</param>
        public AlgoAt25SFxxxxC_4ByteAddressMode(IAlgoFpgaV04 api,
                                AlgoAt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;
        }

        /// <summary>
        /// Run the algo.
        /// </summary>
        public void Run()
        {
            // Write Command
            SQspiCommandParameters writeCmd = new SQspiCommandParameters("Enter 4 Byte Address Mode", 0xB7, 1, 0, 0, 0, 0, 0, 5, 6, 0xFE, 0, 0xFF);

            // Any failed response ends the step with an exception, so the following commands are
            // sent only after the mode command succeeds.
            spiApiResponse response = _api.WriteCmdFifoData(writeCmd, 0, new byte[] { }, true, true);

            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.FlashFail, "Failed to Enter 4 Byte Address Mode");

            // Write Disable
            writeCmd = new SQspiCommandParameters("Write Disable", 0x04, 1, 0, 0, 0, 0, 0, 5, 6, 0xFC, 0, 0xFF);

            // This call differs from the mode command only in the fourth argument, which is false
            // here.
            response = _api.WriteCmdFifoData(writeCmd, 0, new byte[] { }, false, true);
            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.WriteFail, "Failed to Write Disable");

            // Read Status Register 3
            SQspiCommandParameters readCmd = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 0, 1, 0, 0, 0);

            _api.ReadDataFifo(readCmd, 0, 1, 1, out var readBytes);
            // Bit 0 of status register 3 must read as 1 after the mode change. For example, 0x41
            // passes and 0x40 throws.
            if ((readBytes[0] & 0x01) != 0x01)
                throw new ViperExceptions.ViperException(ErrorCodes.FlashFail, "Status Register fails to Enter 4 Byte Address Mode");
        }

        /// <summary>
        /// The remaining IRun members are stubs: Validate and Test return false, and the data
        /// accessors return null.
        /// </summary>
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
            return (null);
        }
        public byte[] PutData(byte[] dat)
        {
            return (null);
        }
        public string Get(string msg)
        {
            return (null);
        }
        public string Put(string cmd)
        {
            return (null);
        }
    }

    /// <summary>
    /// Writes one value to each of status registers 1, 2 and 3 in turn, reading each one back
    /// before moving to the next. The first failed write, failed read or mismatch throws, leaving
    /// later registers unwritten. Init uses this class only when IoVoltage is V3_3.
    /// </summary>
    [Serializable]
    public class AlgoAt25SFxxxxC_ClearStatusRegister : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoAt25AlgorithmSettings _parms;

        /// <summary>
        /// These are the values written to status registers 1 to 3. Each is compared without
        /// masking against a masked read-back, so a value with any bit outside its mask can never
        /// match.
        /// </summary>
        private byte _clearValue1;
        private byte _clearValue2;
        private byte _clearValue3;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Inherited from IRun.The IRun interface dictates this property
        /// but it is not utilized by the driver
        /// </summary>
        public bool Optional { get { return true; } }


        /// <summary>
        /// Inherited from IRun. This is the Name of the IRun algo when viewed
        /// in VIPER
        /// </summary>
        public string Name { get { return "Clear Status Registers 1-6"; } }

        /// <summary>
        /// Inherited from IRun. This marks the algo as destructive so it
        /// is excluded from ReadFromFile tests, we are assuming that it's
        /// operation will be destructive
        /// </summary>
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// Inherited from IRun. This indicates that the algo is not serial
        /// meaning when it is run it doesn't depend on another algo
        /// </summary>
        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Inherited from IRun. This indicates whether the algo is executed on the
        /// specified jobs.
        /// </summary>
        public bool Enabled { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Interface to the FPGA</param>
        /// <param name="parms">The common parameters for an SPI Flash algo</param>
        public AlgoAt25SFxxxxC_ClearStatusRegister(IAlgoFpgaV04 api,
                                AlgoAt25AlgorithmSettings parms,
                                byte clearValue1 = 0, byte clearValue2 = 0, byte clearValue3 = 0)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _clearValue3 = clearValue3;
        }

        /// <summary>
        /// Run the algo.
        /// </summary>
        public void Run()
        {
            // Write Command
            SQspiCommandParameters writeCmd1 = new SQspiCommandParameters("Write Status Register 1", 0x01, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

            // The written byte is exactly the configured value. Masking is applied only on the
            // read-back comparison.
            spiApiResponse response = _api.WriteCmdFifoData(writeCmd1, 0, new byte[] { _clearValue1 }, true, true);

            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.WriteFail, string.Format("Failed to clear Status Register 1 - Status:0x{0:X8} - {1}",
                                                                                                response.ResponseValue, response.ResponseString));

            // Read Command
            SQspiCommandParameters readCmd1 = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0);

            if (_api.ReadDataFifo(readCmd1, 0, 1, 1, out var readBytes).Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.FlashFail, "Fail to read Status Register 1");

            // Bits outside mask byte 0 are ignored. With mask 0xFC and value 0x00, a read of 0x03
            // passes and a read of 0x04 fails.
            if (_clearValue1 != (readBytes[0] & _parms.At25StatusRegisterMask[0]))
                throw new ViperExceptions.ViperException(ErrorCodes.WriteFail,
                                                         $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue1:X2} - Actual:0x{readBytes[0]:X2}");

            // Write Command
            SQspiCommandParameters writeCmd2 = new SQspiCommandParameters("Write Status Register 2", 0x31, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

            response = _api.WriteCmdFifoData(writeCmd2, 0, new byte[] { _clearValue2 }, true, true);

            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.WriteFail, string.Format("Failed to clear Status Register 2 - Status:0x{0:X8} - {1}",
                                                                                                response.ResponseValue, response.ResponseString));

            // Read Command
            SQspiCommandParameters readCmd2 = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);

            if (_api.ReadDataFifo(readCmd2, 0, 1, 1, out var readBytes2).Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.FlashFail, "Fail to read Status Register 2");

            // Bits 5-3 are cleared before the mask is applied; the help text lists these as the
            // Security Register Lock bits. With value 0x02 and mask 0x7A, a read of 0x3A becomes
            // 0x02 after 0xC7 and stays 0x02 after the mask, so it passes.
            var masked = readBytes2[0] & 0xC7;
            if (_clearValue2 != (masked & _parms.At25StatusRegisterMask[1]))
                throw new ViperExceptions.ViperException(ErrorCodes.WriteFail,
                                                         $"Status Register 2 - Bit:[7-0] - Expected:0x{_clearValue2:X2} - Actual:0x{readBytes2[0]:X2}");

            // Write Command
            SQspiCommandParameters writeCmd3 = new SQspiCommandParameters("Write Status Register 3", 0x11, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

            response = _api.WriteCmdFifoData(writeCmd3, 0, new byte[] { _clearValue3 }, true, true);

            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.WriteFail, string.Format("Failed to clear Status Register 3 - Status:0x{0:X8} - {1}",
                                                                                                response.ResponseValue, response.ResponseString));

            // Read Command
            SQspiCommandParameters readCmd3 = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 1, 1, 0, 0, 0);

            if (_api.ReadDataFifo(readCmd3, 0, 1, 1, out var readBytes3).Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.FlashFail, "Fail to read Status Register 3");

            // Bit 2 is cleared before the mask is applied. With mask 0xE3, bits 1-0 are still
            // compared. For value 0x40, a read of 0x44 becomes 0x40 and passes, while a read of
            // 0x41 fails.
            masked = readBytes3[0] & 0xFB;
            if (_clearValue3 != (masked & _parms.At25StatusRegisterMask[2]))
                throw new ViperExceptions.ViperException(ErrorCodes.WriteFail,
                                                         $"Status Register 3 - Bit:[7-0] - Expected:0x{_clearValue3:X2} - Actual:0x{readBytes3[0]:X2}");
        }

        /// <summary>
        /// As in the address mode class, Validate and Test return false and the data accessors
        /// return null.
        /// </summary>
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
            return (null);
        }
        public byte[] PutData(byte[] dat)
        {
            return (null);
        }
        public string Get(string msg)
        {
            return (null);
        }
        public string Put(string cmd)
        {
            return (null);
        }
    }
}
