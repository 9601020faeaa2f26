/*
 * Settings passed to the custom-item editor page: label and title keys, prefilled texts, and
 * whether base text is editable, which is true by default.
 */
namespace dorvefen.crossplatform.viewmodels.Devices.Findings.Navigation
{
    public class CustomItemParameter
    {
        public string BaseCode { get; set; }
        public string BaseValue { get; set; }

        public string RiskValue { get; set; }

        public string RecommendationValue { get; set; }

        public string PageTitle { get; set; }

        public bool BaseEnabled { get; set; } = true;
    }
}
