/*
 * Declares the generic REST client: typed GET, POST and PUT, file download and upload, and DELETE.
 */
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Rest
{
    public interface IHttpRestService : IService
    {
        /// <summary>
        /// withRetry defaults to true on every method; addAuthorization defaults to false and is
        /// absent from the file download and upload calls.
        /// </summary>
        Task<T> Get<T>(string url, bool addAuthorization = false, bool withRetry = true);
        Task<bool> DownloadFile(string url, string finalFilePath, bool withRetry = true);
        Task<T> UploadFile<T>(string url, string filePath, bool withRetry = true);
        Task<U> Post<T, U>(string url, T data, bool addAuthorization = false, bool withRetry = true);
        Task<U> Put<T, U>(string url, T data, bool addAuthorization = false, bool withRetry = true);
        Task<bool> Delete(string url, bool addAuthorization = false, bool withRetry = true);
    }
}
