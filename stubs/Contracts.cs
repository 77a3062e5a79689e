// Stand-in for the TechHub SDK's data contracts: telemetry, common format, diagnostic results, arguments and progress.
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Common.Enums;
using Torritix.TechHub.Metadata;
using UIEngine;

namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// Describes a datatype by its fixed GUID.
    /// </summary>
    public sealed class DatatypeMetadata(Guid datatypeGuid)
    {
        public Guid GetDatatypeGuid() => datatypeGuid;
    }
}

namespace Torritix.TechHub.Diagnostics.Metadata
{
    public static class ActivePenDiagnosticInfo
    {
        public static readonly Guid Guid = new("3c5e8a51-2f7d-4b0e-9a64-1d2c7f80b6e3");
    }
}

namespace Torritix.TechHub.TelemetryData
{
    public class ActivePenDeviceInfo
    {
        public string? DeviceInstanceId { get; set; }

        public string? Name { get; set; }

        public string? Description { get; set; }

        public string? HardwareId { get; set; }

        public string? Manufacturer { get; set; }

        public string? DriverVersion { get; set; }

        public string? DriverProvider { get; set; }

        public string? InfFileName { get; set; }

        public Timestamp? DriverDate { get; set; }

        public string? VendorId { get; set; }

        public List<string> Capability { get; } = [];
    }

    public enum ErrorCodes
    {
    }
}

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// One collected item as the host keeps it.
    /// </summary>
    public class CommodityDataCommonFormat
    {
        public string ItemId { get; init; } = string.Empty;

        public bool IsTestable { get; init; }

        public Guid DatatypeGuid { get; init; }

        public object? Info { get; init; }

        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, object info, string itemId, bool testable)
        {
            return new CommodityDataCommonFormat
            {
                ItemId = itemId,
                IsTestable = testable,
                DatatypeGuid = metadata.GetDatatypeGuid(),
                Info = info,
            };
        }
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    public enum ActivePenDiagnosticType
    {
        Full,
        Custom
    }

    public class DiagnosticResult
    {
        public int Iteration { get; set; }

        public int TotalIterations { get; set; }

        public bool Result { get; set; }

        public string ResultString { get; set; } = string.Empty;
    }

    public class ActivePenDiagnosticResult
    {
        public DatatypeMetadata Metadata { get; } = new(new Guid("9d4f2b17-6a3e-4c81-b5d0-e27a14c93f68"));

        public ActivePenDiagnosticType DiagnosticType { get; set; }

        public DiagnosticResult OverallResult { get; set; } = new();
    }
}

namespace Torritix.TechHub.Diagnostics.Common.Enums
{
    public enum ResultType
    {
        NOT_RUN,
        EXECUTING,
        PASSED,
        FAILED,
        ERROR,
        NOT_APPLICABLE
    }

    public enum DiagConsumerEnum
    {
        DEFAULT,
        HI_ONLY
    }
}

namespace Torritix.TechHub.Diagnostics.Common
{
    /// <summary>
    /// A sub-test asked for, by key.
    /// </summary>
    public record SubTestInfo(string Key);

    public class ActivePenDiagnosticArguments
    {
        public int AppProcessId { get; set; }

        public uiEngineServerInterfaces? UiEngineInterfaceProxy { get; set; }

        /// <summary>
        /// The sub-tests asked for; none means all.
        /// </summary>
        public List<SubTestInfo>? SubTests { get; set; }

        public DiagConsumerEnum DiagConsumer { get; set; }

        public ActivePenDiagnosticType GetDiagnosticType()
        {
            return SubTests?.Count > 0 ? ActivePenDiagnosticType.Custom : ActivePenDiagnosticType.Full;
        }
    }

    public class ProgressUpdate
    {
        public string? DeviceId { get; set; }

        public string? TestName { get; set; }

        public string? TestKey { get; set; }

        public int Progress { get; set; }

        public int? OverallProgress { get; set; }

        public ResultType Result { get; set; }

        public string? ResultKey { get; set; }

        public string? StatusCode { get; set; }

        public string? REKey { get; set; }

        public Timestamp? StartTime { get; set; }

        public Duration? Duration { get; set; }

        public bool IsDiagnosticCompleted { get; set; }

        public ProgressUpdate Clone()
        {
            var copy = (ProgressUpdate)MemberwiseClone();
            copy.StartTime = StartTime?.Clone();
            copy.Duration = Duration?.Clone();
            return copy;
        }
    }

    public class DiagnosticsDatatypeItem<T>(T data, string itemId, DateTimeOffset time)
    {
        public T Data { get; } = data;

        public string ItemId { get; } = itemId;

        public DateTimeOffset Time { get; } = time;
    }
}
