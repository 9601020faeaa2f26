using System.Collections.Generic;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.WorkModel.Nameplate;

namespace dorvefen.crossplatform.core.Interfaces.Expertise
{
    /// <summary>
    /// Works out which properties must be filled in, following the expertise rules.
    /// </summary>
    public interface IExpertiseMandatoryRulesService : IService
    {
        /// <summary>
        /// Fill the list of mandatory property codes about rules of the expertise_rules_xxx.json
        /// </summary>
        Task FillMandatoryPropertyCodesList(Device device, List<string> mandatoryPropertiesToFill);
        /// <summary>
        /// The answer depends on the values already set and on the device type.
        /// </summary>
        Task<IEnumerable<string>> GetMandatoryProperties(IList<PropertyValue> propertyValues, string deviceTypeCode);
    }
}
