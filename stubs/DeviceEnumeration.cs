// Stand-in for Windows' device set-up API: reads this machine's devices from the JSON file named by TECHHUB_DEVICES,
// a map from device class GUID to that class's devices; with the variable unset the machine has no devices.
using System.Text.Json;

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public static class DeviceEnumeration
    {
        public class DeviceInformation
        {
            public string DeviceId { get; set; } = string.Empty;

            public List<string> HardwareIds { get; set; } = [];

            public string Name { get; set; } = string.Empty;

            public string Description { get; set; } = string.Empty;

            public string? Manufacturer { get; set; }

            public string? DriverVersion { get; set; }

            public string? DriverProvider { get; set; }

            public string? InfFile { get; set; }

            public DateTime DriverDate { get; set; }

            public int ProblemCode { get; set; }
        }

        /// <summary>
        /// Adds the devices of the given class to the list.
        /// </summary>
        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> devicesInfo)
        {
            string? path = Environment.GetEnvironmentVariable("TECHHUB_DEVICES");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var classes = JsonSerializer.Deserialize<Dictionary<string, List<DeviceInformation>>>(File.ReadAllText(path)) ?? [];
            foreach (var (guid, devices) in classes)
            {
                if (Guid.Parse(guid) == Guid.Parse(classGuid))
                {
                    devicesInfo.AddRange(devices);
                }
            }
        }
    }
}
