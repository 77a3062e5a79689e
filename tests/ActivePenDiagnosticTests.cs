/*
 * Drives the active-pen plug-in the way the host does, against device lists written as JSON to a
 * temporary file whose path goes into TECHHUB_DEVICES. Standard error is redirected to a
 * StringWriter, so the plug-in's log lines can be asserted. The UI engine's answers come from a
 * StringReader, and progress updates are captured in order by Updates. xUnit builds a new instance
 * for each test, so the constructor's default single pen and Dispose's cleanup wrap every test.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.Diagnostics.Common.Enums;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.TelemetryData;
using UIEngine;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests;

/// <summary>
/// The plug-in as the host calls it, on devices written to the file named by TECHHUB_DEVICES.
/// </summary>
public class ActivePenDiagnosticTests : IDisposable
{
    /// <summary>
    /// The item id the plug-in gives device PEN1, as the CollectData test asserts: "Stylus_"
    /// followed by the device id.
    /// </summary>
    private const string PenId = "Stylus_PEN1";
    private const string PressureKey = "idiag.digitizer.test.Pressure";
    private const string EraserKey = "idiag.digitizer.test.Eraser";

    /// <summary>
    /// GetTempFileName creates an empty file right away; Dispose deletes it.
    /// </summary>
    private readonly string _devicesFile = Path.GetTempFileName();
    private readonly StringWriter _log = new();
    private readonly StringWriter _uiOutput = new();
    /// <summary>
    /// Kept so Dispose can put the real standard error back after redirecting it.
    /// </summary>
    private readonly TextWriter _standardError = Console.Error;

    public ActivePenDiagnosticTests()
    {
        // DtpLog reads Console.Error at every write, so redirecting it here captures every log
        // entry the plug-in makes during the test.
        Console.SetError(_log);
        UseDevices(Device("PEN1", "HID\\VEN_WCOM&DEV_5215&COL04", name: "Wacom Pen"));
    }

    public void Dispose()
    {
        Console.SetError(_standardError);
        // Clearing the variable makes the device stub report no devices to any later code in the
        // process.
        Environment.SetEnvironmentVariable("TECHHUB_DEVICES", null);
        File.Delete(_devicesFile);
    }

    [Fact]
    public void Host_FindsPluginByAttribute_AndConstructsIt()
    {
        var pluginType = Assembly.Load("ActivePenDiagnostic.Plugin").GetTypes().Single(type => type.IsDefined(typeof(PluginAttribute)));

        Assert.Equal("Active Pen Diagnostics Plugin", pluginType.GetCustomAttribute<PluginAttribute>()!.Name);
        Assert.NotNull(Activator.CreateInstance(pluginType, new Agent()));
        Assert.Contains("Constructed ActivePenDiagnostic", _log.ToString());
    }

    [Fact]
    public void CollectData_ReturnsEachPenWithVendorIdFromVenOrVid()
    {
        // Three cases: a VEN_ hardware id (vendor WCOM), a VID_ id (vendor 2D1F) with problem code
        // 28, and a keyboard. The assertions expect the keyboard left out and PEN2 listed but not
        // testable.
        UseDevices(
            Device("PEN1", "HID\\VEN_WCOM&DEV_5215&COL04", name: "Wacom Pen"),
            Device("PEN2", "HID\\VID_2D1F&PID_0095&COL02", description: "HID-compliant pen", problemCode: 28),
            Device("KBD1", "HID\\VID_046D&PID_C31C&MI_00", name: "HID Keyboard Device"));

        var items = new ActivePenDiagnostic(new Agent()).CollectData(CancellationToken.None);

        Assert.Equal(["Stylus_PEN1", "Stylus_PEN2"], items.Select(item => item.ItemId));
        Assert.Equal([true, false], items.Select(item => item.IsTestable));
        var infos = items.Select(item => (ActivePenDeviceInfo)item.Info!).ToList();
        Assert.Equal(["WCOM", "2D1F"], infos.Select(info => info.VendorId));
        Assert.All(infos, info => Assert.Equal(["Digitizer"], info.Capability));
    }

    [Fact]
    public void CollectData_NoPenOrFailure_ReturnsEmptyList()
    {
        UseDevices(Device("KBD1", "HID\\VID_046D&PID_C31C&MI_00", name: "HID Keyboard Device"));
        Assert.Empty(new ActivePenDiagnostic(new Agent()).CollectData(CancellationToken.None));

        // Invalid JSON makes the stub's JsonSerializer throw; the test expects an empty list and a
        // logged failure, not an exception.
        File.WriteAllText(_devicesFile, "not json");
        Assert.Empty(new ActivePenDiagnostic(new Agent()).CollectData(CancellationToken.None));
        Assert.Contains("Failure executing the ActivePen Telemetry Data Collection.", _log.ToString());
    }

    [Fact]
    public void GetItemIds_ListsTestablePensOnly()
    {
        // Both devices are pens, but problem code 28 makes PEN2 untestable, so only PEN1's id is
        // expected.
        UseDevices(
            Device("PEN1", "HID\\VEN_WCOM&DEV_5215&COL04", name: "Wacom Pen"),
            Device("PEN2", "HID\\VEN_WCOM&DEV_5215&COL05", name: "Wacom Pen", problemCode: 28));

        Assert.Equal([PenId], new ActivePenDiagnostic(new Agent()).GetItemIds(ActivePenDiagnosticInfo.Guid));
    }

    [Fact]
    public async Task RemoteSession_IsRefused_AndRunGivesNoResult()
    {
        // The remote-session stub reads /proc/<pid>/environ, so this test needs Linux; the child's
        // SSH_CONNECTION variable is what marks it as remote.
        using var remote = Process.Start(new ProcessStartInfo("sleep", "30") { Environment = { ["SSH_CONNECTION"] = "remote" } })!;
        // Process.Start can return while the child is still in exec, before its environment can be read.
        SpinWait.SpinUntil(() => File.ReadAllText($"/proc/{remote.Id}/environ").Length > 0, TimeSpan.FromSeconds(5));
        try
        {
            Assert.False(new ActivePenDiagnostic(new Agent()).IsCommodityDiagnosticsSupported(remote.Id));
            // This assertion holds only when the test process itself has no SSH_CONNECTION in its
            // environment.
            Assert.True(new ActivePenDiagnostic(new Agent()).IsCommodityDiagnosticsSupported(Environment.ProcessId));

            var arguments = Arguments("Passed");
            arguments.AppProcessId = remote.Id;
            // GetDeviceStatus sees an unsupported process, reports one NotApplicable update with
            // progress 100, and returns no devices, so there are no results.
            var (results, updates) = await RunAsync([PenId], arguments);

            Assert.Empty(results);
            Assert.Equal(ResultType.NOT_APPLICABLE, Assert.Single(updates).Result);
        }
        finally
        {
            // Kill runs in finally so the sleep child does not outlive a failed assertion; the
            // using statement only disposes the handle.
            remote.Kill();
        }
    }

    [Fact]
    public async Task Run_AllSubTests_ReportsEachStepAndFailsOnAFailedAnswer()
    {
        // Each line answers one sub-test in order. The keys Passed, Passed, Passed, Failed contain
        // a FAILED, so EvaluateOverallResult gives ("Failed", false).
        var (results, updates) = await RunAsync([PenId], Arguments("Passed\nPassed\nPassed\nFailed E1"));

        var result = Assert.Single(results);
        Assert.Equal(PenId, result.ItemId);
        Assert.Equal("Failed", result.Data.OverallResult.ResultString);
        Assert.False(result.Data.OverallResult.Result);
        // An update with Progress 100 marks a finished step; with four steps, overall progress
        // rises by 100/4 = 25 per step.
        var steps = updates.Where(update => update.Progress == 100).ToList();
        Assert.Equal(["Pressure Test", "Corner Test", "Eraser Test", "BarrelSwitch Test"], steps.Select(step => step.TestName));
        Assert.Equal([25, 50, 75, 100], steps.Select(step => step.OverallProgress));
        Assert.True(updates[^1].IsDiagnosticCompleted);
    }

    [Fact]
    public async Task Run_SubTestFilter_RunsOnlyChosenAndReportsUnknownKeyNotApplicable()
    {
        // A non-empty SubTests makes the run Custom. Only the pressure key reaches the UI engine,
        // which is why exactly one prompt line is expected.
        var (results, updates) = await RunAsync([PenId], Arguments("Passed", PressureKey, "idiag.digitizer.test.Unknown"));

        Assert.Equal("Passed", Assert.Single(results).Data.OverallResult.ResultString);
        Assert.Equal(ResultType.NOT_APPLICABLE, updates.Single(update => update.TestKey == "idiag.digitizer.test.Unknown").Result);
        Assert.Equal(["Digitizer - Functional Tests", "Pressure Test"], updates.Select(update => update.TestName).Where(name => name != "NotApplicable").Distinct());
        Assert.Single(_uiOutput.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task Run_OfflineItem_GetsNoDeviceUpdateAndNoResult()
    {
        // An id that is not among the valid ids is reported offline. NotApplicable sets
        // IsDiagnosticCompleted only when overallProgress is 100, so the expected true means the
        // no-device update carried 100.
        var (results, updates) = await RunAsync(["Stylus_GONE"], Arguments("Passed"));

        Assert.Empty(results);
        var update = Assert.Single(updates);
        Assert.Equal(("Stylus_GONE", ResultType.NOT_APPLICABLE, true), (update.DeviceId, update.Result, update.IsDiagnosticCompleted));
    }

    [Fact]
    public async Task Run_UiEngineFailure_GivesError()
    {
        // An empty answer makes ConsoleUiEngine's first ReadLine return null, so InvokeUI throws
        // EndOfStreamException; the run is expected to end in Error rather than throw.
        var (results, updates) = await RunAsync([PenId], Arguments(""));

        Assert.Equal("Error", Assert.Single(results).Data.OverallResult.ResultString);
        Assert.Equal((ResultType.ERROR, true), (updates[^1].Result, updates[^1].IsDiagnosticCompleted));
    }

    /// <summary>
    /// DeviceNotTestable maps to NOT_APPLICABLE. The expected word depends on both the sub-test and
    /// the consumer. NotApplicable is what EvaluateOverallResult gives when no key maps to failed,
    /// error or passed.
    /// </summary>
    [Theory]
    [InlineData(EraserKey, DiagConsumerEnum.DEFAULT, "Failed")]
    [InlineData(EraserKey, DiagConsumerEnum.HI_ONLY, "Passed")]
    [InlineData("idiag.digitizer.test.BarrelSwitch", DiagConsumerEnum.DEFAULT, "NotApplicable")]
    public async Task Run_DeviceNotTestable_LeftOutForOrdinaryConsumer_PassedForHiOnly(string subTestKey, DiagConsumerEnum consumer, string expected)
    {
        var arguments = Arguments("DeviceNotTestable", subTestKey);
        arguments.DiagConsumer = consumer;

        var (results, _) = await RunAsync([PenId], arguments);

        Assert.Equal(expected, Assert.Single(results).Data.OverallResult.ResultString);
    }

    /// <summary>
    /// ConsoleUiEngine takes one non-blank line per InvokeUI call, so answers separated by \n are
    /// consumed in sub-test order. Its prompts go to _uiOutput.
    /// </summary>
    private ActivePenDiagnosticArguments Arguments(string answers, params string[] subTestKeys) => new()
    {
        AppProcessId = Environment.ProcessId,
        UiEngineInterfaceProxy = new ConsoleUiEngine(new StringReader(answers), _uiOutput),
        SubTests = subTestKeys.Select(key => new SubTestInfo(key)).ToList(),
    };

    /// <summary>
    /// Unlike the host, this searches only non-public instance methods, and it builds a fresh
    /// plug-in for each run.
    /// </summary>
    private static async Task<(List<DiagnosticsDatatypeItem<ActivePenDiagnosticResult>> Results, List<ProgressUpdate> Updates)> RunAsync(
        List<string> itemIds, ActivePenDiagnosticArguments arguments)
    {
        var updates = new Updates();
        var method = typeof(ActivePenDiagnostic).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(method => method.IsDefined(typeof(DiagnosticMethodAttribute)));
        var results = await (Task<List<DiagnosticsDatatypeItem<ActivePenDiagnosticResult>>>)method.Invoke(
            new ActivePenDiagnostic(new Agent()), [itemIds, arguments, updates, CancellationToken.None])!;
        return (results, updates);
    }

    private void UseDevices(params object[] devices)
    {
        // Every device goes under this one class GUID; the stub hands a class's devices only to a
        // request whose GUID parses equal to it.
        File.WriteAllText(_devicesFile, JsonSerializer.Serialize(new Dictionary<string, object[]> { ["{745a17a0-74d3-11d0-b6fe-00a0c90f57da}"] = devices }));
        // The stub re-reads the file on each call, so rewriting it changes the devices for the
        // next call without resetting the variable.
        Environment.SetEnvironmentVariable("TECHHUB_DEVICES", _devicesFile);
    }

    /// <summary>
    /// The property names match DeviceInformation, so the stub can deserialize these objects;
    /// fields not given, such as Manufacturer, stay at their defaults.
    /// </summary>
    private static object Device(string deviceId, string hardwareId, string name = "", string description = "", int problemCode = 0) =>
        new { DeviceId = deviceId, HardwareIds = new[] { hardwareId }, Name = name, Description = description, ProblemCode = problemCode };

    private sealed class Agent : IAgent
    {
    }

    /// <summary>
    /// Report adds the update at once, on the caller's thread, unlike Progress&lt;T&gt;, which
    /// posts to a synchronization context; so the list is complete as soon as the run is awaited.
    /// </summary>
    private sealed class Updates : List<ProgressUpdate>, IProgress<ProgressUpdate>
    {
        public void Report(ProgressUpdate value) => Add(value);
    }
}
