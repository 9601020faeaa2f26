/*
 * Returned by the custom-item editor, holding whether it was cancelled and the entered finding,
 * risk and recommendation texts.
 */
namespace dorvefen.crossplatform.viewmodels.Devices.Findings.Navigation
{
    public class CustomItemResult
    {
        public bool Cancelled { get; set; }

        public string BaseValue { get; set; }

        public string RiskValue { get; set; }

        public string RecommendationValue { get; set; }
    }
}
