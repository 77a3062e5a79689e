// Stand-in for the TechHub SDK's diagnostic wrapper helpers and the digitizer driver's wrapper, of which nothing is called.
namespace Torritix.TechHub.Common.Utilities.Helpers
{
    public interface IDiagWrapperHelper
    {
        /// <summary>
        /// One sub-test of a diagnostic.
        /// </summary>
        public record DIAGNOSTIC_INFO(string DiagTestName, string DiagId, int SubTestId, string REKey, bool IsEnabled, string DiagTestKey);
    }

    public abstract class BaseDiagWrapperHelper<T> : IDiagWrapperHelper
    {
    }
}

namespace DigitizerDiag
{
    /// <summary>
    /// The digitizer driver's wrapper.
    /// </summary>
    public class DiagWrapper
    {
    }
}
