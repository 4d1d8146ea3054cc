using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoWinAt25;
using AlgoFoundation;
using ViperExceptions;
using Newtonsoft.Json;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using DataIO.Viper.DriverInterface.Driver;
namespace AlgoAdeAt25
{
    /// <summary>
    /// Single-part algorithm. The constructor fixes the device constants, Init builds the
    /// operations and memory regions, and ConstructOperationQueue picks operations from those lists
    /// by position for each execution flow.
    /// </summary>
    public class AlgoAt25 : BaseAlgo, IDriverOperationQueue
    {
        #region Fields
        protected Boolean FactoryQeBitEnabled;
        protected byte StatusRegister2Default;
        protected byte[] At25StatusRegisterDefault;
        protected byte[] At25StatusRegisterMask;
        #endregion

        #region Constructor
        public AlgoAt25()
        {
            //******************Algorithm Header Information********************************        
            //Algorithm Header variables for Spi       
            Name = "Adesto At25xx support";                        //Name of Algorithm   (This name will be added to DLL AlgoInfo.json.)
            DriverFeature = "Standard Support";                   //Driver features ("Standard Support","Special Support")
            ReleaseStatus = DriverReleaseStatus.Default;           //Either "Default", "Experimental" or "Released" must be set             (This Release status should be triggered to Released by QA and shouldn't be altered in FPGA code.)
            AlgoTypeVersion = 1;                                   //Algorithm Type Version                                                 (This Algorithm Version will be triggered by the Software Architect and will be incremented if changes are made to the Algorithm that can be used for all devices/flavors.  This should not be altered in FPGA code)        
            Version = 0;                                           //Algorithm Version number - Used for the Driver Id   v2                 (This number will be incremented by 1 for every new version of the algorithm for a specific Flavor that can be used for a single device/family.  This number should only increase and should never roll over to zero.)        
            AlgoFlavor = 0;                                        //Algorithm Flavor        
            Keywords = "Serial Flash Memory";                      //Keywords used for searching         
            DeviceId = 0x5EF0;                                     //Device Id
            MemorySize = "128-Mbit";                               //Device size         
            Manufacturer = ManufacturerList.Adesto;                //Manufacturer         
            DeviceMenuName = "AT25SL128A-S-E";                     //Name that shows in menu of Viper after selection          
            PartNamesString = "AT25SL128A-S-E";                    //This is the list of part names supported by this algorithm
            DevicePackage = "SO8";                                 //Device package          
            AdapterListString = "130104";                          //Sub Adapters that can work with the device and this algo separated by comma with no spaces (ie "110102, 110103").
            BpBits = 2;
            ChipId = new byte[] { 0x1F, 0x42, 0x18 };
            PageSize = 256L;
            NumUserPages = 0x10000L;
            // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor. All four
            // must be assigned above this line, or DriverId is left stale when one of them changes
            // later.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ClockSpeed = ClockFrequency.f030_00_MHZ;
            IoVoltage = VoltageLevel.iov18;
            //Timeouts
            InitTimeoutMs = 3000;  //Initialization Timeout
            BusyTimeoutMs = 500;   //Timeout for Busy bit
            FootNotes = "Register definition: ";
            // BpBits is fixed at 2 above, so only this branch runs. The mask and the footnote text
            // must describe the same bits: 0x8C is bit 7 plus bits 3-2, and 0xFC in the other
            // branch is bit 7 plus bits 6-2.
            if (BpBits == 2)
            {
                StatusRegisterMask = 0x8C;
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                             "  Bit        Name                              Settings:    \r\n" +
                             "   7         Write Protection Enable           0: Disabled(Default), 1: Enabled\r\n" +
                             "  3-2        Block Protection Bits[1:0]        See Protected Area table";
            }
            else
            {
                StatusRegisterMask = 0xFC;
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                             "  Bit        Name                              Settings:    \r\n" +
                             "   7         Write Protection Enable           0: Disabled(Default), 1: Enabled\r\n" +
                             "  6-2        Block Protection Bits[4:0]        See Protected Area table";
            }

            //--------------------------------------------------------------------------------------
            //Pin Resource Filtering for stricker hints 
            //  Specify any Pin Resources that are NOT available on all sub-adapters that may be used in conjunction with this algorithm   
            //  Entries in this list will be filtered out of the Strike Pad Config "Select Resource" combo for the corresponding algorithm
            //--------------------------------------------------------------------------------------
            PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };         // Indicate pin resource names that shoud be filtered out of the Pin Mapping Hints   
            AlgoVersioning = new AlgoVersioning("spi_V02");
        }
        public AlgoAt25AlgorithmSettings Parameters { get; set; }
        #endregion

        #region Public Methods
        public override void Init()
        {
            // Both lists are parsed from strings set in the constructor, so Init must run after
            // construction and before any queue is built.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);          // sets up adapter id list versus ade version
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The as cast yields null when FpgaApi is not an AlgoFpgaApiv04, and every operation
            // created below receives that reference.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            SQspiCommandParameters fastDread = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1u, 1u, 2u, 3, 0, 8u);
            SQspiCommandParameters fastQread = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1u, 1u, 4u, 3u, 0, 8u);
            // The expression 0xFF - 1u - 2u evaluates to 0xFC.
            SQspiCommandParameters ppQuad = new SQspiCommandParameters("Page Programming Quad", 0x33, 1u, 4u, 4u, 3u, 0u, 0u, 5u, 6u, 0xFF - 1u - 2u, 0u, 0xFF);

            // Value fields are copied into Parameters at this point, so later changes to the
            // algorithm's own fields are not seen by the operations. ChipId is shared as the same
            // array reference.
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
                StatusRegisterMask = StatusRegisterMask
            };
            IDictionary<string, string> branchConditions = new Dictionary<string, string>();
            // The branch conditions dictionary is left empty. The same dual read command fills
            // both read arguments, while writes use the quad page program.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, branchConditions, FpgaApiV04, Parameters, fastDread, fastDread, ppQuad);
            MemoryRegions.Add(FlashCrc32);
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // ConstructOperationQueue takes PreRegionOperations[0] as the ID check, [1] as the
            // status register clear and PostRegionOperations[0] by position, so the order of these
            // Add calls decides what runs.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new ClearStatusRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new StatusRegister(FpgaApiV04, Parameters, 0));
            EraseOperation = new ChipErase(FpgaApiV04, Parameters);
        }

        public override string CollectDeviceInfo()
        {
            var algoRomInfo = new
            {
                SecurityRegVersion = 1,                            //Incremented by 1 when changes are made
                OtpLockBitStatus = new { },
                OtpDataOverwrite = new { }
            };
            return JsonConvert.SerializeObject(algoRomInfo);
        }

        /// <summary>
        /// Builds the operation list for one run. Flow types other than Blank and Program get only
        /// the post-region status register operation.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, Int32[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            var process = Convert.ToInt32(JobProcessEnum);
            if (type == ExecutionFlowType.Blank)
            {
                // JobProcessEnum 0 selects Check and any other value selects Blankcheck. Only
                // Check also clears the status register before the region steps.
                Parameters.JobOperation = (process == 0) ? JobOperation.Check : JobOperation.Blankcheck;
                queue.Enqueue(new DriverOperation(DriverOperationType.OperationalQueue, PreRegionOperations[0]));
                if (Parameters.JobOperation == JobOperation.Check)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.OperationalQueue, PreRegionOperations[1]));
                }

                // JobBceProcessEnum selects the preparation steps. 4 queues all three (hold,
                // erase, pre-program check), 3 queues erase and check, 1 only the erase, 2 only
                // the check, and any other value none.
                var job = Convert.ToInt32(JobBceProcessEnum);

                //File operation
                if (job == 4)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.VboostHold, null, enabledRegions));
                }

                //Pre-Programming
                if (job == 4 || job == 3 || job == 1)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                if (job == 4 || job == 3 || job == 2)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.ReadCheckPreProgramOtpValue, null, enabledRegions));
                }

                // Region operation
                if (enabledRegions != null && enabledRegions.Length >= 1)
                {
                    // A null or empty region list skips this block without error in the Blank
                    // flow. Process 0 blank-checks and then reads, 1 only reads, and other values
                    // add no region step.
                    switch (process)
                    {
                        //Blank Check
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                            break;
                        //Verify after Erase
                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Program)
            {
                Parameters.JobOperation = JobOperation.None;

                // Unlike the Blank flow, the Program flow rejects a null or empty region list.
                if (enabledRegions != null && enabledRegions.Length >= 1)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.ProgramPageMode, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.ToolNotReady, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            // Appended for every flow type, so it always runs last.
            queue.Enqueue(new DriverOperation(DriverOperationType.OperationalQueue, PostRegionOperations[0]));

            return queue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, 
                                                  PostRegionOperations, PostRegionOperationsSet2);
        }
        #endregion
    }

    /// <summary>
    /// Settings shared by all operations of one algorithm instance. Ref points back to the owning
    /// algorithm so operations can read its fields, such as OtpDataFlags.
    /// </summary>
    public class AlgoAt25AlgorithmSettings : StdSpiAlgorithmSettings
    {
        public AlgoAt25 Ref;
        public byte[] At25StatusRegisterDefault;
        /// <summary>
        /// Indexed by status register number minus one. The clear operation reads one entry per
        /// register it clears, so the array needs at least as many entries as registers cleared.
        /// </summary>
        public byte[] At25StatusRegisterMask; // each byte use one bit only 
        public byte SecurityRegisterMask;
        public bool SecurityRegisterEraseEnabled;
        public AlgoAt25AlgorithmSettings(AlgoAt25 classRef)
        {
            Ref = classRef;
        }
    }
}
