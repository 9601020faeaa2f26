/*
 * Holds a label code, a culture code and the Traduction string for that pair.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpertiseLabelModel
    {
        public string LabelCode { get; set; }
        public string CultureCode { get; set; }
        public string Traduction { get; set; }
    }
}
