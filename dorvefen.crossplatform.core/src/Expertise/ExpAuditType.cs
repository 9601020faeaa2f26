/*
 * Audit type entry with a numeric code, a name and a ShowFindings flag.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpAuditType
    {
        public int AuditTypeCode { get; set; }

        public string AuditTypeName { get; set; }

        public bool ShowFindings { get; set; }
    }
}
