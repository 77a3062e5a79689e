// Stand-in for the TechHub SDK's base classes of diagnostic plug-ins and their result rules.
using Torritix.TechHub.Common;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.Diagnostics.Common.Enums;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>
    /// Maps results between ResultType and the UI engine's status words, and evaluates an overall result.
    /// </summary>
    public abstract class BaseDiagnostic
    {
        public static string GetMappedResultKey(ResultType result) => result switch
        {
            ResultType.EXECUTING => "Executing",
            ResultType.PASSED => "Passed",
            ResultType.FAILED => "Failed",
            ResultType.ERROR => "Error",
            ResultType.NOT_APPLICABLE => "NotApplicable",
            _ => string.Empty,
        };

        public static ResultType GetMappedResultType(string resultKey) => resultKey switch
        {
            "Executing" => ResultType.EXECUTING,
            "Passed" => ResultType.PASSED,
            "Failed" => ResultType.FAILED,
            "NotApplicable" or "DeviceNotTestable" => ResultType.NOT_APPLICABLE,
            _ => ResultType.ERROR,
        };

        /// <summary>
        /// Failed when any failed; else Error when any erred; else Passed when any passed; else NotApplicable.
        /// </summary>
        public static (string ResultString, bool Result) EvaluateOverallResult(List<string> resultKeys)
        {
            var results = resultKeys.Select(GetMappedResultType).ToList();
            if (results.Contains(ResultType.FAILED))
            {
                return (GetMappedResultKey(ResultType.FAILED), false);
            }
            if (results.Contains(ResultType.ERROR))
            {
                return (GetMappedResultKey(ResultType.ERROR), false);
            }
            if (results.Contains(ResultType.PASSED))
            {
                return (GetMappedResultKey(ResultType.PASSED), true);
            }
            return (GetMappedResultKey(ResultType.NOT_APPLICABLE), false);
        }
    }

    /// <summary>
    /// Base class of a diagnostic plug-in: the host's calls, and the device and progress rules they share.
    /// </summary>
    public abstract class BaseDiagnosticPlugin : BaseDiagnostic
    {
        protected readonly IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new DtpLog(logId);
        }

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        public abstract bool IsCommodityDiagnosticsSupported(int processId);

        protected List<string> GetValidItemIds()
        {
            return CollectData(CancellationToken.None).Where(item => item.IsTestable).Select(item => item.ItemId).ToList();
        }

        /// <summary>
        /// Each asked item id with whether it is online; none when diagnostics are not supported for the process.
        /// </summary>
        protected List<(string itemId, bool isOnline)> GetDeviceStatus(
            Guid dataType, List<string> itemIds, IProgress<ProgressUpdate>? progress, string testName, string testKey, int appProcessId)
        {
            if (!IsCommodityDiagnosticsSupported(appProcessId))
            {
                progress?.Report(NotApplicable(testName, testKey, 100));
                return [];
            }

            var validItemIds = GetValidItemIds();
            return itemIds.Select(itemId => (itemId, validItemIds.Contains(itemId))).ToList();
        }

        protected void SendNoDeviceProgressUpdate(
            IProgress<ProgressUpdate>? progress, string testName, string testKey, string itemId, int overallProgress)
        {
            var update = NotApplicable(testName, testKey, overallProgress);
            update.DeviceId = itemId;
            progress?.Report(update);
        }

        protected void SendNotSupportedProgressUpdate(
            IProgress<ProgressUpdate>? progress, string testName, string testKey, string resultKey, string statusCode)
        {
            var update = NotApplicable(testName, testKey, null);
            update.ResultKey = resultKey;
            update.StatusCode = statusCode;
            progress?.Report(update);
        }

        private static ProgressUpdate NotApplicable(string testName, string testKey, int? overallProgress) => new()
        {
            TestName = testName,
            TestKey = testKey,
            Progress = 100,
            OverallProgress = overallProgress,
            Result = ResultType.NOT_APPLICABLE,
            ResultKey = GetMappedResultKey(ResultType.NOT_APPLICABLE),
            IsDiagnosticCompleted = overallProgress == 100,
        };
    }
}
