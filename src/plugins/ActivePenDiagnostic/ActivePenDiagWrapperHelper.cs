/*
 * Supplies the base diagnostic wrapper helper bound to DiagWrapper for active pens; it adds no
 * behavior of its own and is excluded from coverage measurement.
 */
using DigitizerDiag;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.Helpers;
using System.Diagnostics.CodeAnalysis;
using ErrorCodes = Torritix.TechHub.TelemetryData.ErrorCodes;

namespace Torritix.TechHub.Plugins
{
    [ExcludeFromCodeCoverage]
    internal class ActivePenDiagWrapperHelper
        : BaseDiagWrapperHelper<DiagWrapper>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ActivePenDiagWrapperHelper()
        {
        }
    }
}
