// Does the TechHub host's part: loads the active-pen plug-in, then collects, lists and tests the pens.
// Usage: dotnet run --project example/ActivePenHost -- [sub-test keys]
using System.Reflection;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.TelemetryData;
using UIEngine;

// Single throws unless exactly one type in the assembly carries PluginAttribute, so the host finds
// the plug-in by its attribute rather than by a type name.
var pluginType = Assembly.Load("ActivePenDiagnostic.Plugin").GetTypes().Single(type => type.IsDefined(typeof(PluginAttribute)));
var plugin = pluginType.GetCustomAttribute<PluginAttribute>()!;
Console.WriteLine($"Plug-in: {plugin.Name} {plugin.Version}");
// CreateInstance needs a constructor that takes one argument a HostAgent can be passed to, and the
// cast assumes the plug-in derives from BaseDiagnosticPlugin; otherwise either step throws.
var diagnostic = (BaseDiagnosticPlugin)Activator.CreateInstance(pluginType, new HostAgent())!;

foreach (var item in diagnostic.CollectData(CancellationToken.None))
{
    // Info is typed as object, so this cast assumes every collected item carries an
    // ActivePenDeviceInfo.
    var info = (ActivePenDeviceInfo)item.Info!;
    Console.WriteLine($"Pen {item.ItemId}: testable {item.IsTestable}, {info.Name}, vendor {info.VendorId}, {info.Manufacturer}, driver {info.DriverVersion}");
}

// The ids listed here are the same list the diagnostic run below is asked to test.
var itemIds = diagnostic.GetItemIds(ActivePenDiagnosticInfo.Guid);
Console.WriteLine($"Item ids: {string.Join(", ", itemIds)}");

// With no command-line keys, SubTests is an empty list, so GetDiagnosticType gives Full; any key
// gives Custom.
var arguments = new ActivePenDiagnosticArguments
{
    AppProcessId = Environment.ProcessId,
    UiEngineInterfaceProxy = new ConsoleUiEngine(Console.In, Console.Out),
    SubTests = args.Select(key => new SubTestInfo(key)).ToList(),
};
// The diagnostic method is not a member of BaseDiagnosticPlugin, so it is found by its attribute,
// with non-public methods included; Single needs exactly one such method.
var method = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    .Single(method => method.IsDefined(typeof(DiagnosticMethodAttribute)));
// The argument array must match the method's parameters in order: item ids, arguments, progress,
// token. The cast assumes the method returns this Task type.
var run = (Task<List<DiagnosticsDatatypeItem<ActivePenDiagnosticResult>>>)method.Invoke(
    diagnostic, [itemIds, arguments, new ConsoleProgress(), CancellationToken.None])!;
foreach (var result in await run)
{
    Console.WriteLine($"Result {result.ItemId}: {result.Data.OverallResult.ResultString} ({result.Data.OverallResult.Result})");
}

/// <summary>
/// IAgent has no members, so an empty class is enough to construct the plug-in.
/// </summary>
class HostAgent : IAgent
{
}

class ConsoleProgress : IProgress<ProgressUpdate>
{
    /// <summary>
    /// The ", completed" suffix appears only on updates flagged IsDiagnosticCompleted.
    /// </summary>
    public void Report(ProgressUpdate update) => Console.WriteLine(
        $"Progress {update.DeviceId} {update.TestName}: {update.Progress}%, overall {update.OverallProgress}%, " +
        $"{update.ResultKey} {update.StatusCode}{(update.IsDiagnosticCompleted ? ", completed" : "")}");
}
