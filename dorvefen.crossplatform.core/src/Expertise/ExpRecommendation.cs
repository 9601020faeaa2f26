/*
 * Recommendation code with an SEOpportunity flag; ExpConstat holds a list of these.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpRecommendation
    {
        public string Code { get; set; }
        public bool SEOpportunity { get; set; }
    }

}
