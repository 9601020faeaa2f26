/*
 * Reads Diagnostic rows by their SiteId through the table query inherited from BaseSqlService,
 * whose helpers handle the writes.
 */
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using MvvmCross.Plugin.File;
using System.Collections.Generic;
using System.Linq;

namespace dorvefen.services.Sites
{
    public class DiagnosticsService : BaseSqlService<Diagnostic>, IDiagnosticsService, IBaseSqlServiceInterface<Diagnostic>, IService
    {
        public DiagnosticsService(IMvxFileStore fileStore) : base(fileStore) { }

        public Diagnostic GetBySite(int siteId)
        {
            // Returns the first diagnostic found for the site, or null when there is none.
            return Table.Where(e => e.SiteId == siteId).FirstOrDefault();
        }

        public List<Diagnostic> GetBySites(List<int> siteIds)
        {
            return Table.Where(e => siteIds.Contains(e.SiteId)).ToList();
        }

        /// <summary>
        /// Returns 0 when the site has no diagnostic, so callers use 0 as "none"; the base update
        /// helpers also skip items whose Id is 0 or less.
        /// </summary>
        public int GetIdBySite(int siteId)
        {
            var diagnostic = Table.Where(e => e.SiteId == siteId).FirstOrDefault();

            if (diagnostic != null)
            {
                return diagnostic.Id;
            }
            else
            {
                return 0;
            }
        }
    }
}
