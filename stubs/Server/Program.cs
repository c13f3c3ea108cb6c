// Stands in for the app's server, which is not part of this code: a small in-memory replacement
// written from DataService's calls (PeldaLin.MobileApp/Services/DataService.cs) and the
// request and data classes in PeldaLin.Common.
//   dotnet run --project stubs/Server [--urls http://127.0.0.1:5080] [--min-version 1.2]
// Requests come in as BSON, as DataService writes them; answers go out as Newtonsoft JSON.
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using PeldaLin.Common.Requests;
using PeldaLin.Server;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // no line per request

var minVersionText = builder.Configuration["min-version"];
var minVersion = Store.ParseVersion(minVersionText);
if (!string.IsNullOrEmpty(minVersionText) && minVersion == null)
    throw new ArgumentException($"--min-version: not a version: {minVersionText}");

var store = new Store(minVersion);
var app = builder.Build();

Route<RequestUserRegister>("api/User/Register", store.Register);
Route<RequestUserGet>("api/User/Get", store.UserGet);
Route<RequestUserDeleteAccount>("api/User/DeleteAccount", store.DeleteAccount);
Route<RequestSubmissionUpload>("api/Submission/Upload", store.Upload);
Route<RequestSubmissionRateFeedback>("api/Submission/RateFeedback", store.RateFeedback);
Route<RequestListenGet>("api/Listen/Get", store.ListenGet);
Route<RequestListenFeedback>("api/Listen/GiveFeedback", store.GiveFeedback);

app.Run();

void Route<T>(string path, Func<T, Reply> handle) where T : class =>
    app.MapPost(path, async (HttpRequest http) =>
    {
        var request = await ReadBson<T>(http);
        var reply = request == null ? new Reply(StatusCodes.Status400BadRequest) : handle(request);
        return reply.Json == null
            ? Results.StatusCode(reply.Status)
            : Results.Content(reply.Json, "application/json", statusCode: reply.Status);
    });

// DataService sends a BsonDataWriter + JsonSerializer body; null when it cannot be read as T.
static async Task<T> ReadBson<T>(HttpRequest http) where T : class
{
    var body = new MemoryStream();
    await http.Body.CopyToAsync(body); // Kestrel allows no synchronous reads
    body.Position = 0;
    try
    {
        // BSON dates are UTC; read them as UTC (the reader's default turns them into local time).
        using var reader = new BsonDataReader(body) { DateTimeKindHandling = DateTimeKind.Utc };
        return new JsonSerializer().Deserialize<T>(reader);
    }
    catch (JsonException)
    {
        return null;
    }
}
