// Stand-in for the device-programming system: it loads a device algorithm from the AlgoAdeAt25
// assembly, puts the simulated chip in the socket, sets up the job, checks the settings, and runs the
// algorithm's operation queue the way the system does, region jobs included.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using static AlgoFoundation.DriverOperationType;

namespace AlgoHost
{
    public class HostRunner
    {
        private const int SlicesPerTransfer = 16;
        private enum RegionJob { CheckBeforeErase, BlankCheck, Program, Verify, Read }

        public string Algorithm { get; set; }
        public string Flow { get; set; }
        public int Process { get; set; }
        public int Bce { get; set; }
        public Dictionary<int, string> Regions { get; } = new Dictionary<int, string>();
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();
        public string ChipFile { get; set; }

        public BaseAlgo Algo { get; private set; }
        public AlgoFpgaApiv04 Chip { get; private set; }
        public string DeviceInfo { get; private set; }
        public string Failure { get; private set; }

        private readonly Dictionary<int, byte[]> _data = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, byte[]> _readBack = new Dictionary<int, byte[]>();
        private string _current;

        public static IEnumerable<Type> Algorithms()
        {
            return Assembly.Load("AlgoAdeAt25").GetTypes().Where(t => typeof(BaseAlgo).IsAssignableFrom(t)).OrderBy(t => t.Name);
        }

        /// <summary>ALGORITHM FLOW [--process 0|1] [--bce 0-4] [--region N=FILE]... [--set NAME=VALUE]... [--chip FILE]</summary>
        public static HostRunner Parse(IList<string> args)
        {
            if (args.Count < 2 || args.Count % 2 != 0)
                throw new ArgumentException("usage: ALGORITHM FLOW [--process 0|1] [--bce 0-4] [--region N=FILE]... [--set NAME=VALUE]... [--chip FILE]");
            var runner = new HostRunner { Algorithm = args[0], Flow = args[1] };
            for (int i = 2; i < args.Count; i += 2)
            {
                string value = args[i + 1];
                string[] pair = value.Split('=', 2);
                switch (args[i])
                {
                    case "--process": runner.Process = int.Parse(value); break;
                    case "--bce": runner.Bce = int.Parse(value); break;
                    case "--chip": runner.ChipFile = value; break;
                    case "--region" when pair.Length == 2: runner.Regions[int.Parse(pair[0])] = pair[1]; break;
                    case "--set" when pair.Length == 2: runner.Settings[pair[0]] = pair[1]; break;
                    default: throw new ArgumentException($"Unknown option {args[i]} {value}");
                }
            }
            return runner;
        }

        /// <summary>Runs the job; true when it passes.</summary>
        public bool Run()
        {
            Type type = Algorithms().FirstOrDefault(t => t.Name == Algorithm) ?? throw new ArgumentException($"Unknown algorithm {Algorithm}");
            ExecutionFlowType flow = Enum.Parse<ExecutionFlowType>(Flow);
            Algo = (BaseAlgo)Activator.CreateInstance(type);
            foreach (var (index, file) in Regions)
                _data[index] = File.Exists(file) ? File.ReadAllBytes(file) : null;

            Chip = ChipFile != null && File.Exists(ChipFile) ? AlgoFpgaApiv04.Load(ChipFile) : new AlgoFpgaApiv04(Algo.ChipId, Algo.NumUserPages * Algo.PageSize);
            Algo.FpgaApi = Chip;
            Algo.DutId = 1;
            Algo.JobProcessEnum = Process;
            Algo.JobBceProcessEnum = Bce;
            Algo.MemoryRanges = _data.Where(d => d.Value != null).Select(d => new MemoryRange { MemoryRegionIndex = d.Key, ByteLength = d.Value.Length }).ToList();
            Algo.Init();
            foreach (var (index, data) in _data)
            {
                if (index < 0 || index >= Algo.MemoryRegions.Count)
                    throw new ArgumentException($"{Algorithm} has no region {index}");
                IMemoryRegion region = Algo.MemoryRegions[index];
                if (data?.Length > region.NumberOfSlices * region.SliceSizeBytes)
                    throw new ArgumentException($"{Regions[index]} is larger than {region.Name}");
            }
            ApplySettings();

            var errors = new Collection<DriverValidationError>();
            if (Algo.Validate(ref errors))
            {
                Failure = "Settings refused: " + string.Join("; ", errors.Select(e => e.Message.Trim()));
                Console.WriteLine("FAIL " + Failure);
                return false;
            }

            try
            {
                _current = "ConstructOperationQueue";
                Queue<DriverOperation> queue = ((IDriverOperationQueue)Algo).ConstructOperationQueue(flow, Regions.Keys.ToArray());
                RunOperation(Algo.PowerUp);
                foreach (DriverOperation step in queue)
                {
                    if (step.Operation != null)
                        RunOperation((IRun)step.Operation);
                    else
                        foreach (int index in step.EnabledRegions)
                            RunRegion(JobOf(step.Type), index);
                }
            }
            catch (Exception e)
            {
                Failure = $"{_current}: {e.Message}";
            }
            finally
            {
                Algo.PowerDown.Run();
            }

            DeviceInfo = Algo.CollectDeviceInfo();
            Console.WriteLine("Device info: " + DeviceInfo);
            foreach (IRun operation in Algo.PreRegionOperations.Concat(Algo.PostRegionOperations))
                foreach (PropertyInfo property in ConfigurableProperties(operation))
                    Console.WriteLine($"{operation.GetType().Name}.{property.Name} = {Show(property.GetValue(operation))}");
            foreach (var (index, data) in _readBack)
                File.WriteAllBytes(Regions[index], data);
            if (ChipFile != null)
                Chip.Save(ChipFile);
            Console.WriteLine(Failure == null ? "PASS" : "FAIL " + Failure);
            return Failure == null;
        }

        private void RunOperation(IRun operation)
        {
            _current = operation.Name;
            operation.Run();
        }

        private static RegionJob JobOf(DriverOperationType type) => type switch
        {
            VboostHold or ErfBlankCheckBeforeEraseOperation or CheckContents or CheckProtectionState or SetupRegionRange or BulkErase
                or LoadFile or EnabledRegionsBlankCheck or MassErase => RegionJob.CheckBeforeErase,
            ReadCheckPreProgramOtpValue or ErfBlankCheckOperation or BlankCheck or VerifyBlank or BlankRegionCheck or EnabledRegionsLoadVerify
                or UnlockRegs => RegionJob.BlankCheck,
            ProgramPageMode or ErfProgramOperation or DriverOperationType.Program or ReadCrc32 or CreateCrcRecord or EnabledRegionsLoad
                or ProgramRegions => RegionJob.Program,
            ErfVerifyOperation or DriverOperationType.Verify or ReadVerify or LoadRegionsCrc or EnabledRegionsVerify or LockRegs => RegionJob.Verify,
            DriverOperationType.Read or RunEnabledRegionOperation or InfoCheckPoint or VerifyRegion or EnabledRegionsShadow or VerifyRegions => RegionJob.Read,
            _ => throw new ArgumentException($"No region job for {type}")
        };

        /// <summary>Runs a region job over the user's data (rounded up to slices), or the whole region when there is none.</summary>
        private void RunRegion(RegionJob job, int index)
        {
            IMemoryRegion region = Algo.MemoryRegions[index];
            long size = region.SliceSizeBytes;
            long slices = _data[index] != null ? (_data[index].Length + size - 1) / size : region.NumberOfSlices;
            byte[] buffer = Enumerable.Repeat((byte)0xFF, (int)(slices * size)).ToArray();
            _data[index]?.CopyTo(buffer, 0);
            switch (job)
            {
                case RegionJob.CheckBeforeErase:
                    try
                    {
                        CheckBlank(region, slices);
                        Console.WriteLine($"{region.Name} is blank");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"{region.Name} is not blank: {e.Message}");
                    }
                    break;
                case RegionJob.BlankCheck:
                    CheckBlank(region, slices);
                    break;
                case RegionJob.Read:
                    foreach (IProduceData operation in region.Operations.OfType<IProduceData>().Where(o => o.Enabled))
                        Produce(operation, region, buffer);
                    _readBack[index] = buffer;
                    break;
                default:
                    bool program = job == RegionJob.Program;
                    foreach (IConsumeData operation in region.Operations.OfType<IConsumeData>().Where(o => o.Enabled && o.ModifiesDevice == program))
                        Consume(operation, region, buffer);
                    break;
            }
        }

        private void CheckBlank(IMemoryRegion region, long slices)
        {
            foreach (IRepeatDataV3 operation in region.BlankCheckOperation.OfType<IRepeatDataV3>().Where(o => o.Enabled))
            {
                byte[] pattern = Enumerable.Range(0, (int)(slices * region.SliceSizeBytes)).Select(i => operation.RepeatData[i % operation.RepeatData.Length]).ToArray();
                Consume(operation, region, pattern);
            }
        }

        private void Consume(IConsumeData operation, IMemoryRegion region, byte[] buffer)
        {
            _current = operation.Name;
            operation.BeginRange(region, 0);
            try
            {
                foreach (MultiSlice slice in Slices(buffer, region.SliceSizeBytes))
                {
                    operation.BeginWrite(slice);
                    Chip.TransferData(slice.Data);
                    operation.EndWrite(slice);
                }
            }
            finally
            {
                // A range is closed even when a slice fails, so the device leaves any mode the range entered.
                if (operation is IConsumeDataV3 withCrcs)
                    withCrcs.EndRange(Array.Empty<int>());
                else
                    operation.EndRange();
            }
        }

        private void Produce(IProduceData operation, IMemoryRegion region, byte[] buffer)
        {
            _current = operation.Name;
            operation.BeginRange(region, 0);
            foreach (MultiSlice slice in Slices(buffer, region.SliceSizeBytes))
            {
                operation.Read(slice);
                slice.Data.CopyTo(buffer, slice.SliceOffset * region.SliceSizeBytes);
            }
            operation.EndRange();
        }

        private static IEnumerable<MultiSlice> Slices(byte[] buffer, long sliceSize)
        {
            long total = buffer.Length / sliceSize;
            for (long first = 0; first < total; first += SlicesPerTransfer)
            {
                long count = Math.Min(SlicesPerTransfer, total - first);
                yield return new MultiSlice(first, count, buffer[(int)(first * sliceSize)..(int)((first + count) * sliceSize)]);
            }
        }

        private void ApplySettings()
        {
            IRun[] operations = Algo.PreRegionOperations.Concat(Algo.PostRegionOperations).ToArray();
            foreach (var (name, text) in Settings)
            {
                var targets = operations.SelectMany(o => ConfigurableProperties(o).Where(p => p.Name == name).Select(p => (o, p))).ToList();
                if (targets.Count == 0)
                    throw new ArgumentException($"{Algorithm} has no setting {name}");
                foreach (var (operation, property) in targets)
                {
                    Type t = property.PropertyType;
                    property.SetValue(operation, t.IsEnum ? Enum.Parse(t, text)
                        : text.StartsWith("0x") ? Convert.ChangeType(Convert.ToUInt64(text[2..], 16), t) : Convert.ChangeType(text, t));
                }
            }
        }

        private static IEnumerable<PropertyInfo> ConfigurableProperties(object operation)
        {
            return operation.GetType().GetProperties().Where(p => p.GetCustomAttribute<ConfigurableAttribute>() != null);
        }

        private static string Show(object value) => value is byte b ? $"0x{b:X2}" : value.ToString();

        private sealed record MultiSlice(long SliceOffset, long NumberOfSlices, byte[] Data) : IMultiSlice
        {
            public long Length => Data.Length;
        }
    }
}
