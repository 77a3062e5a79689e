/*
 * Runs the stylus functional tests through a UI engine proxy, one device at a time, and reports
 * per-sub-test progress and a per-device overall result. RunActivePenDiagAsync gets device
 * statuses from the base class, awaits RunTestAsync for each online device, and sends a no-device
 * update for each offline one. RunTestAsync builds the sub-test list from GetDigitizerDiagnostics,
 * optionally filters it by the caller's SubTests keys, and launches each sub-test through the
 * proxy. It then polls each sub-test's status, collects the statuses and error codes, and turns
 * them into the overall result. Overall progress is carried from device to device in the
 * lastOverallProgressReported field, and hasExceptionOccured passes an error from the catch block
 * to the finally block of the same run. Telemetry collection is handed to the retriever.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.Devices.Serial;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Helpers;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Constants;
using Torritix.TechHub.Common.Utilities.Loggers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.Diagnostics.Common.Enums;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using static Torritix.TechHub.Common.Utilities.Helpers.IDiagWrapperHelper;
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Metadata;
using DCF.Common;
using DCF.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Torritix.TechHub.Common.Utilities.Loggers.LogService;
using System.Data;
using System.Runtime.Intrinsics.Arm;
using static Torritix.TechHub.Common.Utilities.BaseClasses.BaseDiagnostic;
using Torritix.TechHub.Common.Utilities.Serializers;
using UIEngine;
using System.Buffers;
using System.Net.Http.Headers;
using Utilities;

namespace Torritix.TechHub.Plugins;

/// <summary>
/// The Plugin attribute is filled from the private constants declared below.
/// </summary>
[Plugin(
    Id,
    Name,
    Version = Version,
    Description = Description
)]
public class ActivePenDiagnostic : BaseDiagnosticPlugin
{
    private const string Id = "{f81d3477-af33-441a-863e-a6037d8c2d2b}";
    private const string Name = "Active Pen Diagnostics Plugin";
    private const string LogId = "APenDiag";
    private const string Version = "1.0.0.0";
    private const string Description = "Run active pen diagnostic test";

    internal const string IdmName = "Stylus";
    internal const string ErrorMessage = "Failure during ActivePen diagnostics";
    internal const string CollectErrorMessage = "Failure executing the ActivePen Telemetry Data Collection.";
    /// <summary>
    /// The retriever serves CollectData only; the constructor creates it with the base class
    /// logger.
    /// </summary>
    private IActivePenRetriever _retriever;
    private IDiagWrapperHelper _activePenWrapper;
    /// <summary>
    /// The wrapper helper is created on first access through LazyInitializer rather than in the
    /// constructor.
    /// </summary>
    private IDiagWrapperHelper ActivePenWrapper => LazyInitializer.EnsureInitialized(ref _activePenWrapper, () => new ActivePenDiagWrapperHelper());
    /// <summary>
    /// This is assigned from the arguments on each RunActivePenDiagAsync call; when it is null,
    /// RunTestAsync runs no sub-tests and takes its failed branch.
    /// </summary>
    UIEngine.uiEngineServerInterfaces _uiEngineInterfaceProxy;
    /// <summary>
    /// Overall progress reached by earlier devices; RunTestAsync adds the current device's share to
    /// it and stores the new value after its sub-test loop, on failure or on error.
    /// </summary>
    private int? lastOverallProgressReported = 0;
    /// <summary>
    /// Set in RunTestAsync's catch block, read in its finally block, and cleared there before the
    /// next device runs.
    /// </summary>
    private bool hasExceptionOccured;

    public ActivePenDiagnostic(IAgent agent)
        : base(LogId, ActivePenDiagnosticInfo.Guid)
    {
        _retriever = new ActivePenRetriever(_log);

        _log.Verbose("Constructed ActivePenDiagnostic");
    }
    /// <summary>
    /// The diagnosticId argument is ignored; the same valid item ids are returned for every
    /// diagnostic.
    /// </summary>
    public override List<string> GetItemIds(Guid diagnosticId)
    {
        return GetValidItemIds();
    }

    public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
    {
        return _retriever.CollectData(cancellationToken);
    }

    /// <summary>
    /// Returns false when the given process runs in a remote session, and true otherwise.
    /// </summary>
    public override bool IsCommodityDiagnosticsSupported(int ProcessID)
    {
        if(RDPHelper.IsRemoteSession(ProcessID))
        {
            _log.Verbose("Cannot run ActivePen test in Remote session");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs the tests for each device in sequence, awaiting one device before starting the next,
    /// and returns one result item per online device.
    /// </summary>
    [DiagnosticMethod]
    private async Task<List<DiagnosticsDatatypeItem<ActivePenDiagnosticResult>>> RunActivePenDiagAsync(
        List<string> itemIDs,
        ActivePenDiagnosticArguments arguments,
        IProgress<ProgressUpdate> progress,
        CancellationToken cancellationToken)
    {
        // A throwaway result instance supplies the datatype GUID that GetDeviceStatus needs for
        // the device lookup.
        Guid diagnosticResultDataType = new ActivePenDiagnosticResult().Metadata.GetDatatypeGuid();
        var devices = GetDeviceStatus(
            diagnosticResultDataType,
            itemIDs,
            progress,
            "Digitizer - Functional Tests",
            "idiag.digitizer.test",
            arguments.AppProcessId
        );

        // With no devices, an empty list is returned and this method reports no progress.
        if (!devices.Any())
        {
            return [];
        }

        int deviceIndex = 1;
        // The Any check above keeps this count nonzero, so it is safe to use as a divisor here and
        // in RunTestAsync.
        int totalDeviceCount = devices.Count();
        // Stored in a field because RunTestAsync reads the proxy from there rather than from its
        // arguments.
        _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;
        var results = new List<DiagnosticsDatatypeItem<ActivePenDiagnosticResult>>();

        foreach (var device in devices)
        {

            // This is the device's share of total progress; for example, with 3 devices the second
            // one gives (int)(200.0 / 3) = 66.
            int deviceProgress = (int)((deviceIndex * 100.0) / totalDeviceCount);

            // An offline device produces no result item, only a progress update carrying its
            // share.
            if (device.isOnline)
            {
                results.Add(new DiagnosticsDatatypeItem<ActivePenDiagnosticResult>(
                    await RunTestAsync(arguments, device.itemId, progress, deviceIndex, totalDeviceCount, cancellationToken),
                    device.itemId,
                    DateTimeOffset.UtcNow));
            }
            else
            {
                SendNoDeviceProgressUpdate(progress,
                                           "Digitizer - Functional Tests",
                                           "idiag.digitizer.test",
                                           device.itemId,
                                           deviceProgress);
            }
            // The index advances for offline devices too, so later devices keep their place in the
            // progress math.
            deviceIndex++;

        }

        return results;
    }

    /// <summary>
    /// Defines the four stylus sub-tests, each passed to the UI engine by its StylusTests value;
    /// the catch block rethrows unchanged.
    /// </summary>
    private List<DIAGNOSTIC_INFO> GetDigitizerDiagnostics()
    {
        try
        {
            return new List<DIAGNOSTIC_INFO>
            {
                new DIAGNOSTIC_INFO("Pressure Test","D1902", (int)StylusTests.Pressure,"Stylus_Pressure_D1902",true, "idiag.digitizer.test.Pressure"),
                new DIAGNOSTIC_INFO("Corner Test","D1901", (int)StylusTests.Corner,"Stylus_Corner_D1901",true, "idiag.digitizer.test.Corner"),
                new DIAGNOSTIC_INFO("Eraser Test","D1904", (int)StylusTests.Eraser,"Stylus_Eraser_D1904",true, "idiag.digitizer.test.Eraser"),
                new DIAGNOSTIC_INFO("BarrelSwitch Test","D1903", (int)StylusTests.BarrelSwitch,"Stylus_BarrelSwitch_D1903",true, "idiag.digitizer.test.BarrelSwitch")
            };

        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Runs the selected sub-tests for one device, reports progress as each one finishes, and
    /// evaluates the device result; exceptions are caught and turned into an error result.
    /// </summary>
    private async Task<ActivePenDiagnosticResult> RunTestAsync(
        ActivePenDiagnosticArguments arguments,
        string itemId,
        IProgress<ProgressUpdate> progress,
        int deviceIndex,
        int totalDeviceCount,
        CancellationToken cancellationToken)
    {

        ActivePenDiagnosticType diagnosticType = arguments.GetDiagnosticType();
        // The result starts out failed and changes only when EvaluateOverallResult overwrites it.
        ActivePenDiagnosticResult result = new ActivePenDiagnosticResult()
        {
            DiagnosticType = diagnosticType,
            OverallResult = new DiagnosticResult()
            {   Iteration = 1,
                TotalIterations = 1,
                Result = false, // Initial false. Only all device pass will result into true
                ResultString = string.Empty
            }
        };

        // Holds a snapshot of the last reported sub-test progress, restored when BarrelSwitch
        // reports DeviceNotTestable.
        ProgressUpdate tempProgressData = new ProgressUpdate();

        ProgressUpdate progressData = new ProgressUpdate()
        {
            OverallProgress = 0,
            Progress = 0,
            StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
            Result = ResultType.EXECUTING,
            ResultKey = GetMappedResultKey(ResultType.EXECUTING),
            TestName = "Digitizer - Functional Tests",
            TestKey = "idiag.digitizer.test",
            DeviceId = itemId,
        };

        // The work runs on the thread pool; if the token is already cancelled, Task.Run never
        // starts the body and the await throws.
        return await Task.Run(async () =>
        {
            try
            {
                // A clone is reported so that later changes to progressData do not alter updates
                // already handed to the receiver.
                progress?.Report(progressData.Clone());

                _log.Debug($"{nameof(ActivePenDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.Progress}% done");

                List<string> errorCodes = new List<string>();
                List<string> subTestResults = new List<string>();
                var isUploaded = false;
                // By default the expected sub-test count is the number of enum members (4); a
                // SubTests filter replaces it with the filtered count.
                int supportedSubtestCount = System.Enum.GetValues(typeof(StylusTests)).Length;
                bool isDeviceNotTestable = false;
                if (_uiEngineInterfaceProxy != null)
                {
                    int incrementer = 0;
                    var diagnostics = GetDigitizerDiagnostics();
                    // Only sub-tests whose key matches a requested key, ignoring case, are kept.
                    if (arguments.SubTests?.Count > 0)
                    {
                        diagnostics = diagnostics.Where(subtest =>
                            arguments.SubTests.Any(subtestConfig =>
                                string.Equals(subtestConfig.Key, subtest.DiagTestKey, StringComparison.OrdinalIgnoreCase))
                        ).ToList();

                        supportedSubtestCount = diagnostics.Count;
                        _log.Info($"Applied filter on the SubTests. Supported SubTests count = {supportedSubtestCount}");
                        var allDiagnostics = GetDigitizerDiagnostics();
                        string resString = "NotSupported";
                        // Each requested key with no exact match among the kept sub-tests is
                        // recorded as NotApplicable and reported as not supported; unknown keys
                        // use "NotApplicable" as their name and id.
                        foreach (var subTestInfo in arguments.SubTests)
                        {
                            // Check if any element in diagnostics does not have a matching DiagnosticKey in subTestKeys
                            if (!diagnostics.Where(s => s.DiagTestKey == subTestInfo.Key).Any())
                            {
                                var nonSupportedDiag = allDiagnostics.Where(s => s.DiagTestKey == subTestInfo.Key);
                                if (!nonSupportedDiag.Any())
                                {
                                    subTestResults.Add(GetMappedResultKey(ResultType.NOT_APPLICABLE));
                                    SendNotSupportedProgressUpdate(progress, "NotApplicable", subTestInfo.Key, resString, "NotApplicable");
                                    continue;
                                }
                                else
                                {
                                    subTestResults.Add(GetMappedResultKey(ResultType.NOT_APPLICABLE));
                                    SendNotSupportedProgressUpdate(progress, nonSupportedDiag.ElementAt(0).DiagTestName,nonSupportedDiag.ElementAt(0).DiagTestKey,resString,nonSupportedDiag.ElementAt(0).DiagId);
                                }


                            }
                        }
                    }

                    // Each pass launches one sub-test, waits for its status, updates the counters
                    // and reports progress.
                    foreach (var diagnostic in diagnostics)
                    {

                        isDeviceNotTestable = false;
                        incrementer++;
                        progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                        progressData.TestName = diagnostic.DiagTestName;
                        progressData.TestKey = diagnostic.DiagTestKey;
                        progressData.Progress = 0;
                        // These fields are reset so that values from the previous sub-test are not
                        // carried over.
                        progressData.Result = default(ResultType);
                        progressData.Duration = null;
                        progressData.StatusCode = diagnostic.DiagId;
                        progressData.REKey = diagnostic.REKey;
                        progressData.ResultKey = GetMappedResultKey(ResultType.EXECUTING);
                        // Because && binds tighter than ||, the start update is always sent for
                        // Pressure and Corner, but for Eraser and BarrelSwitch only when the
                        // consumer is HI_ONLY; otherwise it waits until their status is known.
                        if (!diagnostic.DiagTestName.Equals("Eraser Test") && !diagnostic.DiagTestName.Equals("BarrelSwitch Test") || arguments.DiagConsumer == DiagConsumerEnum.HI_ONLY)
                        {

                            //Sending progress
                            progress?.Report(progressData.Clone());
                        }

                        // Launches the sub-test in the UI engine under the Stylus name, with the
                        // enum value converted to ushort.
                        await _uiEngineInterfaceProxy.InvokeUI(IdmName, Convert.ToUInt16(diagnostic.SubTestId), "0", null, cancellationToken);

                        string execStatus = string.Empty;

                        // The status is polled once per second, and the loop ends only when the
                        // proxy returns a non-empty status.
                        do
                        {
                            await Task.Delay(TimeSpan.FromSeconds(1));
                            execStatus = await _uiEngineInterfaceProxy.GetTestStatus();
                        } while (execStatus == string.Empty);

                        if(diagnostic.DiagTestName.Equals("Eraser Test") || diagnostic.DiagTestName.Equals("BarrelSwitch Test"))
                        {
                            if (arguments.DiagConsumer == default(DiagConsumerEnum))
                            {
                                // A not-testable Eraser or BarrelSwitch is removed from both
                                // counters so it does not count toward progress. Example: with 4
                                // sub-tests and Eraser not testable, incrementer drops from 3 to 2
                                // and the count from 4 to 3.
                                if (execStatus.Equals("DeviceNotTestable"))
                                {
                                    if (incrementer > 0)
                                    {
                                        incrementer--;
                                    }
                                    if (supportedSubtestCount > 0)
                                    {
                                        supportedSubtestCount--;
                                    }
                                    if (diagnostic.DiagTestName.Equals("BarrelSwitch Test"))
                                    {
                                        // BarrelSwitch falls back to the previous sub-test's
                                        // snapshot, and the flag keeps its result and duration
                                        // from being overwritten below.
                                        isDeviceNotTestable = true;
                                        progressData=tempProgressData.Clone();

                                    }
                                    else
                                    {
                                        // A not-testable Eraser is skipped entirely and adds no
                                        // status, error codes or progress update.
                                        continue;
                                    }
                                }
                                else
                                {
                                    // A testable Eraser or BarrelSwitch sends its start update
                                    // here, after its status is known.
                                    progress?.Report(progressData.Clone());
                                }
                            }
                        }
                        if (!isDeviceNotTestable)
                        {
                            progressData.Result = GetMappedResultType(execStatus);
                            progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                        }
                        progressData.Progress = 100;
                        // The completed share of this device's sub-tests. Example: the third of 4
                        // gives 3 * 25 = 75; with 3 sub-tests, integer division gives 33 per step,
                        // so the last one reaches 99, not 100.
                        int? progressForCurrentTest = supportedSubtestCount > 0 ? incrementer * (100 / supportedSubtestCount) : 100;
                        // The share is divided across devices and added to earlier progress; for
                        // example, the first of 2 devices after all its sub-tests gives 0 + 100 /
                        // 2 = 50.
                        progressData.OverallProgress = lastOverallProgressReported + (progressForCurrentTest / totalDeviceCount);

                        // The last sub-test is marked complete when more devices follow or overall
                        // progress has reached exactly 100.
                        if (incrementer == supportedSubtestCount && (deviceIndex < totalDeviceCount ||
                            progressData.OverallProgress == 100))
                        {
                            progressData.IsDiagnosticCompleted = true;
                        }


                        // For HI_ONLY, DeviceNotTestable counts as Passed in the collected
                        // statuses, although the progress update keeps the result mapped from the
                        // original status.
                        if (execStatus.Equals("DeviceNotTestable") && arguments.DiagConsumer == DiagConsumerEnum.HI_ONLY)
                        {
                            execStatus = "Passed";


                        }

                        subTestResults.Add(execStatus);
                        #region errorcode
                        // A null list from the proxy is treated as empty.
                        errorCodes.AddRange(await _uiEngineInterfaceProxy.GetTestErrorCodes() ?? new List<string>());
                        #endregion errorcode

                        progress?.Report(progressData.Clone());

                        // The snapshot that the BarrelSwitch not-testable path restores from.
                        tempProgressData = progressData.Clone();

                        _log.Debug($"{nameof(ActivePenDiagnostic)}: Current execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                        // Set only when a sub-test reaches the end of the loop, so a run where
                        // every sub-test is skipped, or no proxy is set, takes the failed branch
                        // below.
                        isUploaded = true;
                    }

                    // Carries this device's final overall progress forward to the next device.
                    lastOverallProgressReported = progressData.OverallProgress;

                }

                if (isUploaded && subTestResults.Count != 0)
                {
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(subTestResults);
                }
                else
                {
                    // With no completed sub-test, a FAILED update is reported and progress jumps
                    // to this device's share; for example, device 1 of 2 gives 50.
                    progressData.Result = ResultType.FAILED;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    lastOverallProgressReported = (int)((deviceIndex * 1.0 / totalDeviceCount) * 100.0);

                    progressData.IsDiagnosticCompleted = true;
                    progress?.Report(progressData.Clone());
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(
                                       new List<string> { progressData.ResultKey });

                }

                return result;
            }
            catch (Exception ex)
            {
                // On an exception, the result is evaluated from ERROR alone, and the finally block
                // reports the final error update.
                progressData.Result = ResultType.ERROR;
                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                lastOverallProgressReported = (int)((deviceIndex * 1.0 / totalDeviceCount) * 100.0);
                hasExceptionOccured = true;
                (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(
                                    new List<string> { progressData.ResultKey });
                _log.Error(ErrorMessage);
                _log.Debug($"The ActivePen diagnostic failed: {ex.Message}");
                _log.Debug(ex, $"The ActivePen diagnostic failed: {ex.Message}");

                return result;
            }
            finally
            {
                // On the last device, overall progress is raised to 100 when rounding left it
                // short, such as the 99 from three sub-tests.
                if (deviceIndex == totalDeviceCount 
                    && !(progressData.OverallProgress == 100)
                    && !hasExceptionOccured)
                {
                    progressData.IsDiagnosticCompleted = true;
                    progressData.OverallProgress = 100;
                    progress?.Report(progressData.Clone());
                }

                // Sends a completed ERROR update at the progress saved in the catch block.
                if(hasExceptionOccured)
                {
                    progressData.OverallProgress = lastOverallProgressReported;
                    progressData.Result = ResultType.ERROR;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    progressData.IsDiagnosticCompleted = true;
                    progress?.Report(progressData.Clone());
                }

                // Cleared so an error on one device does not mark the next device's run as failed.
                hasExceptionOccured = false;

                _log.Info($"{nameof(ActivePenDiagnostic)}: " +
                    $"Completed execution of {nameof(RunTestAsync)}: " +
                    $"{progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Values start at 1 and are the sub-test ids sent to the UI engine; the number of members sets
    /// the default expected sub-test count.
    /// </summary>
    private enum StylusTests
    {
        Pressure=1,
        Corner,
        Eraser,
        BarrelSwitch
    }
} 
