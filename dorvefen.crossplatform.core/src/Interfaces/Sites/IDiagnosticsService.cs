/*
 * Declares Diagnostic lookups by site: the diagnostic itself, only its id, or the diagnostics of
 * several sites.
 */
using System.Collections.Generic;
using dorvefen.crossplatform.core.Sites;

namespace dorvefen.crossplatform.core.Interfaces.Sites
{
    public interface IDiagnosticsService : IBaseSqlServiceInterface<Diagnostic>
    {
        Diagnostic GetBySite(int siteId);
        List<Diagnostic> GetBySites(List<int> siteIds);
        int GetIdBySite(int siteId);
    }
}
