/*
 * Names a template file together with its culture code, template type code and audit type code.
 * IsDiagnostic is marked Obsolete.
 */
using System;

namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpJsonTemplate
    {
        public string CultureCode { get; set; }
        public string TemplateTypeCode { get; set; }
        public string TemplateFileName { get; set; }
        
        [Obsolete("Only used for old expertise")]
        public bool IsDiagnostic { get; set; }

        public int AuditTypeCode { get; set; }
    }
}
