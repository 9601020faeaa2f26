/*
 * Risk code with a PersonRisk flag; it is listed in ExpConstat.Risques.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpRisk
    {
        public string Code { get; set; }
        public bool PersonRisk { get; set; }
    }

}
