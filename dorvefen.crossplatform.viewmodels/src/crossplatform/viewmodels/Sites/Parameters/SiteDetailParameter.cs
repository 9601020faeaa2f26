/*
 * Navigation parameter holding a site id and a creation flag.
 */
namespace dorvefen.crossplatform.viewmodels.Sites.Parameters
{
    public struct SiteDetailParameter
    {
        public int siteId { get; set; }
        public bool isCreation { get; set; }
    }
}
