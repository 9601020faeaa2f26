/*
 * Decides which property codes of a device must be filled by evaluating the expertise's mandatory
 * rules against the device's property values. Both public entry points end in
 * CalculateMandatoryPropertyCode. It groups the rules by property code and asks IsMandatory about
 * each rule. IsMandatory dispatches on the rule source: an unconditional case, a catalog lookup
 * keyed by the product identifiers confirmed in the catalog, or a match on the given values, with
 * the last two finishing in ApplyOperator and CheckEqualsRule. When the expertise has no rule list
 * at all, a fixed set of property-def types decides instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Exceptions;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.WorkModel.Nameplate;
using MvvmCross.Logging;

namespace dorvefen.crossplatform.services.Expertise
{
    /// <summary>
    /// Service used to get mandatory information. Uses ExpertiseService and CatalogService
    /// </summary>
    public class ExpertiseMandatoryRulesService : IExpertiseMandatoryRulesService
    {
        private readonly ICatalogService catalogService;
        private readonly IMvxLog logger;
        private readonly IExpertiseService expertiseService;
        private readonly IDevicePropertyValuesService devicePropertyValuesService;

        /// <summary>
        /// Property-def types whose definitions count as mandatory when the expertise's
        /// MandatoryRules is null; GetMandatoryPropertiesForOldExpertise passes them to
        /// GetPropertyDefs.
        /// </summary>
        private IList<ExpPropertyDefType> propertyDefTypeForOldExpertise = new List<ExpPropertyDefType>()
                {
                    ExpPropertyDefType.Nameplate,
                    ExpPropertyDefType.Diagnostic
                };

        public ExpertiseMandatoryRulesService(ICatalogService catalogService, IMvxLog logger, IExpertiseService expertiseService, IDevicePropertyValuesService devicePropertyValuesService)
        {
            this.catalogService = catalogService;
            this.logger = logger;
            this.expertiseService = expertiseService;
            this.devicePropertyValuesService = devicePropertyValuesService;
        }


        /// <summary>
        /// Appends rather than replaces: codes already in mandatoryPropertiesToFill stay, and a
        /// code can appear twice if the caller's list already held it.
        /// </summary>
        public async Task FillMandatoryPropertyCodesList(Device device, List<string> mandatoryPropertiesToFill)
        {
            IEnumerable<string> result = await CalculateMandatoryPropertyCode(device);
            mandatoryPropertiesToFill.AddRange(result);
        }

        /// <summary>
        /// Runs the same calculation on values the caller supplies instead of loading them by
        /// device id.
        /// </summary>
        public async Task<IEnumerable<string>> GetMandatoryProperties(IList<PropertyValue> propertyValues, string deviceTypeCode)
        {
            return await CalculateMandatoryPropertyCode(propertyValues, deviceTypeCode);
        }

        /// <summary>
        /// Arbitrary rules make the property mandatory with no condition. Catalog rules see only
        /// product identifiers confirmed in the catalog. Nameplate rules see the full value list
        /// that CalculateMandatoryPropertyCode passes as nameplateProperties. An unknown source is
        /// logged and counts as not mandatory.
        /// </summary>
        private async Task<bool> IsMandatory(ExpMandatoryRule rule,  string deviceTypeCode, IEnumerable<PropertyValue> nameplateProperties, IList<PropertyValue> productIdentifiers)
        {
            switch (rule.SourceType)
            {
                case MandatoryRuleSourceTypeFlag.Arbitrary:
                    return true;
                case MandatoryRuleSourceTypeFlag.Catalog:
                    return await ApplyCatalogRule(rule, deviceTypeCode, productIdentifiers);
                case MandatoryRuleSourceTypeFlag.Nameplate:
                    return ApplyNameplateRule(rule, nameplateProperties);
                default:
                    LogMandatoryRulesError(nameof(IsMandatory), "Check rules with an unknown source", rule);
                    return false;
            }
        }

        #region IsMandatory Methods

        /// <summary>
        /// Asks the catalog for the values of the condition property among entries matching the
        /// product identifiers, then tags each returned value with the condition code so the Equals
        /// check can compare it; an empty catalog result makes CheckEqualsRule return false.
        /// </summary>
        private async Task<bool> ApplyCatalogRule(ExpMandatoryRule rule, string deviceTypeCode, IList<PropertyValue> productIdentifiers)
        {
            if (!IsRuleCorrectlyFormatted(rule, nameof(ApplyCatalogRule), "Catalog rule badly formatted"))
                return false;

            // Identifiers with a null or empty value are left out of the search criteria.
            var productIdentifiersWithValues = productIdentifiers.Where(x => !string.IsNullOrEmpty(x.Value));
            var conditionPropertyValues = await catalogService.Get(deviceTypeCode, rule.ConditionPropertyCode, productIdentifiersWithValues.Select(x => new SearchProperty { PropertyCode = x.Code, Value = x.Value }).ToList());
            return ApplyOperator(rule.Operator.Value, rule.PossibleValues, conditionPropertyValues.Select(x => new PropertyValue { Code = rule.ConditionPropertyCode, Value = x.Value }));
        }

        /// <summary>
        /// Takes every given value whose code equals the condition code; with no such value the
        /// rule fails before any operator runs.
        /// </summary>
        private bool ApplyNameplateRule(ExpMandatoryRule rule, IEnumerable<PropertyValue> nameplateProperties)
        {
            if (!IsRuleCorrectlyFormatted(rule, nameof(ApplyNameplateRule), "Nameplate rule badly formatted"))
                return false;

            var selectedNameplateValues = nameplateProperties.Where(x => x.Code == rule.ConditionPropertyCode);
            if (selectedNameplateValues == null || !selectedNameplateValues.Any())
                return false;

            return ApplyOperator(rule.Operator.Value, rule.PossibleValues, selectedNameplateValues.Select(x =>
                    new PropertyValue
                    {
                        Code = x.Code,
                        Value = x.Value
                    }).Distinct());
        }

        /// <summary>
        /// Only Equals is handled; any other operator is logged and yields false, so that rule
        /// cannot make the property mandatory.
        /// </summary>
        private bool ApplyOperator(MandatoryRuleOperatorFlag operatorToUse, IList<string> acceptedValues, IEnumerable<PropertyValue> propertiesToCheck)
        {
            switch (operatorToUse)
            {
                case MandatoryRuleOperatorFlag.Equals:
                    return CheckEqualsRule(acceptedValues, propertiesToCheck);
                default:
                    logger.Error("DevicesHelper - Check rules with an unknown operator. Operator : " + operatorToUse);
                    return false;
            }
        }

        /// <summary>
        /// Every checked value must match, so one non-matching value fails the rule. With no
        /// accepted values, the rule instead requires all values to be blank. Example: accepted
        /// {"A","B"} with values "A","B" gives true; with "A","C" it gives false; an empty value
        /// sequence always gives false.
        /// </summary>
        private static bool CheckEqualsRule(IList<string> acceptedValues, IEnumerable<PropertyValue> propertiesToCheck)
        {
            if (acceptedValues == null || !acceptedValues.Any())
            {
                return propertiesToCheck.Any() && propertiesToCheck.All(x => string.IsNullOrWhiteSpace(x.Value));
            }

            return propertiesToCheck.Any() && propertiesToCheck.All(x => IsValueAccepted(acceptedValues, x));
        }

        /// <summary>
        /// A blank entry in the accepted list lets a null, empty or whitespace value match;
        /// otherwise the test is an exact, case-sensitive Contains. Example: accepted {"", "X"}
        /// accepts "  " and "X" but not "x".
        /// </summary>
        private static bool IsValueAccepted(IList<string> acceptedValues, PropertyValue value)
        {
            if (acceptedValues.Any(x => string.IsNullOrWhiteSpace(x)))
            {
                if (string.IsNullOrWhiteSpace(value.Value))
                    return true;
            }
            return acceptedValues.Contains(value.Value);
        }

        #endregion

        /// <summary>
        /// Builds one line from the method name, the message and the rule's identifying fields; a
        /// null method name or message becomes empty text.
        /// </summary>
        private void LogMandatoryRulesError(string methodName, string message, ExpMandatoryRule rule)
        {
            var builder = new StringBuilder();
            builder.Append("DevicesHelper - ");
            builder.Append(methodName ?? "").Append(". ");
            builder.Append(message ?? "").Append(". ");
            builder.Append("PropertyDefCode: " + rule.PropertyDefCode + ". ");
            builder.Append($"SourceType: {rule.SourceType}. ");
            builder.Append("ConditionPropertyCode: " + rule.ConditionPropertyCode + ". ");
            builder.Append($"Operator: {rule.Operator}");

            logger.Error(builder.ToString());
        }

        /// <summary>
        /// Loads the stored values of the device and maps each to a PropertyValue keyed by its
        /// PropertyDefCode.
        /// </summary>
        private Task<IEnumerable<string>> CalculateMandatoryPropertyCode(Device device)
        {
            var deviceProperties = devicePropertyValuesService.Get(device.Id)
               .Select(x => new PropertyValue { Code = x.PropertyDefCode, Value = x.Value }).ToList();
            return CalculateMandatoryPropertyCode(deviceProperties, device.DeviceTypeCode);
        }

        private async Task<IEnumerable<string>> CalculateMandatoryPropertyCode(IList<PropertyValue> propertyValues, string deviceTypeCode)
        {
            // A null rule list falls back to the fixed property-def types, while an empty list
            // means nothing is mandatory.
            var rules = expertiseService.Expertise.MandatoryRules;
            if (rules == null)
                return GetMandatoryPropertiesForOldExpertise();
            else if (!rules.Any())
                return new List<string>();

            var mandatoryProperties = new List<string>();

            var productIdentifiersCodeFromExpertise = expertiseService.Expertise.GetProductIdentifiers()
                .Select(x => x.PropertyDefCode);

            // Keeps the given values whose codes the expertise declares as product identifiers.
            var productIdentifiers = propertyValues.Where(x => productIdentifiersCodeFromExpertise.Contains(x.Code)).ToList();

            // Removals go to a copy, so the list being iterated below is not modified during the
            // loop.
            var productIdentifiersInCatalog = new List<PropertyValue>(productIdentifiers);

            foreach (PropertyValue productIdentifier in productIdentifiers)
            {
                // Identifiers whose value the catalog does not know are dropped, so catalog rules
                // search only by identifiers that exist there.
                var catalogPropertyExists = catalogService.PropertyValueExists(deviceTypeCode, productIdentifier.Code, productIdentifier.Value);
                if(!catalogPropertyExists)
                    productIdentifiersInCatalog.Remove(productIdentifier);
            }

            // Groups rules by the property they make mandatory; the property is mandatory if any
            // one of its rules holds.
            var rulesDictionary = new Dictionary<string, IList<ExpMandatoryRule>>();
            foreach(var rule in rules)
            {
                if (rulesDictionary.ContainsKey(rule.PropertyDefCode))
                {
                    rulesDictionary[rule.PropertyDefCode].Add(rule);
                }
                else
                {
                    rulesDictionary.Add(rule.PropertyDefCode, new List<ExpMandatoryRule> { rule });
                }
            }

            foreach (var key in rulesDictionary.Keys)
            {
                // Rules are tried in their original order. The first one that holds stops the
                // loop, so the remaining rules and their catalog queries are skipped and each code
                // is added once.
                foreach (var expRule in rulesDictionary[key])
                {
                    var isMandatory = await IsMandatory(expRule, deviceTypeCode, propertyValues, productIdentifiersInCatalog);
                    if (isMandatory)
                    {
                        mandatoryProperties.Add(key);
                        break;
                    }
                }
            }

            return mandatoryProperties;
        }

        /// <summary>
        /// A rule needs a non-blank condition code and an operator value; otherwise it is logged
        /// and treated as not met. Arbitrary rules never reach this check.
        /// </summary>
        private bool IsRuleCorrectlyFormatted(ExpMandatoryRule rule, string methodName, string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(rule.ConditionPropertyCode) || !rule.Operator.HasValue)
            {
                LogMandatoryRulesError(methodName, errorMessage, rule);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty list when the expertise or its property defs are missing; otherwise
        /// returns the defs of the Nameplate and Diagnostic types as GetPropertyDefs selects them.
        /// </summary>
        private IList<string> GetMandatoryPropertiesForOldExpertise()
        {
            if (expertiseService?.Expertise?.PropertyDefs == null)
                return new List<string>();
            else
                return expertiseService.Expertise.GetPropertyDefs(propertyDefTypeForOldExpertise);
        }
    }
}
