/*
 * Declares localized text storage over the generic SQL contract for TexteModel: availability for a
 * list of cultures, download for the logged user, and lookup by code.
 */
using dorvefen.crossplatform.core.Localization;
using dorvefen.crossplatform.core.Settings;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Localization
{
    public interface ITextService : IBaseSqlServiceInterface<TexteModel>
    {
        bool IsAvailable(List<string> cultures);
        Task<bool> Download(LoguedUserSettings loguedUser);
        string GetString(string code);
    }
}
