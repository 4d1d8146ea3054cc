using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlgoWinAt25;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Newtonsoft.Json;

namespace AlgoAdeAt25.AlgoAt25EUxxxxA
{
    /// <summary>
    /// SPI algorithm for Adesto AT25EUxxxxA device
    /// </summary>
    public class AlgoAt25EUxxxxA : AlgoAt25
    {
        #region Member Variables
        /// <summary>
        /// Memory Region for Security Register 1
        /// </summary>
        public AlgoAt25EUxxxxASecurityRegister SecurityRegister1;

        /// <summary>
        /// Memory Region for Security Register 2
        /// </summary>
        public AlgoAt25EUxxxxASecurityRegister SecurityRegister2;

        /// <summary>
        /// Memory Region for Security Register 3
        /// </summary>
        public AlgoAt25EUxxxxASecurityRegister SecurityRegister3;

        // Footnotes to display on algorithm page in DH ( Driver Browser )
        /// <summary>
        /// Algorithm Constructor.
        /// </summary>
        public AlgoAt25EUxxxxA()
        {
            // BOILER STUB
            Name = "Adesto support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";

            // BOILER STUB
            Manufacturer = ManufacturerList.Adesto;

            // BOILER STUB
            ReleaseStatus = DriverReleaseStatus.Production;

            // BOILER STUB
            AlgoTypeVersion = 1; // 1...n
            this.Version = 0; // Algo version
            AlgoFlavor = 0;

            // BOILER STUB
            DeviceId = 65927;
            MemorySize = "16-Mbit";
            DeviceMenuName = "AT25EU0161A-SSUN";
            PartNamesString = "AT25EU0161A-SSUN";
            DevicePackage = "SO8";
            AdapterListString = "130102,330102";

            // BOILER STUB
            this.ChipId = new byte[] { 0x1F, 0x16, 1 };
            // 8192 pages × 256 bytes per page = 2,097,152 bytes, which is 16 Mbit.
            this.NumUserPages = 8192; // ~16Mbit

            // The length of this array sets StatusRegisterCount and chooses the two- or
            // three-register clear and post-region operations in Init.
            this.At25StatusRegisterDefault = new byte[] { 0, 0 };
            // Mask 0xFC keeps SR1 bits 7-2 (SRP0 and block protect); 0x7A keeps SR2 bits 6, 5-3
            // and 1.
            At25StatusRegisterMask = new byte[] { 0xFC, 0x7A };

            // BOILER STUB
            this.DriverId = this.CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);
            this.ClockSpeed = ClockFrequency.SixMhz;
            this.IoVoltage = VoltageLevel.v3_3;
            this.PageSize = 256; // 256 byte page size
            this.InitTimeoutMs = 3000;
            this.BusyTimeoutMs = 500;

            this.FootNotes = "Register definition: ";
            this.FootNotes += @"
Status Register 1: S7 - S0
  Bit       Name                            Settings:    
   7        SRP0                            0: Disabled (Default), 1: Enabled
  6-2       Block Protect Size [4:0]        See Memory Protection Table

Status Register 2: S7 - S0
  Bit       Name                            Settings:    
   6        Complement Protect              0: Disabled (Default), 1: Enabled
  5-3       Security Register Lock [3:1]    0: Unlocked (Default), 1: Locked (OTP)
   1        Quad Enable                     0: Disable (Default), 1: Enable
";
            // The Status Register 3 footnote is added only for 4096 pages. With the 8192 set
            // above, it is not shown.
            if (this.NumUserPages == 4096)
            {
                this.FootNotes += @"
Status Register 3: S7 - S0
  Bit       Name                            Settings:    
  6-5       Driver Strength                 11: 100% (Default), 10: 75%, 01: 50%, 00: 25%
";
            }

            this.PinResourceFilter = new string[]
            {
                "EX1&SKIP",
                "EX9",
                "EX10",
                "EX11",
                "EX12",
                "EX18",
            };

            // AlgoVersioning included in this algorithm
            this.AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Initialize the AlgoDll.
        /// </summary>
        public override void Init()
        {
            // BOILER STUB
            this.AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
            this.PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);
            // END BOILER STUB

            FpgaApiV04 = this.FpgaApi as AlgoFpgaApiv04;

            // Default SPI command parameters for Read and Write
            // Dual Fast Read
            SQspiCommandParameters pDualRead = new SQspiCommandParameters(
                "Fast Read Dual",
                0x3B, // 00111011b
                CmdMode.Single,
                AddrMode.Single,
                DataMode.Dual,
                3,
                0,
                8  // 1 dummy byte
                );

            // Quad Fast Read
            SQspiCommandParameters pQuadRead = new SQspiCommandParameters(
                "Fast Read Quad",
                0x6B, // 01101011b
                CmdMode.Single,
                AddrMode.Single,
                DataMode.Quad,
                3,
                0,
                8  // 1 dummy byte
                );

            // Quad Page Program
            SQspiCommandParameters pQuadProgram = new SQspiCommandParameters(
                "Page Programming Quad",
                0x32, // 00110010b
                CmdMode.Single,
                AddrMode.Single,
                DataMode.Quad,
                3,
                0,
                0,
                0x5,
                0x6,
                0xFC,
                0x0,
                0xFF
                );

            // Every operation below receives this same settings object, so the unique ID and
            // status values they store are what CollectDeviceInfo later reads.
            Parameters = new AlgoAt25AlgorithmSettings(this)
            {
                DutId = this.DutId,
                PageSize = this.PageSize, // Flash page size.
                OtpPageSize = 256, // OTP page size.
                NumUserPages = this.NumUserPages,
                ClockSpeed = this.ClockSpeed, // Fpga clock speed - Setting to low default
                DataWidth = this.DataWidth,
                DataMode = this.DataMode,
                IoVoltage = this.IoVoltage,
                InitTimeoutMs = this.InitTimeoutMs,
                BusyTimeoutMs = this.BusyTimeoutMs, // Status register polling timeout.
                EraseTimeoutMs = this.EraseTimeoutMs,
                ChipId = this.ChipId,
                BlankState = this.BlankState,
                At25StatusRegisterDefault = At25StatusRegisterDefault,
                At25StatusRegisterMask = At25StatusRegisterMask,
                SecurityRegisterEraseEnabled = true,
                StatusRegisterCount = At25StatusRegisterDefault.Length,
            };


            var qspiFlashProperties = new Dictionary<string, string>
            {
                
            };
            
            // The data region includes CRC-32 verification.
            this.FlashCrc32 = new FlashOperationCrc32(
                "Flash",
                this.NumUserPages,
                qspiFlashProperties,
                this.FpgaApiV04,
                this.Parameters,
                pDualRead,
                pQuadRead,
                pQuadProgram);

            // Flash is added before the security registers, which matches the region indices
            // tested in CheckForSecurityRegisterData.
            this.MemoryRegions.Add(this.FlashCrc32);


            var securityRegisterProperties = new Dictionary<string, string>
            {
               
            };

            // One read command and one write command are shared by all three security registers;
            // the three only differ in their last constructor argument.
            SQspiCommandParameters readSecurityRegister = new SQspiCommandParameters(
                "Read/Verify Security Register",
                0x48, // 01001000b
                CmdMode.Single,
                AddrMode.Single,
                DataMode.Single,
                3,
                0,
                8  // 1 dummy byte
                );

            SQspiCommandParameters informationRow = new SQspiCommandParameters(
                "Write Information Row",
                0x42, // 01000010b
                CmdMode.Single,
                AddrMode.Single,
                DataMode.Single,
                3,
                0,
                0,
                0x5,
                0x6,
                0xFC,
                0x0,
                0xFF
                );

            this.SecurityRegister1 = new AlgoAt25EUxxxxASecurityRegister(
                                                "Security Register 1",
                                                2,
                                                securityRegisterProperties,
                                                this.FpgaApiV04,
                                                this.Parameters,
                                                readSecurityRegister,
                                                informationRow,
                                                0x10);

            this.MemoryRegions.Add(this.SecurityRegister1);

            this.SecurityRegister2 = new AlgoAt25EUxxxxASecurityRegister(
                                                "Security Register 2",
                                                2,
                                                securityRegisterProperties,
                                                this.FpgaApiV04,
                                                this.Parameters,
                                                readSecurityRegister,
                                                informationRow,
                                                0x20);

            this.MemoryRegions.Add(this.SecurityRegister2);

            this.SecurityRegister3 = new AlgoAt25EUxxxxASecurityRegister(
                                                "Security Register 3",
                                                2,
                                                securityRegisterProperties,
                                                this.FpgaApiV04,
                                                this.Parameters,
                                                readSecurityRegister,
                                                informationRow,
                                                0x30);

            this.MemoryRegions.Add(this.SecurityRegister3);

            this.PowerUp = new PowerUpOperation(this.FpgaApiV04, this.Parameters);
            this.PowerDown = new PowerDownOperation(this.FpgaApiV04, this.Parameters);

            // ConstructOperationQueue picks these by position: 0 ID check, 1 unique ID, 2
            // protection check, 3 status clear, 4 status read. Inserting, removing or reordering
            // an Add here changes which operation each index runs.
            this.PreRegionOperations.Add(new IdCheckOperation(this.FpgaApiV04, this.Parameters));
            this.PreRegionOperations.Add(new AlgoAt25EUxxxxAReadUniqueId(this.FpgaApiV04, this.Parameters));
            this.PreRegionOperations.Add(new AlgoAt25CheckSecurityRegisterProtection(this.FpgaApiV04, this.Parameters));

            // The default array length picks the two- or three-register variant, both here and for
            // the post-region operation below. With { 0, 0 } the else branches are taken and no
            // Status Register 3 value is written.
            if (this.Parameters.At25StatusRegisterDefault.Length == 3)
            {
                // Bit 1 of the second value is always forced on; the footnotes list this bit as
                // Quad Enable in Status Register 2. With the two-byte default { 0, 0 } the write
                // is SR1 = 0x00 and SR2 = 0x02.
                this.PreRegionOperations.Add(new AlgoAt25EUxxxxAClearStatusRegister(
                                                this.FpgaApiV04, 
                                                this.Parameters, 
                                                this.Parameters.At25StatusRegisterDefault.Length, 
                                                this.Parameters.At25StatusRegisterDefault[0],
                                                (byte)(this.Parameters.At25StatusRegisterDefault[1] | 0x02),
                                                this.Parameters.At25StatusRegisterDefault[2])
                                            );
            }
            else
            {
                this.PreRegionOperations.Add(new AlgoAt25EUxxxxAClearStatusRegister(
                                                this.FpgaApiV04,
                                                this.Parameters,
                                                this.Parameters.At25StatusRegisterDefault.Length,
                                                this.Parameters.At25StatusRegisterDefault[0],
                                                (byte)(this.Parameters.At25StatusRegisterDefault[1] | 0x02),
                                                0)
                                            );
            }
            // This is added last, at index 4, but it is queued before indices 2 and 3 in a Job.
            this.PreRegionOperations.Add(new AlgoAt25ReadStatusRegister(this.FpgaApiV04, this.Parameters));

            if (this.Parameters.At25StatusRegisterDefault.Length == 3)
            {
                this.PostRegionOperations.Add(new AlgoAt25EUxxxxAStatusRegister3Bytes(this.FpgaApiV04, this.Parameters));
            }
            else
            {
                this.PostRegionOperations.Add(new AlgoAt25EUxxxxAStatusRegister2Bytes(this.FpgaApiV04, this.Parameters));
            }

            this.EraseOperation = new AlgoAt25Erase(this.FpgaApiV04, this.Parameters);
        }

        /// <summary>
        /// Collects the device information and returns it as a JSON string.
        /// </summary>
        /// <returns>
        /// JSON string with the device information.
        /// </returns>
        public override string CollectDeviceInfo()
        {
            //{DID} DUT ID as one byte of Hex
            //{MID} Manufacturer ID as one byte of Hex
            //{SPIID} SPI ID of the device as two bytes of Hex
            //{UID} Unique ID as 16 bytes of Hex
            //{SREG_BEFORE} Value read from Status register 0 before programming as two bytes of Hex
            //{SREG_AFTER} Value read from Status register 0 after programming as two bytes of Hex
            //{BLOG} 4 byte Byte-Al-Once programming blow count.  HEX representation of decimal number.
            //{FAILS} A string with comma separated descriptions for each failure.

            string dutId = String.Format("{0:X2}", this.DutId);
            // The manufacturer and SPI IDs come from the expected ChipId in the settings, not from
            // a value read back from the device.
            string manufacturerId = String.Format("{0:X2}", Parameters.ChipId[0]);
            string spiId = String.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2]);
            string uniqueId = this.FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            string statusRegisterBefore = this.FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming); //Buffer Before --> Register Before
            string statusRegisterAfter = this.FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming); //Buffer After --> Register After
            // ProgrammedBytes is printed as eight hex digits, e.g. 256 becomes "00000100".
            string programmedBytes = String.Format("{0:X8}", Parameters.ProgrammedBytes);

            // Three characters per byte are assumed for the hex strings. Two status registers give
            // a length of 6, and the 16-byte unique ID gives 48. A shorter string makes Substring
            // throw ArgumentOutOfRangeException.
            int length = Parameters.StatusRegisterCount * 3;

            var statusRegisters = new
            {
                DID = dutId.TrimEnd(' '),
                MID = manufacturerId.TrimEnd(' '),
                SPIID = spiId.TrimEnd(' '),
                UID = uniqueId.Substring(0, 48).TrimEnd(' '),
                SREG_BEFORE = statusRegisterBefore.Substring(0, length).TrimEnd(' '),
                SREG_AFTER = statusRegisterAfter.Substring(0, length).TrimEnd(' '),
                BLOG = programmedBytes.TrimEnd(' '),
                FAILS = Parameters.Failures.TrimEnd(' '),
            };

            // An empty anonymous object serializes as {}, so the JSON always contains this key.
            var statusRegExtraFields = new { };
            var jsonString = JsonConvert.SerializeObject(new { statusRegisters, statusRegExtraFields });
            
            Logger.Info("{0}", jsonString);

            // Results are cleared only after serializing and logging, so each device reports its
            // own values and the next one starts from zeroes and "None". The arrays are zeroed in
            // place rather than replaced.
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";

            return jsonString;
        }

        /// <summary>
        /// Construct the operations to be called by the driver
        /// </summary>
        /// <param name="type">Type of execution flow</param>
        /// <param name="enabledRegions">Enabled regions indices</param>
        /// <returns>List of operations</returns>
        /// <exception cref="ViperException">Throw if job process is invalid.</exception>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operations = new Queue<DriverOperation>();

            int process = Convert.ToInt32(this.JobProcessEnum);
            if (type == ExecutionFlowType.Job)
            {
                // Process value 0 selects WriteAndScan; every other value selects VerifyMattr.
                this.Parameters.JobOperation = process == 0 ? JobOperation.WriteAndScan : JobOperation.VerifyMattr;
                operations.Enqueue(new DriverOperation(
                        DriverOperationType.RunOperation,
                        this.PreRegionOperations[0],
                        null)
                        );
                operations.Enqueue(new DriverOperation(
                        DriverOperationType.RunOperation,
                        this.PreRegionOperations[1],
                        null)
                        );
                // The status register read (index 4) is queued before the protection check and
                // clear, so in a write job it captures the register state the device arrived with.
                operations.Enqueue(new DriverOperation(
                        DriverOperationType.RunOperation,
                        this.PreRegionOperations[4],
                        null)
                        );

                // The protection check and status clear run only in WriteAndScan. A VerifyMattr
                // job leaves the status registers untouched.
                if (this.Parameters.JobOperation == JobOperation.WriteAndScan)
                {
                    operations.Enqueue(new DriverOperation(
                                DriverOperationType.RunOperation,
                                this.PreRegionOperations[2],
                                null));
                    operations.Enqueue(new DriverOperation(
                                DriverOperationType.RunOperation,
                                this.PreRegionOperations[3],
                                null));
                }


                int bceProcess = Convert.ToInt32(this.JobBceProcessEnum);

                // Value 4 is the only one that adds the protection-state check.
                if (bceProcess == 4) //bce
                {
                    operations.Enqueue(new DriverOperation(
                                DriverOperationType.CheckProtectionState,
                                null,
                                enabledRegions));
                }

                // Values 1, 3 and 4 erase; 2 and 3 and 4 blank-check. So 4 does check, erase and
                // blank check, 3 erases then blank-checks, 1 only erases and 2 only blank-checks.
                // Any other value adds none of these.
                if (bceProcess == 4 || bceProcess == 3 || bceProcess == 1) // bce erase
                {
                    operations.Enqueue(new DriverOperation(
                                DriverOperationType.EraseMemory,
                                this.EraseOperation,
                                null));
                }

                if (bceProcess == 4 || bceProcess == 3 || bceProcess == 2) // bce blankcheck
                {
                    operations.Enqueue(new DriverOperation(
                                DriverOperationType.BlankCheck,
                                null,
                                enabledRegions));
                }

                // In a Job with no enabled regions, the region steps are skipped without error;
                // the Run flow throws instead.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {

                    switch (process)
                    {
                        // Read checks the CRC-32 before the byte-wise verify. Program adds only a
                        // verify; other process values add no region step.
                        case (int)ProcessJob.Read: // Read
                            // CRC-32 check
                            operations.Enqueue(new DriverOperation(
                                        DriverOperationType.ReadCrc32,
                                        null,
                                        enabledRegions));

                            // Verify
                            operations.Enqueue(new DriverOperation(
                                        DriverOperationType.ReadVerify,
                                        null,
                                        enabledRegions));
                            break;

                        case (int)ProcessJob.Program: // Program
                            operations.Enqueue(new DriverOperation(
                                        DriverOperationType.ReadVerify,
                                        null,
                                        enabledRegions));
                            break;
                        default:
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Run)
            {
                // A Run flow only identifies the device and reads its status register before the
                // info checkpoint. It never programs or clears.
                this.Parameters.JobOperation = JobOperation.ReadAndScan;

                operations.Enqueue(new DriverOperation(
                            DriverOperationType.RunOperation,
                            this.PreRegionOperations[0],
                            null));
                operations.Enqueue(new DriverOperation(
                            DriverOperationType.RunOperation,
                            this.PreRegionOperations[4],
                            null));

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operations.Enqueue(new DriverOperation(
                                DriverOperationType.InfoCheckPoint, 
                                null, 
                                enabledRegions)
                                );
                } 
                else 
                {
                    // A Run without an enabled region is an internal error, not an empty queue.
                    throw new ViperException(ErrorCodes.InternalDriverError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Access the security registers separately.
            foreach (var operation in this.PostRegionOperations)
            {
                // Post-region operations are queued whenever they are enabled, and always in the
                // Run flow whatever their flag.
                if (operation.Enabled || type == ExecutionFlowType.Run)
                {
                    operations.Enqueue(new DriverOperation(
                                DriverOperationType.RunOperation,
                                operation,
                                null));
                }
            }

            return operations;
        }

        /// <summary>
        /// Algorithm validation.
        /// </summary>
        /// <param name="errors">Validation errors.</param>
        /// <returns>If validation is successful.</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The OTP flags are recomputed from the current ranges before the operation sets are
            // validated.
            this.CheckForSecurityRegisterData(this.MemoryRanges);

            return this.ValidateOperations(
                                ref errors,
                                this.PreRegionOperations,
                                this.PreRegionOperationsSet2,
                                this.PostRegionOperations,
                                this.PostRegionOperationsSet2);
        }

        /// <summary>
        /// Checks memory ranges to check if OTP regions were selected and set OTP Data flag accordingly.
        /// Effects on OTP operations, such as reading and programming OTP.
        /// </summary>
        /// <param name="currentRange">Current memory range to </param>
        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            // The flags are rebuilt from zero on every call, so deselected ranges do not leave
            // bits set. Region indices 1, 2 and 3 set 0x08, 0x10 and 0x20; ranges in regions 1 and
            // 3 give 0x28, and index 0 (Flash) sets nothing.
            this.OtpDataFlags = 0;

            foreach (MemoryRange range in currentRange)
            {
                if (range.MemoryRegionIndex == 1)
                {
                    this.OtpDataFlags |= 0x08;
                }

                if (range.MemoryRegionIndex == 2)
                {
                    this.OtpDataFlags |= 0x10;
                }

                if (range.MemoryRegionIndex == 3)
                {
                    this.OtpDataFlags |= 0x20;
                }
            }

            BaseAlgo.Logger.Info(" Info Row Flag = 0x{0:X2}", this.OtpDataFlags);
        }
        #endregion
    }

    /// <summary>
    /// Class to clear any 1 of Status Register
    /// </summary>
    [Serializable]
    public class AlgoAt25EUxxxxAClearStatusRegister : IRun
    {
        /// <summary>
        /// APi Reference
        /// </summary>
        private IAlgoFpgaV04 _api;
        
        /// <summary>
        /// Algorithm Settings Reference
        /// </summary>
        private AlgoAt25AlgorithmSettings _parms;
        
        /// <summary>
        /// Value to clear for Status register 1
        /// </summary>
        private byte _clearValue1;
        
        /// <summary>
        /// Value to clear for Status register 2
        /// </summary>
        private byte _clearValue2;
        
        /// <summary>
        /// Value to clear for Status register 3
        /// </summary>
        private byte _clearValue3;

        /// <summary>
        /// Count of status registers being cleared
        /// </summary>
        private int _clearCount;

        /// <summary>
        /// Logger
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Flag to indicate if serial output should come before operation is run
        /// </summary>
        /// <value>true if you want serial output to come before running the operation</value>
        public bool Optional => true;

        /// <summary>
        /// Operation Name
        /// </summary>
        public string Name => "Clear Status Registers 1-6";

        /// <summary>
        /// Flag to indicate if an operation is just for info or if it effects the device.
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// Flag to indicate if an operation is enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Flag to indicate if the operation is to output serial data.
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Reference to Api</param>
        /// <param name="parms">Reference to Algorithm Settings</param>
        /// <param name="cnt">Status register count</param>
        /// <param name="clearValue1">Clear value 1</param>
        /// <param name="clearValue2">Clear value 2</param>
        /// <param name="clearValue3">Clear value 3</param>
        public AlgoAt25EUxxxxAClearStatusRegister(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parms, int cnt = 1, byte clearValue1 = 0, byte clearValue2 = 0, byte clearValue3 = 0)
        {
            this._api = api;
            this._parms = parms;
            Enabled = true;
            _clearCount = cnt;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _clearValue3 = clearValue3;
        }

        /// <summary>
        /// Run the operation.
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters cmdParms = new SQspiCommandParameters(
                "Write Status Register 1 and 2", 
                0x1, // 00000001b
                CmdMode.Single,
                AddrMode.Single,
                DataMode.Single,
                0, 
                0, 
                0,
                0x05,
                0x06,
                0xFFFFFFFE,
                0x0,
                0xFFFFFFFF);

            // Command 0x01 carries two data bytes, so Status Registers 1 and 2 are written in one
            // command.
            var writeResponse = _api.WriteCmdFifoData(cmdParms, 0, new byte[] { this._clearValue1, this._clearValue2 }, true, true);
            
            if (writeResponse.Fail)
            {
                throw new ViperException(
                    ErrorCodes.OperationFailed, 
                    $"Failed to clear Status Register 1 or 2 - Status:0x{writeResponse.ResponseValue:X8} - {writeResponse.ResponseString}");
            }

            // To ensure the status register1 and status register2 are cleared (All bits are 0) and
            // Validating the driver if Status register1 or Status register2 is not cleared by Clear Status Register command but other command are executed.
            // Reading the status register to confirm only "Write Operation is successful" if other command is not executed.

            SQspiCommandParameters readStatus = new SQspiCommandParameters(
                "Read Status Register 1", 
                0x5, // 00000101b
                CmdMode.Single, 
                AddrMode.Single,
                DataMode.Single, 
                0, 
                0, 
                0);
            
            // Two bytes are requested but only the first is compared.
            var readResponse1 = _api.ReadDataFifo(readStatus, 0, 1, 2, out byte[] statusRegister1);
            
            if (readResponse1.Fail)
            {
                throw new ViperException(ErrorCodes.ComFailure, "Failed to Read Status Register 1");
            }

            // Bits outside the mask are ignored, so the expected value must lie inside the mask or
            // the check can never pass. With mask 0xFC and expected 0x00, a read of 0x03 passes
            // and 0x04 fails.
            if (this._clearValue1 != (statusRegister1[0] & this._parms.At25StatusRegisterMask[0]))
            {
                throw new ViperException(
                    ErrorCodes.OperationFailed, 
                    $"Status Register 1 - Bit:[7-0] - Expected:0x{this._clearValue1:X2} - Actual:0x{statusRegister1[0]:X2}");
            }

            readStatus = new SQspiCommandParameters(
                "Read Status Register 2", 
                0x35, // 00110101b
                CmdMode.Single, 
                AddrMode.Single,
                DataMode.Single, 
                0, 
                0, 
                0);
            
            var readResponse2 = _api.ReadDataFifo(readStatus, 0, 1, 2, out byte[] statusRegister2);
            
            if (readResponse2.Fail)
            {
                throw new ViperException(ErrorCodes.ComFailure, "Failed to Read Status Register 2");
            }

            // Only bits 6 and 1 are compared, because 0b11000111 & 0x7A = 0x42. The lock bits 5-3
            // are left out so a part whose security registers are already OTP-locked still passes.
            // For example, expected 0x02 and read 0x3A gives 0x3A & 0x42 = 0x02, which passes.
            if (this._clearValue2 != (statusRegister2[0] & 0b11000111 & _parms.At25StatusRegisterMask[1]))
            {
                throw new ViperException(
                    ErrorCodes.OperationFailed, 
                    $"Status Register 2 - Bit:[7-0] - Expected:0x{this._clearValue2:X2} - Actual:0x{statusRegister2[0]:X2}");
            }

            // Check for Status Register 3
            if (this._clearCount > 2)
            {
                // Status Register 3 has its own write command and takes one data byte.
                cmdParms = new SQspiCommandParameters("Write Status Register 3", 0x11, CmdMode.Single, AddrMode.Single, DataMode.Single, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
                writeResponse = _api.WriteCmdFifoData(cmdParms, 0, new byte[] { this._clearValue3 }, true, true);
                if (writeResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.OperationFailed, $"Failed to clear Status Register 3 - Status:0x{writeResponse.ResponseValue:X8} - {writeResponse.ResponseString}");
                }

                // Read Status Register 3 and compare

                readStatus = new SQspiCommandParameters("Read Status Register 3", 0x15, CmdMode.Single, AddrMode.Single, DataMode.Single, 0, 0, 0);
                var readResponse3 = _api.ReadDataFifo(readStatus, 0, 1, 1, out byte[] statusRegister3);

                if (readResponse3.Fail)
                {
                    throw new ViperException(ErrorCodes.ComFailure, "Failed to Read Status Register 3");
                }

                if (this._clearValue3 != (statusRegister3[0] & this._parms.At25StatusRegisterMask[2]))
                {
                    throw new ViperException(ErrorCodes.OperationFailed, $"Status Register 3 - Bit:[7-0] - Expected:0x{this._clearValue3:X2} - Actual:0x{statusRegister3[0]:X2}");
                }
            }
        }

        /// <summary>
        /// Algorithm validation.
        /// </summary>
        /// <param name="errors">Validation errors.</param>
        /// <returns>If validation is successful.</returns>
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

    /// <summary>
    /// Class to read AT25EUxxxxA unique Id.
    /// </summary>
    [Serializable]
    public class AlgoAt25EUxxxxAReadUniqueId : IRun
    {
        /// <summary>
        /// Reference to CPI Api
        /// </summary>
        private IAlgoFpgaV04 _api;
        
        /// <summary>
        /// Algorithm Settings
        /// </summary>
        private AlgoAt25AlgorithmSettings _parms;

        /// <summary>
        /// Logger
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Flag to indicate if serial output should come before operation is run
        /// </summary>
        /// <value>true if you want serial output to come before running the operation</value>
        public bool Optional => true;

        /// <summary>
        /// Operation Name
        /// </summary>
        public string Name => "Read Unique ID";

        /// <summary>
        /// Flag to indicate if an operation is just for info or if it effects the device.
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// Flag to indicate if an operation is enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Flag to indicate if the operation is to output serial data.
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Reference to Api</param>
        /// <param name="parms">reference to Algorithm Settings</param>
        public AlgoAt25EUxxxxAReadUniqueId(IAlgoFpgaV04 api, AlgoAt25AlgorithmSettings parms)
        {
            this._api = api;
            this._parms = parms;
            Enabled = true;
        }

        /// <summary>
        /// Run the operation.
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters cmdParms = new SQspiCommandParameters(
                "Read Unique ID",
                0x4B, // 01001011b
                CmdMode.Single,
                AddrMode.Single,
                DataMode.Single,
                0,
                0,
                32      // 4 dummy bytes
                );

            // 32 dummy clocks (4 bytes) follow the command before the 16 ID bytes are read.
            if (this._api.ReadDataFifo(cmdParms, 0, 1, 16, out byte[] uniqueId).Fail)
            {
                throw new ViperException(ErrorCodes.ComFailure, "Failed to Read Unique ID");
            }

            // The ID is logged before the length check, so an ID of the wrong length still appears
            // in the log.
            Logger.Info("Unique ID from device: " + BitConverter.ToString(uniqueId));

            if (uniqueId.Length != 16)
            {
                throw new ViperException(ErrorCodes.FlashOperationFailed, $"Read Unique ID Error - unexpected ID length from device - {uniqueId.Length} !!!");
            }

            // A new array is assigned on each run, so the settings never share the buffer returned
            // by the read.
            this._parms.UniqueId = new byte[16];
            Array.Copy(uniqueId, 0, this._parms.UniqueId, 0, 16);
        }

        /// <summary>
        /// Algorithm validation.
        /// </summary>
        /// <param name="errors">Validation errors.</param>
        /// <returns>If validation is successful.</returns>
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
