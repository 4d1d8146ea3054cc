// Stand-in for the programming system's foundation types (namespace AlgoFoundation): error codes,
// driver description enums, the operation queue the host runs, the user's memory ranges and the
// configuration attributes the host reads.
using System;
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        AlgoInvaildOptionValue = 1, AlgoMemoryReadFailure, AlgorithmBceFail, AlgorithmFailure, BadArguments, BceConfiguration,
        BlankCheckFail, BufferEmpty, BufferFull, ClearSecurity, ComFailure, DeviceProgramFail, DeviceVerifyFail, DriverError,
        Erase, EraseFail, EraseFailed, EraseOperationFailed, FailedMemoryProgramOperation, FailedProgram, FailedToEraseDevice,
        FailedToVerifyData, FailedToWriteData, FailedVerify, FlashFail, FlashOperationFailed, ILead, InternalDriverError,
        InvalidData, InvalidResponse, MemoryErased, OneOrMoreMemoryRegionNotEnabled, OperationFailed, OptionInvalidHardwareSetup,
        PreProgramSecurityCheck, Programming, Read, ReadGenericalfailure, ReadOperationFailed, ReadUniqueIdFailed,
        SPI_InvalidReadResult, SPI_Write_Failure, SetSpiBitFailure, SpiCommandFailed, ToolNotReady, VIPER_ALGORITHM_ERROR,
        VIPER_API_ERROR, VIPER_TEST_PART_ERROR, VIPER_VERIFICATION_ERROR, Validation, VerifyFail, WriteFail, WriteOperationFailed
    }

    public enum ManufacturerList { Adesto }

    public enum DriverReleaseStatus { Default, PreAlpha, eDriverBetaRelease, Active, Standard, Release, Prod, Production }

    public class AlgoVersioning
    {
        public string Version { get; }
        public AlgoVersioning(string version) { Version = version; }
    }

    public enum ExecutionFlowType { Bce, Blank, EmergencyRamp, Execute, Job, JobSettings, Normal, Pgm, Program, Read, RegionSettings, Run, Simulate, Test, Verify }

    public enum DriverOperationType
    {
        BlankCheck, BlankRegionCheck, BulkErase, CheckContents, CheckProtectionState, CoreOperation, CreateCrcRecord, Driver,
        EnabledRegionsBlankCheck, EnabledRegionsLoad, EnabledRegionsLoadVerify, EnabledRegionsShadow, EnabledRegionsVerify, Erase,
        EraseMemory, EraseRegions, ErfBlankCheckBeforeEraseOperation, ErfBlankCheckOperation, ErfEraseOperation, ErfProgramOperation,
        ErfVerifyOperation, InfoCheckPoint, LoadFile, LoadRegionsCrc, LockRegs, MassErase, OperationRun, OperationalQueue, PostRegion,
        PreRegion, PreUniqueProcessingOperation, Program, ProgramPageMode, ProgramRegions, Read, ReadCheckPreProgramOtpValue, ReadCrc32,
        ReadVerify, Region, RegionOperation, RunEnabledRegionOperation, RunIrun, RunOperation, SetupRegionRange, StandardOperation,
        UnlockRegs, VboostHold, Verify, VerifyBlank, VerifyRegion, VerifyRegions
    }

    /// <summary>One step of a job: an operation to run, or a region job over the enabled regions.</summary>
    public class DriverOperation
    {
        public DriverOperationType Type { get; }
        public IOperation Operation { get; }
        public int[] EnabledRegions { get; }

        public DriverOperation(DriverOperationType type, IOperation operation, int[] enabledRegions = null)
        {
            Type = type;
            Operation = operation;
            EnabledRegions = enabledRegions;
        }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    /// <summary>Data the user loaded for one memory region.</summary>
    public class MemoryRange
    {
        public int MemoryRegionIndex { get; set; }
        public long ByteLength { get; set; }
    }

    public enum JobProcess { ProgramVerify = 0, VerifyOnly = 1 }
    public enum BlankCheckOrErase { EraseOnly = 1, BlankCheckOnly = 2, Erase = 3, BlankCheckAndErase = 4 }
    public enum ProcessJob { Read = 0, Program = 1 }

    public enum ConfigurationAccess { All, Custom, Enabled, Inspection_and_Manufacturing, ReadOnly, ReadWrite, Settable }
    public enum ConfigurationPresentation { DropDownEditable, Hex, Hexadecimal, IntegerHexadecimal }
    public enum Condition { Equal }

    /// <summary>Marks an operation property the user can set before a job.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public string Name { get; }
        public ConfigurationAccess Access { get; set; }
        public string Description { get; set; }
        public ConfigurationPresentation Presentation { get; set; }

        public ConfigurableAttribute(string name, ConfigurationAccess permission = ConfigurationAccess.All, string description = "",
                                     ConfigurationPresentation uiPresentation = ConfigurationPresentation.Hex)
        {
            Name = name;
            Access = permission;
            Description = description;
            Presentation = uiPresentation;
        }
    }

    /// <summary>Shows a configurable property only while another one has the given value.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public string Name { get; }
        public Condition Condition { get; }
        public object Value { get; }

        public DependentConfigurableAttribute(string name, Condition condition, object value)
        {
            Name = name;
            Condition = condition;
            Value = value;
        }
    }
}
