/*
 * Talks to the server API. Every request is a BSON-encoded POST through one shared HttpClient, and
 * a one-slot semaphore lets only one request run at a time. User data is cached and refreshed at
 * most once per interval. When either stored token is empty, a new account is registered, and its
 * tokens are saved to settings, where the other calls read them. The current recording is cached
 * until feedback is sent, and each fetch starts a background request for the next one. After
 * account deletion, user and listen fetches throw.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using PeldaLin.Common;
using PeldaLin.Common.Data;
using PeldaLin.Common.Exceptions;
using PeldaLin.Common.Requests;
using Xamarin.Essentials;

namespace PeldaLin.MobileApp.Services
{
    public class DataService : IDataService
    {
        /// <summary>
        /// Base address that every relative request URL below is resolved against.
        /// </summary>
        internal static string API_ENDPOINT = "https://api.service.example";
        internal static string API_ENDPOINTDEBUG = "http://192.168.2.213:53305";

        /// <summary>
        /// Minutes that cached user data is returned without asking the server; see UserGetAsync.
        /// </summary>
        static int API_USERDATAREFRESHINTERVALINMINUTES = 10;
        /// <summary>
        /// Seconds before a request times out. HttpClient reports a timeout as a cancellation,
        /// which SendAsync and GetAsync turn into a plain "Could not contact the server" exception.
        /// </summary>
        static int API_TIMEOUT = 60;

        /// <summary>
        /// Set by UserDeleteAccountAsync. Once it is true, ListenGetAsync and UserGetAsync throw
        /// for the life of this instance.
        /// </summary>
        bool _accountDeleted = false;
        private UserData _userData = null;
        /// <summary>
        /// UTC time of the last successful or unchanged user fetch. Null forces the next
        /// UserGetAsync to query the server, and the value is sent to the server as LastCheckTime.
        /// </summary>
        private DateTime? _userDataLastCheck = null;
        private ListenData _listenData = null;
        /// <summary>
        /// Request for the next recording, started without awaiting after each successful fetch. It
        /// holds the semaphore while it runs, so other calls queue behind it.
        /// </summary>
        private Task<ListenData> _listenDataPrefetch = null;
        private ISettingsService _settingsService;
        private IAnalyticsService _analyticsService;
        private IAudioManager _audioManager;
        private HttpClient _httpClient;
        /// <summary>
        /// Initial and maximum count of one, so requests from overlapping callers run one after
        /// another.
        /// </summary>
        private SemaphoreSlim _httpMutex = new SemaphoreSlim(1,1);

        public DataService(IAnalyticsService analyticsService, ISettingsService settingsService, IAudioManager audioManager)
        {
            _analyticsService = analyticsService;
            _settingsService = settingsService;
            _audioManager = audioManager;
            _httpClient = new HttpClient();
            _httpClient.BaseAddress = new Uri(API_ENDPOINT);
            _httpClient.Timeout = TimeSpan.FromSeconds(API_TIMEOUT);
        }

        /// <summary>
        /// Serializes postData to BSON in memory and posts it, ignoring any reply body. Codes that
        /// IsError flags throw APIStatusException; any other non-success code throws
        /// HttpRequestException.
        /// </summary>
        private async Task SendAsync<TIn>(string requestUrl, TIn postData)
        {
            // Taken before any work and released in finally, so a throw anywhere below still frees
            // the next waiting request.
            await _httpMutex.WaitAsync();
            try
            {
                using (var ms = new MemoryStream())
                using (var writer = new BsonDataWriter(ms))
                {
                    new JsonSerializer().Serialize(writer, postData);
                    var content = new ByteArrayContent(ms.ToArray());
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/bson");
                    var response = await _httpClient.PostAsync(requestUrl, content);
                    // Checked before EnsureSuccessStatusCode so API-defined codes reach callers as
                    // APIStatusException carrying the enum value. UserGetAsync relies on this to
                    // catch NoChange.
                    if (APIStatusException.IsError((int)response.StatusCode))
                    {
                        throw new APIStatusException((APIStatusCodeEnum)response.StatusCode);
                    }
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex) when (ex.Message == "Socket closed" || ex is OperationCanceledException)
            {
                // Dropped connections and timeouts become one generic exception, and the original
                // is not kept as the inner exception. APIStatusException and other errors pass
                // through unchanged.
                throw new Exception("Could not contact the server");
            }
            finally
            {
                _httpMutex.Release();
            }
        }
        /// <summary>
        /// Sends the request the same way as SendAsync, then reads the reply body as TOut.
        /// </summary>
        private async Task<TOut> GetAsync<TIn, TOut>(string requestUrl, TIn postData) where TOut : class
        {
            await _httpMutex.WaitAsync();
            try
            {
                TOut retVal;
                using (var ms = new MemoryStream())
                using (var writer = new BsonDataWriter(ms))
                {
                    new JsonSerializer().Serialize(writer, postData);
                    var content = new ByteArrayContent(ms.ToArray());
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/bson");
                    var response = await _httpClient.PostAsync(requestUrl, content);
                    if (APIStatusException.IsError((int)response.StatusCode))
                    {
                        throw new APIStatusException((APIStatusCodeEnum)response.StatusCode);
                    }
                    response.EnsureSuccessStatusCode();
                    // A reply with no content type header gives null here and falls through to the
                    // JSON branch.
                    if (response.Content.Headers.ContentType?.MediaType == "application/bson")
                    {
                        using (var responseStream = new BsonDataReader(new MemoryStream(await response.Content.ReadAsByteArrayAsync())))
                        {
                            retVal = new JsonSerializer().Deserialize<TOut>(responseStream);
                        }
                    }
                    else
                    {
                        retVal = JsonConvert.DeserializeObject<TOut>(await response.Content.ReadAsStringAsync());
                    }
                    return retVal;
                }
            }
            catch (Exception ex) when (ex.Message == "Socket closed" || ex is OperationCanceledException)
            {
                throw new Exception("Could not contact the server");
            }
            finally
            {
                _httpMutex.Release();
            }

        }

        /// <summary>
        /// Returns the cached recording until ListenFeedbackAsync clears it, so repeated calls show
        /// the same one. Otherwise it refreshes user data, takes the prefetched reply or fetches
        /// directly, starts the next prefetch, then checks the audio.
        /// </summary>
        public async Task<ListenData> ListenGetAsync()
        {
            if (_accountDeleted) throw new Exception("Account Deleted");
            //Return cached data if already retrieved
            if (_listenData != null) return _listenData;

            _analyticsService.TrackEvent("ListenGet");
            // Registers on first use and fills _userData, whose tokens and DefaultSubmissionType
            // the direct request below reads.
            await UserGetAsync();
            if (_listenDataPrefetch == null)
            {
                _listenData = await GetAsync<RequestListenGet, ListenData>(
                    "api/Listen/Get",
                    new RequestListenGet
                    {
                        PrivateToken = _userData.PrivateToken,
                        PublicToken = _userData.PublicToken,
                        Language = System.Globalization.CultureInfo.CurrentUICulture.Name,
                        SubmissionType = _userData.DefaultSubmissionType
                    }
                );
            }
            else
            {
                // Reuses the request started on the previous call instead of waiting for a fresh
                // round trip. It is used once, so a failed prefetch (204 when none was left) is
                // not thrown again by every later call.
                var prefetch = _listenDataPrefetch;
                _listenDataPrefetch = null;
                _listenData = await prefetch;
            }
            if (_listenData != null)
            {
                // ExcludeFileID keeps the server from sending the recording just received as the
                // next one. This request is not awaited, so its outcome, including any exception,
                // surfaces only when a later call awaits it.
                _listenDataPrefetch = GetAsync<RequestListenGet, ListenData>(
                        "api/Listen/Get",
                        new RequestListenGet
                        {
                            PrivateToken = _settingsService.PrivateToken,
                            PublicToken = _settingsService.PublicToken,
                            Language = System.Globalization.CultureInfo.CurrentUICulture.Name,
                            SubmissionType = _userData.DefaultSubmissionType,
                            ExcludeFileID = _listenData.FileID
                        }
                    );
            }
            // An empty reply holds no recording, which the caller shows as none being left.
            if (_listenData == null) throw new APIStatusException(APIStatusCodeEnum.NoContent);
            //Check audio file valid (not corrupt)
            //If not valid, pass feedback and then raise exception which moves to next file
            if (!await _audioManager.VerifyAudio(_listenData.AudioDataMP4))
            {
                // Marks the recording's own feedback object as corrupt and reports it.
                // ListenFeedbackAsync then clears _listenData, so the next call moves on to the
                // prefetched recording instead of returning this one again.
                _listenData.Feedback.Response = FeedbackResponseEnum.Corrupt;
                await ListenFeedbackAsync(new RequestListenFeedback
                {
                    FileID = _listenData.FileID,
                    ForPublicToken = _listenData.FromPublicToken,
                    Feedback = _listenData.Feedback
                });
                throw new CorruptDataException();
            }
            return _listenData;
        }
        /// <summary>
        /// Stamps the stored tokens onto the request and sets the feedback sender, so the caller
        /// must supply Feedback. The cache is cleared only after the post succeeds; if it throws,
        /// ListenGetAsync keeps returning the same recording.
        /// </summary>
        public async Task ListenFeedbackAsync(RequestListenFeedback requestData)
        {
            requestData.PrivateToken = _settingsService.PrivateToken;
            requestData.PublicToken = _settingsService.PublicToken;
            requestData.Feedback.FromPublicToken = _settingsService.PublicToken;
            await SendAsync<RequestListenFeedback>("api/Listen/GiveFeedback", requestData);
            _listenData = null;
        }
        public async Task SubmissionRateFeedbackAsync(RequestSubmissionRateFeedback requestData)
        {
            requestData.PrivateToken = _settingsService.PrivateToken;
            requestData.PublicToken = _settingsService.PublicToken;
            await SendAsync<RequestSubmissionRateFeedback>("api/Submission/RateFeedback", requestData);
        }
        /// <summary>
        /// Uploads a recording, then keeps a local copy of the audio and a snapshot of its
        /// questions under the FileID the server returns.
        /// </summary>
        public async Task SubmissionUploadAsync(RequestSubmissionUpload requestData)
        {
            requestData.PrivateToken = _settingsService.PrivateToken;
            requestData.PublicToken = _settingsService.PublicToken;
            var submissionData = await GetAsync<RequestSubmissionUpload, UserSubmissionSummaryData>(
                "api/Submission/Upload",
                requestData
            );
            // FileMode.Create overwrites any file that already holds that ID.
            var filename = Path.Combine(FileSystem.AppDataDirectory, submissionData.FileID);
            //Copy to local storage for future playback
            using (FileStream writerStream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite))
            {
                await writerStream.WriteAsync(requestData.AudioDataMP4, 0, requestData.AudioDataMP4.Length);
            }
            // Writes the FileID.questions snapshot from the current resources, so later reads show
            // the wording as it was at upload time.
            QuestionManager.Populate(submissionData.FileID, submissionData.Questions.ToArray());
            _userDataLastCheck = null; // To trigger forced update next call
        }
        /// <summary>
        /// Empty tokens make the next UserGetAsync register a new account. Nothing is sent to the
        /// server here.
        /// </summary>
        public async Task UserResetTokensAsync()
        {
            _settingsService.PrivateToken = "";
            _settingsService.PublicToken = "";
            _userDataLastCheck = null; // To trigger forced update next call
            _userData = null;
        }
        /// <summary>
        /// Takes one of three paths: register when either token is empty, return the cache when it
        /// was fetched within the interval, or ask the server and keep the cache on NoChange.
        /// </summary>
        public async Task<UserData> UserGetAsync()
        {
            if (_accountDeleted) throw new Exception("Account Deleted");
            if (string.IsNullOrEmpty(_settingsService.PrivateToken) || string.IsNullOrEmpty(_settingsService.PublicToken))
            {
                _userData = await GetAsync<RequestUserRegister, UserData>(
                    "api/User/Register",
                    new RequestUserRegister
                    {
                        DeviceInfo = $"{DeviceInfo.Platform} {DeviceInfo.VersionString} {DeviceInfo.Model}",
                        Version = AppInfo.VersionString
                    }
                );
                // Populate settings data for local use
                _settingsService.PrivateToken = _userData.PrivateToken;
                _settingsService.PublicToken = _userData.PublicToken;
                // Grab new data so no need to attempt another retrieve
                _userDataLastCheck = DateTime.UtcNow;
                return _userData;
            }
            else if (_userData != null && _userDataLastCheck.HasValue)
            {
                //Less than 10 mins since last call - Return existing data as no change expect
                if (_userDataLastCheck.Value.AddMinutes(API_USERDATAREFRESHINTERVALINMINUTES) > DateTime.UtcNow)
                {
                    return _userData;
                }
            }
            // Reached when no cache is held, the last check time was cleared, or the interval has
            // passed. For example, with a last check at 12:00 UTC and a 10-minute interval, a call
            // at 12:09 returns the cache because 12:10 is later than 12:09, while a call at 12:11
            // comes here.
            try
            {
                _userData = await GetAsync<RequestUserGet, UserData>(
                    "api/User/Get",
                    new RequestUserGet
                    {
                        PrivateToken = _settingsService.PrivateToken,
                        PublicToken = _settingsService.PublicToken,
                        LastCheckTime = _userDataLastCheck,
                        Version = AppInfo.VersionString
                    }
                );
            }
            catch (APIStatusException ex) when (ex.StatusCode == APIStatusCodeEnum.NoChange)
            {
                //Not modified since last check so return locally stored data and do not update
            }
            // Skipped when any other exception escapes, so the next call tries the server again.
            _userDataLastCheck = DateTime.UtcNow;
            return _userData;
        }
        /// <summary>
        /// Tokens are cleared and the flag is set only after the delete request succeeds, so a
        /// failed request leaves the account usable.
        /// </summary>
        public async Task UserDeleteAccountAsync()
        {
            await SendAsync<RequestUserDeleteAccount>(
                "api/User/DeleteAccount",
                new RequestUserDeleteAccount
                {
                    PrivateToken = _settingsService.PrivateToken,
                    PublicToken = _settingsService.PublicToken
                }
            );
            await UserResetTokensAsync();
            _accountDeleted = true;
        }
        public async Task<UserData> UserPurchaseAsync()
        {
            // Replaces the cached user data but leaves _userDataLastCheck alone, so the refresh
            // interval still counts from the earlier check.
            _userData = await GetAsync<RequestUserPurchase, UserData>(
                "api/User/Purchase",
                new RequestUserPurchase
                {
                    PrivateToken = _settingsService.PrivateToken,
                    PublicToken = _settingsService.PublicToken
                }
            );
            return _userData;
        }
    }
}
