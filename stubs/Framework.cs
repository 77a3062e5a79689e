// Stand-in for the TechHub host framework: the agent it hands to a plug-in and the attributes it finds plug-ins by.
namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The host's agent, handed to each plug-in it creates.
    /// </summary>
    public interface IAgent
    {
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Marks a class the host loads as a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;

        public string Name { get; } = name;

        public string? Version { get; set; }

        public string? Description { get; set; }
    }

    /// <summary>
    /// Marks the plug-in method the host runs a diagnostic through.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DiagnosticMethodAttribute : Attribute
    {
    }
}
