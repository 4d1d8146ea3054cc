using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Newtonsoft.Json;


namespace AlgoAdeAt25.AlgoAt25XE512C
{
    /// <summary>
    /// Device algorithm for the listed parts. The constructor sets fixed device properties, Init
    /// builds regions and operations from them, and ConstructOperationQueue orders those operations
    /// for each job.
    /// </summary>
    public class AlgoAt25XE512C : AlgoAt25
    {
            #region User Regions

            // User modifiable regions (Common usage):
            //
            // - constructor
            // - Init()
            // - Event overrides

            public AlgoAt25SecurityRegisterOtp SecurityRegister;

            /// <summary>
            /// Set in the constructor from the memory size. It selects the footnotes, the status
            /// register mask, the page program command and the erase operation.
            /// </summary>
            public bool DeviceIs2MbitsOrGreater;

            /// <summary>
            /// At25 support.
            /// </summary>
            public AlgoAt25XE512C() : base()
            {
                  //-----------------First Part: Definition of  Algorithm -----------------//
                  
                  // Mandatory parameters

                  // Algorithm name: (mandatory) also sets the device menu name of DriverParam if it is empty
                  Name = "Adesto support";
                  DriverFeature     = "Standard Support"; 
                  Keywords          = "Serial Flash Memory";
                  
                  // Algorithm versioning: (mandatory)
                  Manufacturer      = ManufacturerList.Adesto;
                  ReleaseStatus     = DriverReleaseStatus.eDriverBetaRelease;
                  AlgoTypeVersion   = 1;
                  Version           = 0;
                  AlgoFlavor        = 0;
                  // DeviceId, Version, AlgoTypeVersion and AlgoFlavor feed CalculateDriverId
                  // below. All four must be assigned before that call, and changing any of them
                  // changes DriverId.
                  DeviceId          = 0x3182;
            
                  // Add in device info such as the device part number, memory size, etc..: (mandatory adapter)
                  MemorySize        = "4-Mbit";
                  DeviceMenuName    = "AT25XE041B-SSHN";
                  PartNamesString   = "AT25XE041B-SSHN,AT25XE041B-SSUN";
                  DevicePackage     = "SO8";
                  // Parsed into AdapterIds in Init.
                  AdapterListString = "130102" ;

                  // Algorithm ID match must match DutInfo in the Viper
                  ChipId            = new byte[] { 0x1f, 0x44, 0x02};

                  // Add Memory Region: The following 3 properties are mandatory

                  NumUserPages      = 2048;
                  
                  DriverId          = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

                  // Tester hardware speed settings 

                  // Spi clock selection- See the following Enum type in AlgoApi.cs
                  //     Options are FREQ_5MHZ, FREQ_10MHZ, FREQ_15MHZ.., etc.
                  ClockSpeed        = ClockFrequency.FREQ_10MHZ;     //(mandatory)

                  // Voltage supply to the testing device
                  // Setting to less than 2.0V requires an interposer card or cable
                  //             
                  // Options are:
                  //     VOLT_3_3V           3.3 Volts - direct connection 
                  //     VOLT_2_5V           2.5 Volts - direct connection 
                  //     VOLT_1_8V           1.8 Volts - requires interposer or cable
                  // Note: Algorithms are responsible for powering down the adapter
                  // and raising CS to high impedance Hi-Z(4'b1010) on erase and program completion
                  // Some devices default CS to an input and the card
                  // will fight if it does not make the line hi-z.
                  IoVoltage         = VoltageLevel.VOLT_3_3V;        //(mandatory)

                  
                  // PageSize and NumUserPages must be set before DeviceIs2MbitsOrGreater is
                  // computed below.
                  PageSize          = 256;

                  
                  // These values are used to determine if the device times out, and in what period.
                  InitTimeoutMs      = 3000;
                  BusyTimeoutMs      = 500;

                  // 256 bytes x 2048 pages = 524288 bytes (0x80000). That is at least 0x40000
                  // (262144 bytes, 2 Mbit), so this is true for the current settings.
                  DeviceIs2MbitsOrGreater = PageSize * NumUserPages >= 0x40000;

                  FootNotes          = $"Register definition: ";
                  // The bits listed in each branch match the masks chosen in Init: bit 7 only
                  // (0x80) when true, bits 7 and 2 (0x84) otherwise. Register 2 lists bit 4 (0x10)
                  // in both cases.
                  if (DeviceIs2MbitsOrGreater)
                  {
                        FootNotes    += $"\r\nStatus Register 1: B7 - B0";
                        FootNotes    += $"\r\n  Bit        Name                              Settings:    ";
                        FootNotes    += $"\r\n   7         SPRL                              0: Unlocked(Default), 1: Locked";
                  }
                  else
                  {
                        FootNotes    += $"\r\nStatus Register 1: B7 - B0";
                        FootNotes    += $"\r\n  Bit        Name                              Settings:    ";
                        FootNotes    += $"\r\n   7         Block Protection Locked (BPL)     0: Unlocked(Default), 1: Locked";
                        FootNotes    += $"\r\n   2         Block Protection Bit 0  (BP0)     0: Unprotected(Default), 1: Entire memory array is protected";
                  }

                  FootNotes          += $"\r\n\r\nStatus Register 2: B7 - B0";
                  FootNotes          += $"\r\n  Bit        Name                              Settings:    ";
                  FootNotes          += $"\r\n   4         Reset Enabled (RSTE)              0: Disabled(Default), 1: Enabled";

                  // This regular expression defines the set of resources that will be allowed for the
                  // algo to use. If not present, all resources available.
                  PinResourceFilter = new string[] { "EX1 ", 
                                                    "EX9",          //-  CSB
                                                    "EX10",	        //-  DQ1/DO
                                                    "EX11&SKIP",    //-  DQ0/DI
                                                    "EX12&SKIP",    //-  SCLK
                                                    "EX18&SKIP"    // - Ground
                                                  };

                  AlgoVersioning    = new AlgoVersioning("spi_V04");
            }

            // User Modifiable Functions
            public override void Init()
            {
                  // Built from the strings set in the constructor, so Init must run after
                  // construction.
                  AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
                  PartNames  = CreatePartNamesListFromPartNamesString(PartNamesString);

                  //-----------------Second Part: Operations and Regions setup -----------------//

                  //This is how the Init code will find the apis at algorithm runtime 
                  //It is a required variable for programming/verification 
                  //
                  FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
                  
                  //Getting the instructions to use for reading/writing/erasing
                  //
                  //Only using 3 bytes for address
                  var fastReadDual        = new SQspiCommandParameters(name:"Fast Read Dual", spiCommandInstruction:0x3B,1,1,2,3, rDummyCycles: 8);
                  // Only one of these two page program commands is used, chosen by
                  // DeviceIs2MbitsOrGreater when the flash region is created.
                  var pageProgramSingle     = new SQspiCommandParameters(name:"Page Programming", spiCommandInstruction:0x02,1,1,1,3, 0, 0, 5, 6, 252, 0, 255);
                  var pageProgramDual       = new SQspiCommandParameters(name:"Page Programming Dual", spiCommandInstruction:0xA2,1,1,2,3, 0, 0, 5, 6, 252, 0, 255);

                  //Initialize spi driver parameters
                  //
                  Parameters = new AlgoAt25AlgorithmSettings(this)
                  {
                        DutId                    = DutId,
                        PageSize                 = PageSize,
                        OtpPageSize              = 64,
                        
                        //Obtain from DriverParameters
                        NumUserPages             = NumUserPages,
                        
                        ClockSpeed               = ClockSpeed,
                        DataWidth                = DataWidth,
                        DataMode                 = DataMode,
                        IoVoltage                = IoVoltage,
                        InitTimeoutMs            = InitTimeoutMs,
                        BusyTimeoutMs            = BusyTimeoutMs,
                        EraseTimeoutMs           = EraseTimeoutMs,
                        ChipId                   = ChipId,
                        
                        BlankState               = BlankState,
                        
                        At25StatusRegisterDefault= new byte[2],
                        
                        // Status Register 1: bit 7 writable, bit 2 (BP0) writable on devices smaller than 2 Mbit
                        // Status Register 2: bit 4 (RSTE) writable
                        At25StatusRegisterMask   = DeviceIs2MbitsOrGreater ? new byte[]{0x80,0x10} : new byte[]{0x84,0x10}
                  };
                  

                  //Add the FlashCRC32 region

                  Dictionary<string,string> properties = new Dictionary<string, string>();

                  // The same fastReadDual parameters fill both read slots. The write command is
                  // the dual one when DeviceIs2MbitsOrGreater is true and the single one
                  // otherwise.
                  FlashCrc32 = new FlashOperationCrc32("Flash",
                                                        NumUserPages,
                                                        properties,
                                                        //A reference to the specific Api must match DriverSpiXXXX.xml default Operation.ArgumentFromFunction
                                                        //
                                                        FpgaApiV04,
                                                        Parameters,
                                                        fastReadDual,  // Same options as IAlgoApi.ReadData(parameters)
                                                       fastReadDual,
                                                       DeviceIs2MbitsOrGreater ? pageProgramDual : pageProgramSingle // Same options as IAlgoApi.WritePage(parameters
                                                        );

                  // Must add the memory region(s) to the driver
                  MemoryRegions.Add(FlashCrc32);


                  // Read/verify OTP data.
                  var ssrReadParms = new SQspiCommandParameters(name: "Read/Verify Security Register", spiCommandInstruction: 0x77,1,1,1,3, rDummyCycles: 16);
                  var ssrWriteParms = new SQspiCommandParameters(name:"Write Information Row", spiCommandInstruction:0x9B,1,1,1,3, 0, 0, 5, 6, 252, 0, 255);
                  
                  var properties2 = new Dictionary<string,string>();
                  // One-page region using the read and write command settings defined just above.
                  SecurityRegister     = new AlgoAt25SecurityRegisterOtp("Security Register", 1, 
                                                                             properties2,
                                                                             FpgaApiV04,
                                                                             Parameters,
                                                                             ssrReadParms,
                                                                             ssrWriteParms,
                                                                             0);
                  // Regions are added flash first, then the security register.
                  MemoryRegions.Add(SecurityRegister);

                  //Add the power up and power down algo - See DriverSpiAt25XXX.xml Operation.Name="PowerUp" and Operation.Name="PowerDown"
                  //
                  PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
                  PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

                  // See: DriverSpiXXX.xml 
                  PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
                  // ConstructOperationQueue picks these by position: index 0 is the ID check, 1
                  // the unique ID read, 2 the status register clear. Changing the order of these
                  // Add calls changes which operation runs at each step.
                  PreRegionOperations.Add(new AlgoAt25XE512CReadUniqueId(FpgaApiV04, Parameters));
                  //To sanitize device - clear the status register
                  PreRegionOperations.Add(new AlgoAt25XE512CClearStatusRegister(FpgaApiV04, Parameters));
                  // Enqueued at the end of every queue as PostRegionOperations[0], so it must stay
                  // the first post-region entry.
                  PostRegionOperations.Add(new AlgoAt25XE512CStatusRegister2Bytes(FpgaApiV04, Parameters));


                  // The Erase operation
                  if (DeviceIs2MbitsOrGreater)
                  {
                        // Devices of 2 Mbit or more use the general erase, and smaller ones use
                        // the device-specific erase.
                        EraseOperation = new AlgoAt25Erase(FpgaApiV04, Parameters);
                  }
                  else
                  {
                        EraseOperation = new AlgoAt25XE512CErase(FpgaApiV04, Parameters);
                  }
                  
            }

            /// <summary>
            /// Returns the device unique ID as a JSON object.
            /// The string that is returned will be added to the result of the run in
            /// your node.
            /// </summary>
            public override string CollectDeviceInfo()
            {
                  // Parameters.UniqueId is rendered with an empty prefix and wrapped with an empty
                  // Attributes object before Json.NET serializes it.
                  var uniqueId = new TypeWrapper<string>(FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId));
                  var attributes = new Attributes();  
                  var  jsonConvertedObject = new CommonJsonObject<TypeWrapper<string>, Attributes>(uniqueId,attributes);
                  return JsonConvert.SerializeObject(jsonConvertedObject);

           }

            /// <summary>
            /// Does the actual conversion of the IRun and memory regions to DriverOperations the driver can execute.
            /// Any changes required to the ordering of the operations or the operations themselves should happen here.
            /// </summary>
            public override Queue<DriverOperation> ConstructOperationQueue(
                  ExecutionFlowType type,
                  int[] enabledRegions)
            {
                  // The queue always ends with PostRegionOperations[0]. For a flow type other than
                  // Program or Read that is its only entry, and Parameters.JobOperation keeps
                  // whatever value it already had.
                  var ret               = new Queue<DriverOperation>();
                  int iSelectOperation  = Convert.ToInt32(JobProcessEnum);

                  // JobProcessEnum 0 means program, and any other value sets JobOperationVerify.
                  // The region switch below only enqueues for 0 and 1, so other values queue no
                  // program or verify step.
                  if (type == ExecutionFlowType.Program)
                  {
                        // +-----------------------------------+
                        // | Programming, erase and/or verify  |
                        // +-----------------------------------+
                        
                        //Find if this is a program only or verify 
                        Parameters.JobOperation   = (iSelectOperation == 0) ? JobOperation.JobOperationProgram : JobOperation.JobOperationVerify;
                        
                        //This enqueue order is, Id check first then read unique.  Any operation may be changed but this default order is as follows:
                        // Order:        ID Check / Read Unique / Clear Status Register (programming only)
                        // Driver xml:   ID             / READ         /      ClearSr
                        //
                        ret.Enqueue(new DriverOperation(DriverOperationType.RunIrun,           PreRegionOperations[0]));
                        ret.Enqueue(new DriverOperation(DriverOperationType.RunIrun,           PreRegionOperations[1]));
                        // The status register is cleared only when programming, so a verify job
                        // does not clear it before the post-region check.
                        if (Parameters.JobOperation == JobOperation.JobOperationProgram)
                        {
                              ret.Enqueue(new DriverOperation(DriverOperationType.RunIrun,     PreRegionOperations[2]));
                        }

                        // Find the BCE to perform (no BCE = skip bulk erase)
                        var BceOption     = Convert.ToInt32(JobBceProcessEnum);

                        // Bulk erase operation
                        if (BceOption == 4)
                        {
                              // BceOption effects: 1 erases; 2 blank-checks; 3 erases then
                              // blank-checks; 4 bulk-erases, erases, then blank-checks. Any other
                              // value queues none of these. Bulk erase and blank check act on
                              // enabledRegions.
                              ret.Enqueue(new DriverOperation(DriverOperationType.BulkErase,   null, enabledRegions));
                        }

                        // Conditional erase operation
                        if (BceOption == 4 || BceOption == 3 || BceOption == 1)
                        {
                              ret.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                        }
                        // Write/Verify memory region operations
                        if (BceOption == 4 || BceOption == 3 || BceOption == 2)
                        {
                              ret.Enqueue( new DriverOperation(DriverOperationType.VerifyBlank,null, enabledRegions));
                        }

                        // See what regions being programmed/verified
                        if (enabledRegions != null && enabledRegions.Length > 0)
                        {
                              // 0 queues program then verify, 1 queues verify only, and other
                              // values add nothing. A null or empty enabledRegions skips this
                              // silently here, unlike the read flow.
                              switch (iSelectOperation) // Select Program/Verify option
                              {
                                    // Programming
                                    case 0:
                                          ret.Enqueue(new DriverOperation(DriverOperationType.Program,   null, enabledRegions));
                                          ret.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                                          break;
                                    case 1:
                                          // Verifying
                                          ret.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                                          break;
                              }
                        }

                  }
                  else if (type == ExecutionFlowType.Read)
                  {
                        // +-----------------------------------+
                        // |            Read memory            |
                        // +-----------------------------------+
                        Parameters.JobOperation = JobOperation.JobOperationRead;

                        // A read job with no enabled region throws instead of returning a queue.
                        if (enabledRegions != null && enabledRegions.Length > 0)
                        {
                              ret.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                        }
                        else
                        {
                              throw new ViperException(ErrorCodes.ReadGenericalfailure
                                                        , "ConstructOperationQueue has been called without a region enabled.");
                        }
                  }         

                  // Status register operation: program/verify or read, depending on the job
                  ret.Enqueue(new DriverOperation(DriverOperationType.RunIrun, 
                        PostRegionOperations[0]));

                  // Returning all operations that need to be done for this job
                  return ret;
            }


            /// <summary>
            /// Checks pre- and post-region operations in both sets. Init fills only the first set
            /// of each.
            /// </summary>
            public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                  return ValidateOperations(
                        ref errors,  
                        PreRegionOperations, PreRegionOperationsSet2,
                        PostRegionOperations, PostRegionOperationsSet2);
            }

            #endregion
        }
}
