/*
 * Mandatory rule for a property definition code. It holds a source type, an optional condition
 * property with a nullable operator, and possible values, which are null until set.
 */
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpMandatoryRule
    {
        public string PropertyDefCode { get; set; }
        public MandatoryRuleSourceTypeFlag SourceType { get; set; }
        public string ConditionPropertyCode { get; set; }
        public MandatoryRuleOperatorFlag? Operator { get; set; }
        public IList<string> PossibleValues { get; set; }
    }
}
