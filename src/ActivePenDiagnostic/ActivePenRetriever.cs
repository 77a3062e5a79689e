/*
 * Finds active pen devices among the devices enumerated under one class GUID and turns them into
 * common-format telemetry records. GetStylusInfo fills a device list, keeps the entries whose name
 * or description mentions a pen, and maps each one to a StylusInfoEx holding an item id, a
 * testable flag and an ActivePenDeviceInfo. CollectData is the interface entry point: it wraps
 * GetStylusInfo, converts each stylus through CommodityDataCommonFormat.GetCommonType, and never
 * lets an exception reach its caller.
 */
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// ActivePen information
    /// </summary>
    public class StylusInfoEx
    {
        /// <summary>
        /// Formed by GetStylusInfo from the device instance id with a "Stylus_" prefix.
        /// </summary>
        public string ItemId { get; init; }

        public DateTimeOffset CollectionTime { get; init; }

        public ActivePenDeviceInfo Info { get; init; }

        /// <summary>
        /// True only when the device reported problem code zero; it becomes the testable flag of
        /// the common record.
        /// </summary>
        public bool IsTestable { get; init; }
    };

    /// <summary>
    /// ActivePen Retriever
    /// </summary>
    public class ActivePenRetriever : DebugExProperty, IActivePenRetriever
    {
        private readonly IDtpLog _log;

        /// <summary>
        /// Class GUID passed to device enumeration; only devices of this class are searched for
        /// pens.
        /// </summary>
        private const string HIDClassGuid = "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}";

        public ActivePenRetriever(IDtpLog log)
            : base(log)
        {
            this._log = log;
        }

        /// <summary>
        /// Returns null rather than an empty list when no pen device is found, so callers must
        /// check for both. Collection time is read separately for each device, so entries can
        /// differ slightly.
        /// </summary>
        public List<StylusInfoEx> GetStylusInfo()
        {
            //get device instance id using guid only
            List<DeviceEnumeration.DeviceInformation> devicesInfo = new();
            // Fills devicesInfo in place, so the list must exist before the call.
            GetAllDevInfoForClassGuid(HIDClassGuid, devicesInfo);
            var activePenInfo = GetActivePenDevices(devicesInfo);
            if (activePenInfo == null || activePenInfo.Count == 0)
            {
                return null;
            }
            // if there is the active pen, test can proceed

            List<StylusInfoEx> styluses;

            styluses = new(activePenInfo.Count);

            foreach (var activePen in activePenInfo)
            {
                var instanceId = activePen.DeviceId;
                // Only the first hardware id is used, both for the record and for the vendor
                // lookup.
                var hardwareId = activePen.HardwareIds[0];
                // VEN_ is tried before VID_. For a hardware id such as HID\VID_045E&PID_0001 the
                // first lookup fails and the second returns 045E; an id with neither prefix yields
                // an empty string.
                var vendorId = Extract(hardwareId, "VEN_", '&') ?? Extract(hardwareId, "VID_", '&') ?? string.Empty;

                // DriverDate is marked as UTC because Timestamp.FromDateTime rejects any other
                // kind; the stored clock value itself is not converted.
                styluses.Add(new StylusInfoEx
                {
                    ItemId = string.Concat("Stylus_", instanceId),

                    IsTestable = activePen.ProblemCode == 0,

                    CollectionTime = DateTimeOffset.UtcNow,

                    Info = new ActivePenDeviceInfo
                    {
                        DeviceInstanceId = instanceId,
                        Name = activePen.Name,
                        Description = "Active Pen",
                        HardwareId = hardwareId,
                        Manufacturer = activePen.Manufacturer,
                        DriverVersion = activePen.DriverVersion,
                        DriverProvider = activePen.DriverProvider,
                        InfFileName = activePen.InfFile,
                        DriverDate = Timestamp.FromDateTime(DateTime.SpecifyKind(activePen.DriverDate, DateTimeKind.Utc)),
                        VendorId = vendorId,
                        Capability = { "Digitizer" },
                    }
                });
            }

            return styluses;
        }

        /// <summary>
        /// Returns the text between the first occurrence of searchTerm and the next delimiter after
        /// it. Returns null if the term is absent or if no delimiter follows it, so a value at the
        /// very end of source is not found: VID_045E on its own gives null.
        /// </summary>
        private static string? Extract(string source, string searchTerm, char delimiter)
        {
            int index = source.IndexOf(searchTerm);

            if (index < 0)
            {
                return null;
            }

            index += searchTerm.Length;

            int endIndex = source.IndexOf(delimiter, index);

            if (endIndex >= 0)
            {
                return source[index..endIndex];
            }

            return null;
        }

        /// <summary>
        /// Keeps devices whose name or description contains "pen" in any letter case, and preserves
        /// the input order.
        /// </summary>
        private static List<DeviceInformation> GetActivePenDevices(List<DeviceInformation> devicesInfo)
        {
            //this will return int list of active pen device interface for 2-in-1
            return devicesInfo.Where(o => o.Name.Contains("pen", StringComparison.OrdinalIgnoreCase) || o.Description.Contains("pen", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Invoke driver API and transform the return status and data into TechHub common format.
        /// </summary>
        /// <returns>List of CommodityDataCommonFormat may be empty but not null</returns>
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            // Any exception, including the cancellation raised below, is logged and turned into an
            // empty list.
            try
            {
                // Cancellation is checked only once, before enumeration starts.
                cancellationToken.ThrowIfCancellationRequested();

                var styluses = GetStylusInfo();

                if (styluses == null || styluses.Count == 0)
                {
                    return [];
                }

                List<CommodityDataCommonFormat> commodityDataCommonList = new(styluses.Count);

                foreach (StylusInfoEx stylus in styluses)
                {
                    // A new result object is created only for its Metadata, which labels each
                    // common record.
                    var activePenDiagnosticResult = new ActivePenDiagnosticResult();

                    CommodityDataCommonFormat commonType = CommodityDataCommonFormat.GetCommonType(
                        activePenDiagnosticResult.Metadata,
                        stylus.Info,
                        stylus.ItemId,
                        testable: stylus.IsTestable
                        );

                    commodityDataCommonList.Add(commonType);
                }

                return commodityDataCommonList;
            }
            catch (Exception ex)
            {
                _log.Error("Failure executing the ActivePen Telemetry Data Collection.").Debug(ex);
                return [];
            }
        }
    }
}
