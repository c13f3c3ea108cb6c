// Stands in for the app's server (not part of this code): the users, submissions, audio and
// feedback it would keep, held in memory and lost when the program stops.
using System.Security.Cryptography;
using Newtonsoft.Json;
using PeldaLin.Common;
using PeldaLin.Common.Data;
using PeldaLin.Common.Requests;

namespace PeldaLin.Server;

/// <summary>A status code and, when there is one, the JSON body to send with it.</summary>
public record Reply(int Status, string Json = null)
{
    public static Reply Of(object body) => new(200, JsonConvert.SerializeObject(body));
}

public class Store
{
    class User
    {
        public UserData Data;
        public DateTime ChangedUtc;
    }

    class Submission
    {
        public SubmissionData Data;               // the full record; never sent back
        public UserSubmissionSummaryData Summary; // the same object sits in the owner's Submissions
        public byte[] Mp4;
        public Dictionary<string, FeedbackResponseEnum> OwnerRatings = new();
    }

    const int BadRequest = 400, Forbidden = 403;

    readonly object _lock = new();
    readonly Dictionary<string, User> _users = new();             // by public token
    readonly Dictionary<string, Submission> _submissions = new(); // by FileID
    readonly Version _minVersion;

    public Store(Version minVersion) => _minVersion = minVersion;

    public Reply Register(RequestUserRegister req)
    {
        if (TooOld(req.Version)) return new((int)APIStatusCodeEnum.UpdateApp);
        lock (_lock)
        {
            var user = new User
            {
                Data = new UserData
                {
                    PublicToken = NewToken(16),
                    PrivateToken = NewToken(32),
                    DeviceInfo = req.DeviceInfo,
                    DefaultUserLanguage = req.Language,
                    AccountCreateDate = DateTime.UtcNow,
                }
            };
            _users[user.Data.PublicToken] = user;
            Touch(user);
            return Reply.Of(user.Data);
        }
    }

    public Reply UserGet(RequestUserGet req)
    {
        lock (_lock)
        {
            var user = Find(req.PublicToken, req.PrivateToken);
            if (user == null) return new((int)APIStatusCodeEnum.UserNotFound);
            if (TooOld(req.Version)) return new((int)APIStatusCodeEnum.UpdateApp);
            // LastCheckTime is the client's UTC clock, cut to milliseconds by BSON; a change in
            // that same millisecond is sent again rather than missed.
            if (req.LastCheckTime.HasValue && user.ChangedUtc <= req.LastCheckTime.Value.ToUniversalTime())
                return new((int)APIStatusCodeEnum.NoChange);
            return Reply.Of(user.Data);
        }
    }

    public Reply Upload(RequestSubmissionUpload req)
    {
        lock (_lock)
        {
            var user = Find(req.PublicToken, req.PrivateToken);
            if (user == null) return new((int)APIStatusCodeEnum.UserNotFound);
            var data = req.SubmissionData;
            if (data == null || req.AudioDataMP4 == null || req.AudioDataMP4.Length == 0) return new(BadRequest);
            // APIStatusCodeEnum has no code for this refusal; 403 is an error to DataService.
            if (user.Data.SubmissionAvailable < 1) return new(Forbidden);

            var u = user.Data;
            var now = DateTime.UtcNow;
            // The server owns the identity and the user figures that decide
            // TotalRequestedNumberOfReviews; the client's values for them are not trusted.
            data.FileID = Guid.NewGuid().ToString("N");
            data.PublicToken = u.PublicToken;
            data.PrivateToken = u.PrivateToken;
            data.SubmissionDateUTC = now;
            data.Purchased = false; // purchases are not served here
            data.UserSubmissionCount = u.SubmissionCount;
            data.UserNaughtyPoints = u.NaughtyPoints;
            data.UserQuality = u.Quality;
            data.UserSubmissionFeedbackRatio = u.FeedbackGiven_Count / (double)Math.Max(1, u.SubmissionCount);
            data.Questions ??= new List<QuestionEnum>();
            data.Feedback = new List<FeedbackData>();

            var summary = new UserSubmissionSummaryData
            {
                FileID = data.FileID,
                Description = data.Description,
                Status = SumbissionStatusEnum.Awaiting,
                Phrase = data.Phrase,
                SubmissionDateUTC = now,
                LastUpdateDateUTC = now,
                Questions = new List<QuestionEnum>(data.Questions),
            };
            _submissions[data.FileID] = new Submission
            {
                Data = data, Summary = summary, Mp4 = req.AudioDataMP4
            };
            u.Submissions.Add(summary);
            u.SubmissionCount++;
            Touch(user);
            return Reply.Of(summary);
        }
    }

    public Reply ListenGet(RequestListenGet req)
    {
        lock (_lock)
        {
            var user = Find(req.PublicToken, req.PrivateToken);
            if (user == null) return new((int)APIStatusCodeEnum.UserNotFound);
            // Language is not used to pick: every submission is open to every listener.
            var next = _submissions.Values
                .Where(s => s.Data.PublicToken != user.Data.PublicToken
                    && s.Data.FileID != req.ExcludeFileID
                    && s.Summary.Status != SumbissionStatusEnum.Completed
                    && s.Summary.Status != SumbissionStatusEnum.Reported
                    && (req.SubmissionType == null || s.Data.SubmissionType == req.SubmissionType)
                    && !s.Data.Feedback.Any(f => f.FromPublicToken == user.Data.PublicToken))
                .OrderBy(s => s.Data.Feedback.Count).ThenBy(s => s.Data.SubmissionDateUTC)
                .FirstOrDefault();
            if (next == null) return new((int)APIStatusCodeEnum.NoContent);
            return Reply.Of(new ListenData
            {
                FileID = next.Data.FileID,
                SubmissionDateTime = next.Data.SubmissionDateUTC,
                Phrase = next.Data.Phrase,
                AllowComments = next.Data.AllowComments,
                AudioDataMP4 = next.Mp4,
                FromPublicToken = next.Data.PublicToken,
                Feedback = new FeedbackData
                {
                    Response = FeedbackResponseEnum.None,
                    Questions = next.Data.Questions.Select(q => new QuestionAnswerData { Question = q }).ToList(),
                },
            });
        }
    }

    public Reply GiveFeedback(RequestListenFeedback req)
    {
        lock (_lock)
        {
            var giver = Find(req.PublicToken, req.PrivateToken);
            if (giver == null) return new((int)APIStatusCodeEnum.UserNotFound);
            if (req.Feedback == null) return new(BadRequest);
            // A submission deleted with its owner, or already rated by this giver, takes the
            // feedback without effect, so the app moves on to the next recording.
            if (req.FileID == null || !_submissions.TryGetValue(req.FileID, out var sub)) return new(200);
            if (req.ForPublicToken != null && req.ForPublicToken != sub.Data.PublicToken) return new(BadRequest);
            if (sub.Data.PublicToken == giver.Data.PublicToken) return new(BadRequest);
            if (sub.Data.Feedback.Any(f => f.FromPublicToken == giver.Data.PublicToken)) return new(200);

            var fb = req.Feedback;
            fb.FromPublicToken = giver.Data.PublicToken;
            fb.Questions ??= new List<QuestionAnswerData>();
            sub.Data.Feedback.Add(fb);
            // The owner's summary gets its own copy: its Response later carries the owner's rating.
            sub.Summary.Feedback.Add(Copy(fb));
            sub.Summary.LastUpdateDateUTC = DateTime.UtcNow;

            var owner = _users[sub.Data.PublicToken];
            // Corrupt is treated as a report of a broken recording: the submission is no longer
            // served, but it counts against no one.
            bool report = fb.Response == FeedbackResponseEnum.Report;
            if (report || fb.Response == FeedbackResponseEnum.Corrupt)
                sub.Summary.Status = SumbissionStatusEnum.Reported;
            else if (sub.Summary.Status != SumbissionStatusEnum.Reported)
                sub.Summary.Status = sub.Data.Feedback.Count >= sub.Data.TotalRequestedNumberOfReviews
                    ? SumbissionStatusEnum.Completed
                    : SumbissionStatusEnum.InProgress;

            giver.Data.FeedbackGiven_Count++;
            owner.Data.FeedbackRecieved_Count++;
            if (report)
            {
                giver.Data.FeedbackGiven_OthersReportedCount++;
                owner.Data.SubmissionReportedCount++;
            }
            Touch(giver);
            Touch(owner);
            return new(200);
        }
    }

    public Reply RateFeedback(RequestSubmissionRateFeedback req)
    {
        lock (_lock)
        {
            var owner = Find(req.PublicToken, req.PrivateToken);
            if (owner == null) return new((int)APIStatusCodeEnum.UserNotFound);
            if (req.Response == FeedbackResponseEnum.Corrupt) return new(BadRequest);
            if (req.FileID == null || !_submissions.TryGetValue(req.FileID, out var sub)
                || sub.Data.PublicToken != owner.Data.PublicToken) return new(BadRequest);
            var fb = sub.Summary.Feedback.FirstOrDefault(f => f.FromPublicToken == req.FromPublicToken);
            if (fb == null) return new(BadRequest);

            sub.OwnerRatings.TryGetValue(fb.FromPublicToken, out var old);
            sub.OwnerRatings[fb.FromPublicToken] = req.Response;
            fb.Response = req.Response;
            sub.Summary.LastUpdateDateUTC = DateTime.UtcNow;
            Touch(owner);

            // The reviewer may have deleted its account since; then only the owner's side changes.
            if (_users.TryGetValue(fb.FromPublicToken, out var reviewer) && old != req.Response)
            {
                Count(reviewer.Data, old, -1);
                Count(reviewer.Data, req.Response, +1);
                Touch(reviewer);
            }
            return new(200);
        }
    }

    public Reply DeleteAccount(RequestUserDeleteAccount req)
    {
        lock (_lock)
        {
            var user = Find(req.PublicToken, req.PrivateToken);
            if (user == null) return new((int)APIStatusCodeEnum.UserNotFound);
            foreach (var s in user.Data.Submissions) _submissions.Remove(s.FileID);
            _users.Remove(user.Data.PublicToken);
            return new(200);
        }
    }

    static void Count(UserData u, FeedbackResponseEnum response, int by)
    {
        if (response == FeedbackResponseEnum.Like) u.FeedbackRecieved_LikedCount += by;
        else if (response == FeedbackResponseEnum.Dislike) u.FeedbackRecieved_DislikedCount += by;
        else if (response == FeedbackResponseEnum.Report) u.FeedbackRecieved_ReportedCount += by;
    }

    /// <summary>Marks the user changed for User/Get's 304 rule, after settling its derived fields.</summary>
    static void Touch(User user)
    {
        user.Data.SubmissionAvailable = user.Data.Submissions.Any(s =>
            s.Status == SumbissionStatusEnum.Awaiting || s.Status == SumbissionStatusEnum.InProgress) ? 0 : 1;
        user.ChangedUtc = DateTime.UtcNow;
    }

    User Find(string publicToken, string privateToken) =>
        publicToken != null && _users.TryGetValue(publicToken, out var u) && u.Data.PrivateToken == privateToken ? u : null;

    /// <summary>A missing or unreadable version counts as too old once a lowest version is set.</summary>
    bool TooOld(string version) => _minVersion != null && !(ParseVersion(version) >= _minVersion);

    /// <summary>
    /// Reads the leading digits and dots ("1.4.2-beta" is 1.4.2) with missing parts as 0, so that
    /// "2" and "2.0.0" compare equal; null when there is no number.
    /// </summary>
    public static Version ParseVersion(string text)
    {
        var digits = new string((text ?? "").Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).TrimEnd('.');
        if (!digits.Contains('.')) digits += ".0";
        if (!Version.TryParse(digits, out var v)) return null;
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    static FeedbackData Copy(FeedbackData f) => new()
    {
        Response = f.Response,
        FromPublicToken = f.FromPublicToken,
        Comment = f.Comment,
        Questions = f.Questions.Select(q => new QuestionAnswerData { Question = q.Question, Answer = q.Answer }).ToList(),
    };
}
