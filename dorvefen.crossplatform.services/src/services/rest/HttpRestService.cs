/*
 * Sends JSON requests to the API for GET, POST, PUT, DELETE, file upload and file download, and
 * turns the responses into typed results. Each public method either runs its request through a
 * Polly policy that allows three retries after the first attempt, waiting 1, 2 and then 3 seconds,
 * or runs it once inside a try/catch. In both cases failures come back as null, default or false
 * instead of exceptions. Every request builds its own HttpClient, set up by CustomizeClient, which
 * can add an authorization header built from the logged-in user. Relative URLs are prefixed with
 * the resolved server address, and text responses are deserialized with Newtonsoft.Json in
 * FormatResult.
 */
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using MvvmCross.Logging;
using MvvmCross.Plugin.File;
using Newtonsoft.Json;
using Polly;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace dorvefen.services.rest
{
    public class HttpRestService : IHttpRestService
    {
        private readonly IMvxFileStore mvxFileStore;
        private readonly ISettingsService settingsService;
        private readonly IMvxLog logger;

        public HttpRestService(ISettingsService settingsService, IMvxFileStore mvxFileStore, IMvxLog logger)
        {
            this.settingsService = settingsService;
            this.mvxFileStore = mvxFileStore;
            this.logger = logger;
        }

        public async Task<T> Get<T>(string url, bool addAuthorization = false, bool withRetry = true)
        {
            string apiResult;
            if (withRetry)
            {
                apiResult = await GetExecuteWithRetry(url, addAuthorization);
            }
            else
            {
                try
                {
                    apiResult = await GetExecute(url, addAuthorization);
                }
                catch (Exception e)
                {
                    logger.Error($"Error while post datas, due to : {e}.");
                    apiResult = null;
                }
            }

            // A null result from a failed call becomes default(T) here, so callers cannot tell a
            // failure from an empty response.
            return FormatResult<T>(apiResult);
        }

        public async Task<bool> DownloadFile(string url, string finalFilePath, bool withRetry = true)
        {
            // The URL is made absolute once here, because DownloadExecute expects an absolute
            // address.
            string absoluteUrl = ToAbsoluteApiUrl(url);
            if (string.IsNullOrWhiteSpace(finalFilePath))
            {
                return false;
            }

            byte[] fileContent;
            using (var client = new HttpClient())
            {
                if (withRetry)
                {
                    fileContent = await ExecuteDownloadFileWithRetry(absoluteUrl);
                }
                else
                {
                    try
                    {
                        fileContent = await DownloadExecute(absoluteUrl);
                    }
                    catch (Exception e)
                    {
                        logger.Error($"Error while DOWNLOAD datas , due to : {e}.");
                        fileContent = null;
                        Error.Track(Error.WithParameter(
                                        Error.WithParameter(
                                            Error.WithParameter(
                                                Error.Create(e),
                                                    "Url", absoluteUrl),
                                                        "Client Uri", client?.BaseAddress),
                                                            "File path", finalFilePath));
                    }
                }
            }

            // TryWriteFile returns false for null content, so a failed download leads to false and
            // writes no file.
            return await TryWriteFile(fileContent, finalFilePath);
        }

        public async Task<T> UploadFile<T>(string url, string filePath, bool withRetry = true)
        {
            string apiResult;
            if (withRetry)
            {
                // Uploads always send the authorization header, whatever addAuthorization would be
                // for other verbs.
                apiResult = await ExecuteUploadFileWithRetry(url, filePath);
            }
            else
            {
                try
                {
                    apiResult = await UploadFileExecute(url, filePath);
                }
                catch (Exception e)
                {
                    logger.Error($"Error while UPLOADFILE datas , due to : {e}.");
                    apiResult = null;
                }
            }

            return FormatResult<T>(apiResult);
        }

        public async Task<U> Post<T, U>(string url, T data, bool addAuthorization = false, bool withRetry = true)
        {
            string apiResult = null;
            if (withRetry)
            {
                apiResult = await ExecutePostWithRetry(url, data, addAuthorization);
            }
            else
            {
                try
                {
                    apiResult = await PostExecute(url, data, addAuthorization);
                }
                catch (Exception e)
                {
                    logger.Error($"Error while post datas, due to : {e}.");
                    apiResult = null;
                }
            }

            return FormatResult<U>(apiResult);
        }

        public async Task<U> Put<T, U>(string url, T data, bool addAuthorization = false, bool withRetry = true)
        {
            string apiResult;
            if (withRetry)
            {
                apiResult = await ExecutePutWithRetry(url, data, addAuthorization);
            }
            else
            {
                try
                {
                    apiResult = await PutExecute(url, data, addAuthorization);
                }
                catch (Exception e)
                {
                    logger.Error($"Error while PUT datas , due to : {e}.");
                    apiResult = null;
                }
            }

            return FormatResult<U>(apiResult);
        }

        public async Task<bool> Delete(string url, bool addAuthorization = false, bool withRetry = true)
        {
            // True only when the server answered with a success status, with or without retries.
            bool apiResult = false;
            if (withRetry)
            {
                apiResult = await DeleteWithRetry(url, addAuthorization);
            }
            else
            {
                try
                {
                    // With two arguments this call binds to the private Delete(string, bool)
                    // overload, not to this public method, because that overload needs no default
                    // value filled in.
                    apiResult = await Delete(url, addAuthorization);
                }
                catch (Exception e)
                {
                    logger.Error($"Error while delete datas, due to : {e}.");
                    apiResult = false;
                }
            }

            return apiResult;
        }

        #region private methods

        private async Task<string> GetExecute(string url, bool addAuthorization)
        {
            using (var client = new HttpClient())
            {
                CustomizeClient(client, addAuthorization);

                // GetStringAsync throws on a non-success status, which counts as a failed attempt
                // for the retry policy.
                return await client.GetStringAsync(ToAbsoluteApiUrl(url));
            }
        }
        /// <summary>
        /// Takes a URL that is already absolute, and always authorizes.
        /// </summary>
        private async Task<byte[]> DownloadExecute(string absoluteUrl)
        {
            byte[] fileContent;
            using (var client = new HttpClient())
            {
                CustomizeClient(client, true);
                fileContent = await client.GetByteArrayAsync(absoluteUrl);
            }

            return fileContent;
        }

        /// <summary>
        /// A non-success status throws, as GetStringAsync does for GET, so it is retried or gives
        /// a null result instead of an error body taken as data. The same holds for POST and PUT.
        /// </summary>
        private async Task<string> UploadFileExecute(string url, string filePath)
        {
            string apiResult;
            using (var client = new HttpClient())
            {
                CustomizeClient(client, true);
                using (var content = new MultipartFormDataContent())
                {
                    // The file stream belongs to the multipart content, so it is closed when the
                    // content is disposed. The part's file name is the full path as given.
                    var fileContent = new StreamContent(mvxFileStore.OpenRead(filePath));
                    content.Add(fileContent, "file", filePath);
                    using (HttpResponseMessage message = await client.PostAsync(ToAbsoluteApiUrl(url), content))
                    {
                        message.EnsureSuccessStatusCode();
                        apiResult = await message.Content.ReadAsStringAsync();
                    }
                }
            }

            return apiResult;
        }

        private async Task<string> PostExecute<T>(string url, T data, bool addAuthorization)
        {
            string apiResult;
            using (var client = new HttpClient())
            {
                CustomizeClient(client, addAuthorization);
                // The data is serialized with Newtonsoft.Json default settings and sent as a UTF-8
                // JSON body.
                string jsonContent = JsonConvert.SerializeObject(data);
                using (HttpResponseMessage message = await client.PostAsync(ToAbsoluteApiUrl(url),
                                                                            new StringContent(jsonContent, Encoding.UTF8, "application/json")))
                {
                    message.EnsureSuccessStatusCode();
                    apiResult = await message.Content.ReadAsStringAsync();
                }
            }

            return apiResult;
        }

        private async Task<string> PutExecute<T>(string url, T data, bool addAuthorization)
        {
            string apiResult;
            using (var client = new HttpClient())
            {
                CustomizeClient(client, addAuthorization);
                string jsonContent = JsonConvert.SerializeObject(data);
                using (HttpResponseMessage message = await client.PutAsync(ToAbsoluteApiUrl(url),
                                                                           new StringContent(jsonContent, Encoding.UTF8, "application/json")))
                {
                    message.EnsureSuccessStatusCode();
                    apiResult = await message.Content.ReadAsStringAsync();
                }
            }

            return apiResult;
        }

        /// <summary>
        /// Returns true or throws: any non-success status raises an exception, which the callers
        /// turn into false.
        /// </summary>
        private async Task<bool> Delete(string url, bool addAuthorization = false)
        {
            bool success = false;

            using (var client = new HttpClient())
            {
                CustomizeClient(client, addAuthorization);
                using (HttpResponseMessage message = await client.DeleteAsync(ToAbsoluteApiUrl(url)))
                {
                    message.EnsureSuccessStatusCode();
                    success = true;
                }
            }

            return success;
        }

        private async Task<string> GetExecuteWithRetry(string url, bool addAuthorization)
        {
            string apiResult = null;
            // ExecuteAndCaptureAsync does not throw. The lambda writes the result into the
            // captured variable, and a Failure outcome means every attempt threw, so null is
            // returned.
            var policyResult = await GetRetryPolicy().ExecuteAndCaptureAsync(async () =>
            {
                apiResult = await GetExecute(url, addAuthorization);
            });

            if (policyResult.Outcome == OutcomeType.Failure)
            {
                apiResult = null;
            }

            return apiResult;
        }

        private async Task<byte[]> ExecuteDownloadFileWithRetry(string absoluteUrl)
        {
            byte[] apiResult = null;
            // Same pattern as the GET wrapper, applied to the raw bytes of a download.
            var policyResult = await GetRetryPolicy().ExecuteAndCaptureAsync(async () =>
            {
                apiResult = await DownloadExecute(absoluteUrl);
            });

            if (policyResult.Outcome == OutcomeType.Failure)
            {
                apiResult = null;
            }

            return apiResult;
        }

        private async Task<string> ExecuteUploadFileWithRetry(string url, string filePath)
        {
            string apiResult = null;
            // A retried upload reopens the file each time, because UploadFileExecute opens its own
            // stream per attempt.
            var policyResult = await GetRetryPolicy().ExecuteAndCaptureAsync(async () =>
            {
                apiResult = await UploadFileExecute(url, filePath);
            });

            if (policyResult.Outcome == OutcomeType.Failure)
            {
                apiResult = null;
            }

            return apiResult;
        }

        private async Task<string> ExecutePostWithRetry<T>(string url, T data, bool addAuthorization)
        {
            string apiResult = null;
            // Each retry serializes the data again and sends a new POST, so the server can receive
            // the request more than once.
            var policyResult = await GetRetryPolicy().ExecuteAndCaptureAsync(async () =>
            {
                apiResult = await PostExecute(url, data, addAuthorization);
            });

            if (policyResult.Outcome == OutcomeType.Failure)
            {
                apiResult = null;
            }

            return apiResult;
        }
        private async Task<string> ExecutePutWithRetry<T>(string url, T data, bool addAuthorization)
        {
            string apiResult = null;
            var policyResult = await GetRetryPolicy().ExecuteAndCaptureAsync(async () =>
            {
                apiResult = await PutExecute(url, data, addAuthorization);
            });

            if (policyResult.Outcome == OutcomeType.Failure)
            {
                apiResult = null;
            }

            return apiResult;
        }

        private async Task<bool> DeleteWithRetry(string url, bool addAuthorization = false)
        {
            bool apiResult = false;
            var policyResult = await GetRetryPolicy().ExecuteAndCaptureAsync(async () =>
            {
                // Binds to the private two-argument Delete for the same overload reason as in the
                // public Delete.
                apiResult = await Delete(url, addAuthorization);
            });

            if (policyResult.Outcome == OutcomeType.Failure)
            {
                apiResult = false;
            }

            return apiResult;
        }

        private Polly.Retry.AsyncRetryPolicy GetRetryPolicy()
        {
            // Every exception type is handled, so each failure gets up to four attempts in total,
            // with 6 seconds of waiting between them plus up to a five-minute timeout per attempt.
            return Policy.Handle<Exception>()
                            .WaitAndRetryAsync(retryCount: 3, // Number of retry
                                               sleepDurationProvider: attemptNumber => TimeSpan.FromSeconds(attemptNumber), // Time to wait between try
                                               onRetry: (exception, timeSpan, retryCount, context) => // Action on retry
                                               {
                                                   logger.Error($"Error while Calling Api datas after {retryCount} attempt and waiting {timeSpan}, due to : {exception}.");
                                                   // onRetry runs after a failed attempt and before the
                                                   // wait. When retryCount reaches 3, three attempts
                                                   // have failed, the error is tracked, and one final
                                                   // attempt still follows.
                                                   if (retryCount == 3)
                                                   {
                                                       logger.Error($"All {retryCount} attempts to call Api failed due to : {exception?.ToString()}");
                                                       Error.Track(Error.Create(exception));
                                                   }
                                               }
                                             );
        }

        private void CustomizeClient(HttpClient client, bool addAuthorization)
        {
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json; charset=UTF-8");
            // Each request may take up to five minutes before HttpClient cancels it.
            client.Timeout = new TimeSpan(0, 5, 0);
            if (addAuthorization)
            {
                // Only requests asked to be authorized carry the header, and it is read from the
                // logged-in user at call time.
                client.DefaultRequestHeaders.Authorization = GetAuthorizationValue();
            }
        }

        private AuthenticationHeaderValue GetAuthorizationValue()
        {
            var loguedUser = settingsService.GetCurrentLoguedUser();
            // The header value is the user's IDMSId and Id joined by a colon, under the scheme
            // "BASIC".
            return new AuthenticationHeaderValue("BASIC", loguedUser.IDMSId + ":" + loguedUser.Id);
        }
        #endregion

        #region Url Constructor
        private string ToAbsoluteApiUrl(string url)
        {
            // The base address comes from ServerAddress.Resolve, given the default address in the
            // call.
            return ToAbsoluteUrl(url, dorvefen.crossplatform.core.extensions.ServerAddress.Resolve("https://diagnostics.example/"));
        }

        private string ToAbsoluteUrl(string url, string baseUrl)
        {
            // An absolute URL is returned unchanged. Otherwise the two strings are joined with no
            // separator, so "api/Photos/5" only forms a valid path if the base ends with "/".
            if (Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                return url;
            }

            return baseUrl + url;
        }
        #endregion

        private async Task<bool> TryWriteFile(byte[] fileContent, string finalFilePath)
        {
            if (fileContent == null)
            {
                return false;
            }

            try
            {
                // An existing file is deleted so the write starts from an empty file. When there
                // is no file, its folder is created first.
                if (mvxFileStore.Exists(finalFilePath))
                {
                    mvxFileStore.DeleteFile(finalFilePath);
                }
                else
                {
                    mvxFileStore.EnsureFolderExists(Path.GetDirectoryName(finalFilePath));
                }

                using (var stream = mvxFileStore.OpenWrite(finalFilePath))
                {
                    await stream.WriteAsync(fileContent, 0, fileContent.Length);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error while trying wrinting file " + finalFilePath);
                // The error is tracked with the bytes that could not be written attached.
                Error.Track(Error.WithAttachment(Error.WithParameter(Error.Create(e), "File path", finalFilePath), "FileToWrite.txt", fileContent));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Format JSON response
        /// </summary>
        private T FormatResult<T>(string apiResult)
        {
            // Null results from failed calls and empty bodies both give default: null for
            // reference types, 0 or false for value types.
            if (string.IsNullOrWhiteSpace(apiResult))
            {
                return default;
            }

            try
            {
                // Invalid JSON is logged and tracked with the raw body attached, and default is
                // returned instead of throwing.
                return JsonConvert.DeserializeObject<T>(apiResult);
            }
            catch (Exception e)
            {
                logger.Error(e, "Error while format result " + apiResult);
                Error.Track(Error.WithAttachment(Error.Create(e), "ApiResult.txt", apiResult));
                return default;
            }
        }
    }
}
