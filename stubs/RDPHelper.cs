// Stand-in for Windows' remote-desktop check: a process is in a remote session when its environment holds SSH_CONNECTION.
namespace Torritix.TechHub.Common.Helpers
{
    public static class RDPHelper
    {
        public static bool IsRemoteSession(int processId)
        {
            return File.ReadAllText($"/proc/{processId}/environ")
                .Split('\0')
                .Any(variable => variable.StartsWith("SSH_CONNECTION="));
        }
    }
}
