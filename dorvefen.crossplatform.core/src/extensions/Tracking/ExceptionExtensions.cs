using dorvefen.crossplatform.core.AppCenter;

namespace dorvefen.crossplatform.core.extensions.Tracking
{
  /// <summary>
  /// e.Create(), the extension form of Error.Create(e).
  /// </summary>
  public static class ExceptionExtensions
  {
    public static ErrorModel Create(this System.Exception e)
    {
      return Error.Create(e);
    }
  }
}
