/*
 * Declares physical quantity handling: a freshness check, download and initialization, then
 * display suffixes and two-way value conversion for a quantity type, code and scale.
 */
using dorvefen.crossplatform.core.PhysicalQuantities;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.PhysicalQuantities
{
    public interface IPhysicalQuantityService : IService
    {
        bool IsUpToDate();
        Task<bool> Download();

        bool Init();
        string GetDisplaySuffix(PhysicalQuantityTypes? type, string physicalQuantityCode, string scaleCode);
        /// <summary>
        /// Convert and ConvertBack take the same parameters, and the quantity type is nullable in
        /// both.
        /// </summary>
        double Convert(PhysicalQuantityTypes? type, string code, double value, string scale);
        double ConvertBack(PhysicalQuantityTypes? type, string code, double value, string scale);
    }
}
