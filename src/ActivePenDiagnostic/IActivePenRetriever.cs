using Torritix.TechHub.Common;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// ActivePenRetriever reports cancellation and failures as an empty list rather than throwing.
    /// </summary>
    public interface IActivePenRetriever
    {
        /// <summary>
        /// Invoke driver API and transform the return status and data into TechHub common format.
        /// </summary>
        /// <returns>List of CommodityDataCommonFormat may be empty but not null</returns>
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
}
