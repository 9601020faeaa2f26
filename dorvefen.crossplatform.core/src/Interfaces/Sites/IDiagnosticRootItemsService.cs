/*
 * Declares DiagnosticRootItem storage keyed by diagnostic id: insertion through InsertAsSite,
 * listing, an existence check and deletion.
 */
using dorvefen.crossplatform.core.Sites;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Sites
{
    public interface IDiagnosticRootItemsService : IService, IBaseSqlServiceInterface<DiagnosticRootItem>
    {
        void InsertAsSite(int diagnosticId);
        Task<List<DiagnosticRootItem>> GetByDiagnosticId(int id);
        Task<bool> HasDiagnosticRootitems(int id);
        Task DeleteByDiagnosticId(int id);
    }
}
