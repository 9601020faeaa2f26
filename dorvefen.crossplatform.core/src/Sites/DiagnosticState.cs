/*
 * Diagnostic states; Unknown is zero and so the default value.
 */
namespace dorvefen.crossplatform.core.Sites
{
    public enum DiagnosticState
    {
        Unknown, New, Completed
    }
}
