/*
 * Declares label lookup by code, optionally for a given culture, plus an availability check and a
 * connection-loading step.
 */
using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.core.Interfaces.Expertise
{
    public interface IExpertiseLabelsService : IService
    {
        bool IsAvailable();
        void LoadConnection();
        string GetString(string code);
        string GetString(string code, string culture);
    }
}
