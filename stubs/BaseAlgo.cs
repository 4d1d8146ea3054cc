// Stand-in for the programming system's algorithm base (namespace AlgoDioBase): the properties the
// host sets and reads on a device algorithm, its operation lists and regions, the SPI settings the
// operations share, and the JSON helpers of the device-info report.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoDioBase
{
    public class BaseAlgo
    {
        public static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // Driver description
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public uint AlgoTypeVersion { get; set; }
        public uint Version { get; set; }
        public uint AlgoFlavor { get; set; }
        public string Keywords { get; set; }
        public uint DeviceId { get; set; }
        public uint DriverId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public List<int> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }

        // Device and tester settings
        public byte[] ChipId { get; set; }
        public long PageSize { get; set; }
        public long NumUserPages { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public uint DataWidth { get; set; }
        public DataMode DataMode { get; set; }
        public byte BlankState { get; set; } = 0xFF;
        public byte StatusRegisterMask { get; set; }
        public int BpBits { get; set; }
        public byte OtpDataFlags { get; set; }

        // Set by the host for each job
        public IAlgoApi FpgaApi { get; set; }
        public int DutId { get; set; }
        public object JobProcessEnum { get; set; } = 0;
        public object JobBceProcessEnum { get; set; } = 0;
        public IList<MemoryRange> MemoryRanges { get; set; } = new List<MemoryRange>();

        // Operations and regions the algorithm sets up in Init
        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }
        public FlashOperationCrc32 FlashCrc32 { get; set; }
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IMemoryRegion> MemoryRegions { get; } = new List<IMemoryRegion>();

        public virtual void Init() { }

        public virtual string CollectDeviceInfo() => "{}";

        /// <summary>Checks the operations' settings; true when any is wrong.</summary>
        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            errors ??= new Collection<DriverValidationError>();
            bool failed = false;
            foreach (IRun operation in operationLists.SelectMany(list => list))
            {
                failed |= operation.Validate(errors);
            }
            return failed;
        }

        protected uint CalculateDriverId(uint deviceId, uint version, uint algoTypeVersion, uint algoFlavor)
        {
            return (algoTypeVersion & 0xF) << 28 | (algoFlavor & 0xF) << 24 | (version & 0xF) << 20 | (deviceId & 0xFFFFF);
        }

        protected List<int> CreateAdapterListFromAdapterString(string adapterListString)
        {
            return SplitList(adapterListString).Select(int.Parse).ToList();
        }

        protected List<string> CreatePartNamesListFromPartNamesString(string partNamesString)
        {
            return SplitList(partNamesString).ToList();
        }

        private static IEnumerable<string> SplitList(string list)
        {
            return (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }

    /// <summary>The SPI settings and per-job results the operations of one algorithm share.</summary>
    public class StdSpiAlgorithmSettings
    {
        public int DutId;
        public long PageSize;
        public long OtpPageSize;
        public long NumUserPages;
        public ClockFrequency ClockSpeed;
        public uint DataWidth;
        public DataMode DataMode;
        public VoltageLevel IoVoltage;
        public int InitTimeoutMs;
        public int BusyTimeoutMs;
        public int EraseTimeoutMs;
        public byte[] ChipId;
        public byte BlankState;
        public byte StatusRegisterMask;
        public int StatusRegisterCount;
        public JobOperation JobOperation;
        public byte[] UniqueId = new byte[128];
        public byte[] StatusRegisterBeforeProgramming = new byte[6];
        public byte[] StatusRegisterAfterProgramming = new byte[6];
        public uint ProgrammedBytes;
        public string Failures = "None";
    }

    public class JsonDeviceMap
    {
        public string Site { get; }
        public string ManufacturerId { get; }
        public string DeviceId { get; }
        public string UniqueId { get; }
        public string StatusRegisterBefore { get; }
        public string StatusRegisterAfter { get; }
        public string ProgrammedBytes { get; }
        public string Failures { get; }

        public JsonDeviceMap(string site, string manufacturerId, string deviceId, string uniqueId, string statusRegisterBefore,
                             string statusRegisterAfter, string programmedBytes, string failures)
        {
            Site = site;
            ManufacturerId = manufacturerId;
            DeviceId = deviceId;
            UniqueId = uniqueId;
            StatusRegisterBefore = statusRegisterBefore;
            StatusRegisterAfter = statusRegisterAfter;
            ProgrammedBytes = programmedBytes;
            Failures = failures;
        }
    }

    public class JsonExtended { }

    public class JsonDevice
    {
        public JsonDeviceMap Device { get; }
        public JsonExtended Extended { get; }
        public JsonDevice(JsonDeviceMap device, JsonExtended extended) { Device = device; Extended = extended; }
    }

    public class TypeWrapper<T>
    {
        public T Value { get; }
        public TypeWrapper(T value) { Value = value; }
    }

    public class Attributes { }

    public class CommonJsonObject<T1, T2>
    {
        public T1 Data { get; }
        public T2 Attributes { get; }
        public CommonJsonObject(T1 data, T2 attributes) { Data = data; Attributes = attributes; }
    }
}
