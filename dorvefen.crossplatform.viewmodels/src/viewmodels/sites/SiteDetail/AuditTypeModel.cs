/*
 * Holds an audit type's numeric code paired with its display value.
 */
namespace dorvefen.viewmodels.Sites.SiteDetail
{
    public class AuditTypeModel
    {
        public int AuditTypeCode { get; set; }
        public string AuditTypeValue { get; set; }
    }
}
