// Stand-in for the programming system's driver interface (namespaces DataIO.*, ViperExceptions):
// the logger, the operation and memory-region contracts the host drives, and the driver exception.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string message) => Console.WriteLine(message);
        public void Info(string format, params object[] args) => Console.WriteLine(format, args);
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger() => new DAIOLogger();
    }
}

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }
        bool Optional { get; }
        bool Enabled { get; set; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
        string Get(string msg);
        string Put(string cmd);
    }

    /// <summary>A region operation that takes the user's data slice by slice (program, verify).</summary>
    public interface IConsumeData : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange();
    }

    public interface IConsumeDataV3 : IConsumeData
    {
        void EndRange(int[] rangeCrcs);
    }

    /// <summary>A consumer fed with one pattern repeated over the region (blank check).</summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        long RepeatLength { get; set; }
        byte[] RepeatData { get; set; }
    }

    /// <summary>A region operation that fills the slices with what it reads.</summary>
    public interface IProduceData : IOperation
    {
        long SliceSize { get; set; }
        void Read(IMultiSlice dataSlice);
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange();
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long NumberOfSlices { get; }
        long SliceSizeBytes { get; }
        Collection<IOperation> Operations { get; }
        Collection<IOperation> BlankCheckOperation { get; }
    }

    /// <summary>Consecutive slices of a region: SliceOffset is the first slice's index in the region.</summary>
    public interface IMultiSlice
    {
        long SliceOffset { get; }
        long NumberOfSlices { get; }
        long Length { get; }
        byte[] Data { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public string Name { get; }
        public MemoryRegionAttribute(string name) { Name = name; }
    }

    public enum DriverErrorCode { OperationSpecificFailure = 300 }

    public static class DriverValidationErrors
    {
        public const int OUTSIDE_RANGE = 301;
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary>A memory region of NumberOfSlices slices of SliceSizeBytes bytes, with its operations.</summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public string Name { get; }
        public long NumberOfSlices { get; }
        public long SliceSizeBytes { get; }
        public Collection<IOperation> Operations { get; } = new Collection<IOperation>();
        public Collection<IOperation> BlankCheckOperation { get; } = new Collection<IOperation>();

        public MemoryRegionV4(string name, long numberOfSlices, long sliceSize, long startAddress, byte blankValue, long sliceSizeBytes,
                              bool readOnly, long alignment, IDictionary<string, string> regionFeature)
        {
            Name = name;
            NumberOfSlices = numberOfSlices;
            SliceSizeBytes = sliceSizeBytes;
        }
    }
}

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public ErrorCodes ErrorCode { get; }
        public ViperException(ErrorCodes errorCode, string message) : base(message) { ErrorCode = errorCode; }
    }
}

// Namespaces the algorithms import and use nothing from.
namespace ViperExceptions.Extensions { internal static class NamespaceMarker { } }
namespace AlgoBase { internal static class NamespaceMarker { } }
namespace AlgoBase.Language { internal static class NamespaceMarker { } }
namespace DataIO.Viper.DriverInterface { internal static class NamespaceMarker { } }
namespace DataIO.Viper.DriverInterface.Serializable.Data { internal static class NamespaceMarker { } }
namespace DataIO.Viper.DriverInterface.XmlDriverDescription { internal static class NamespaceMarker { } }
