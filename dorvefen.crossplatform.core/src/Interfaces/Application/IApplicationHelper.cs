namespace dorvefen.crossplatform.core.Interfaces.Application
{
    public interface IApplicationHelper : IService
    {
        /// <summary>
        /// Empties the local databases and files of the app.
        /// </summary>
        void DeleteMobileData();
    }
}
