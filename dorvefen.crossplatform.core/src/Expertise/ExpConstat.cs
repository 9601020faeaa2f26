/*
 * Definition of a constat with its code, color, image names, audit type codes, families, budget,
 * and lists of risks, recommendations and flags. Every list starts empty rather than null:
 * AuditTypeCodes through its initializer and the other three in the constructor.
 */
using System;
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpConstat : BaseItem
    {

        public string ColorHexaCode { get; set; }
        public string Code { get; set; }
        public int ExpConstatRecType { get; set; }
        public string SelectedImageName { get; set; }
        public string UnSelectedImageName { get; set; }
        public List<int> AuditTypeCodes { get; set; } = new List<int>();
        public string ProductFamily { get; set; }
        public string Family { get; set; }
        public string Budget { get; set; }
        public List<ExpRisk> Risques { get; set; }
        public List<ExpRecommendation> Recommandations { get; set; }
        public IList<int> Flags { get; set; }

        /// <summary>
        /// Creating the lists here lets callers add items without checking for null, unless a
        /// setter later assigns null.
        /// </summary>
        public ExpConstat()
        {
            Risques = new List<ExpRisk>();
            Recommandations = new List<ExpRecommendation>();
            Flags = new List<int>();
        }
    }
}
