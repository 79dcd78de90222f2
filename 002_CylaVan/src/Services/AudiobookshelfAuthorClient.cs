using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace CylaVan.Services;

/// <summary>The outcome of pushing one author's details to Audiobookshelf.</summary>
public sealed record AudiobookshelfPushResult(
    int Matched, int BioUpdated, int PhotoUpdated, int AsinUpdated,
    string? Error, string? PhotoNote = null)
{
    public bool Ok => Error == null;

    /// <summary>
    /// The photo note is appended after any of the three messages except a failure, so it still
    /// shows when the author already had everything else.
    /// </summary>
    public string Summary => Error != null
        ? $"Audiobookshelf push failed: {Error}"
        : Matched == 0
            ? "Audiobookshelf has no author with that name."
            : (BioUpdated + PhotoUpdated + AsinUpdated == 0
                ? "Audiobookshelf already has this author's details."
                : "Updated Audiobookshelf (" + string.Join(", ", new[]
                  {
                      BioUpdated > 0 ? "bio" : null, PhotoUpdated > 0 ? "photo" : null,
                      AsinUpdated > 0 ? "ASIN" : null
                  }.Where(p => p != null)) + ").") + (PhotoNote == null ? "" : " Photo not sent: " + PhotoNote + ".");
}

/// <summary>
/// Sends an author's bio, photo and ASIN into the Audiobookshelf book libraries.
/// </summary>
public sealed class AudiobookshelfAuthorClient
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly HttpClient _http;
    private readonly Action<string> _log;

    /// <summary>
    /// A photo reply smaller than this is taken for a blank placeholder rather than a real picture,
    /// so it's refused before the request is ever made.
    /// </summary>
    public const int MinPlausiblePhotoBytes = 1_000;

    public AudiobookshelfAuthorClient(Action<string> log, HttpMessageHandler? handler = null)
    {
        _log = log;
        // A supplied handler gets its own client that leaves the handler undisposed, so the caller
        // keeps ownership; otherwise one static client is shared to avoid opening new sockets per
        // instance.
        _http = handler != null
            ? new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) }
            : SharedHttp;
    }

    /// <summary>Turns what the user typed into an http(s) base address ending in a slash, or null when
    /// it isn't one. A missing scheme is taken as http.</summary>
    public static string? NormalizeBaseUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var text = url.Trim();
        if (!text.Contains("://", StringComparison.Ordinal))
            text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
    }

    /// <summary>Compares two author names ignoring case and runs of spaces.</summary>
    public static bool SameName(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(Collapse(a), Collapse(b), StringComparison.OrdinalIgnoreCase);

    private static string Collapse(string s) =>
        string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Checks the token and lists the libraries that hold books, so the user learns on save
    /// that the connection works rather than on the first book it fails on.</summary>
    public async Task<(bool Ok, string Message)> TestConnectionAsync(
        string serverUrl, string token, CancellationToken ct = default)
    {
        var baseUrl = NormalizeBaseUrl(serverUrl);
        if (baseUrl == null) return (false, "Enter the server address, for example http://localhost:13378");
        if (string.IsNullOrWhiteSpace(token)) return (false, "Enter an API token (Audiobookshelf → Settings → Users → your user → API token).");
        try
        {
            var libraries = await GetBookLibrariesAsync(baseUrl, token, ct);
            // One library gives "1 book library", any other count "N book libraries", including
            // zero.
            return (true, $"Connected — {libraries.Count} book librar{(libraries.Count == 1 ? "y" : "ies")}.");
        }
        catch (Exception ex)
        {
            return (false, Describe(ex));
        }
    }

    /// <summary>
    /// Finds the author across the book libraries and writes the bio, photo and ASIN where they differ —
    /// one PATCH per author, which is all Audiobookshelf offers. The photo is uploaded by the server
    /// itself, so the URL has to answer from there: checked first, so a picture that isn't there fails
    /// in words instead of showing up afterwards as a blank image in the library.
    /// </summary>
    public async Task<AudiobookshelfPushResult> PushAuthorAsync(
        string serverUrl, string token, string authorName, string? bio, string? photoUrl,
        string? asin = null, CancellationToken ct = default)
    {
        var baseUrl = NormalizeBaseUrl(serverUrl);
        if (baseUrl == null) return new AudiobookshelfPushResult(0, 0, 0, 0, "no server address");
        try
        {
            var libraries = await GetBookLibrariesAsync(baseUrl, token, ct);
            foreach (var libraryId in libraries)
            {
                using var doc = await GetJsonAsync(
                    baseUrl + $"api/libraries/{libraryId}/authors", token, ct);
                // A reply without an authors array is treated as an empty library rather than an
                // error.
                if (!doc.RootElement.TryGetProperty("authors", out var authors)) continue;
                foreach (var author in authors.EnumerateArray())
                {
                    // A name match is case-insensitive and ignores extra spaces, so "Jane  Doe"
                    // matches "jane doe"; blank names never match.
                    if (!SameName(Str(author, "name"), authorName)) continue;
                    var id = Str(author, "id");
                    // An author without a string id can't be addressed by the PATCH, so it is
                    // passed over and the search goes on.
                    if (id == null) continue;

                    // The server's own bio, so the library can be left alone when it already has the
                    // same text rather than re-written on every push.
                    var currentBio = Str(author, "description");

                    // Fields that aren't changing are left out of the PATCH body altogether.
                    var body = new StringBuilder();
                    // Same rule as the ASIN: null leaves the server's bio alone, and comparison is
                    // exact, so a change only in case or whitespace is still sent.
                    var bioUpdated = bio != null && bio != currentBio;
                    if (bioUpdated)
                        body.Append($",\"description\":{JsonSerializer.Serialize(bio)}");
                    // A null asin means "leave as is"; an empty string differs from the server's
                    // value and is sent, clearing it.
                    var asinUpdated = asin != null && asin != Str(author, "asin");
                    if (asinUpdated)
                        body.Append($",\"asin\":{JsonSerializer.Serialize(asin)}");

                    // Only touch the picture when the author has none yet, so the same photo isn't
                    // re-downloaded on every push and every library refresh.
                    string? photoNote = null;
                    var photoUpdated = false;
                    // This rescans the same list for the matched id; an imagePath present and not
                    // null counts as having a photo, and a missing property counts as none.
                    var hasPhoto = photoUrl != null && authors.EnumerateArray().Any(
                            a => Str(a, "id") == id && a.TryGetProperty("imagePath", out var img)
                                 && img.ValueKind != JsonValueKind.Null);
                    if (photoUrl != null && !hasPhoto)
                    {
                        // The URL has to be downloadable by the server itself, so it's checked here
                        // first.
                        var trouble = await CheckPhotoUrlAsync(photoUrl, ct);
                        if (trouble == null)
                        {
                            body.Append($",\"imageUrl\":{JsonSerializer.Serialize(photoUrl)}");
                            photoUpdated = true;
                        }
                        else
                            photoNote = trouble;
                    }

                    // An empty body means nothing differs, so no request is made and the author
                    // still counts as matched with zero updates.
                    if (body.Length > 0)
                    {
                        // The builder holds only fields each written with a leading comma; the
                        // first comma becomes the opening brace, so {"description":"x","asin":"y"}
                        // comes out without a stray separator.
                        body[0] = '{';
                        body.Append('}');
                        await SendAsync(HttpMethod.Patch, baseUrl + $"api/authors/{id}",
                            token, body.ToString(), ct);
                        _log($"Audiobookshelf: updated {authorName}.");
                    }
                    // The first matching author ends the whole push: libraries after this one are
                    // not searched, and Matched is never more than 1.
                    return new AudiobookshelfPushResult(1,
                        bioUpdated ? 1 : 0, photoUpdated ? 1 : 0, asinUpdated ? 1 : 0, null, photoNote);
                }
            }
            return new AudiobookshelfPushResult(0, 0, 0, 0, null);
        }
        catch (Exception ex)
        {
            // Any failure, including a bad token or an unreachable server, is turned into an Error
            // result instead of being thrown to the caller.
            _log($"Audiobookshelf: failed to update {authorName} — {ex.Message}");
            return new AudiobookshelfPushResult(0, 0, 0, 0, Describe(ex));
        }
    }

    /// <summary>Returns the reason when the URL would come back with nothing worth having, null when it
    /// will. A HEAD isn't enough — the body has to be fetched, and then its length is the only thing
    /// that tells a placeholder apart.</summary>
    private async Task<string?> CheckPhotoUrlAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return "the Photo URL isn't a web address";

        try
        {
            using var resp = await _http.GetAsync(uri, ct);
            if (!resp.IsSuccessStatusCode)
                return $"the Photo URL answered {(int)resp.StatusCode}";
            // The whole picture is read so a blank placeholder is told apart from a real one by size.
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            // A reply under 1,000 bytes, such as a 43-byte blank GIF, is refused; 1,000 bytes and
            // over is accepted.
            return bytes.Length < MinPlausiblePhotoBytes
                ? "the Photo URL returns no real picture (a blank placeholder)"
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "the Photo URL couldn't be downloaded";
        }
    }

    /// <summary>Every library that stores books — "podcast" libraries can't hold a book author.</summary>
    private async Task<List<string>> GetBookLibrariesAsync(
        string baseUrl, string token, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(baseUrl + "api/libraries", token, ct);
        var books = new List<string>();
        if (doc.RootElement.TryGetProperty("libraries", out var libraries))
            foreach (var library in libraries.EnumerateArray())
                if (Str(library, "mediaType") == "book" && Str(library, "id") is { } id)
                    books.Add(id);
        return books;
    }

    private async Task<JsonDocument> GetJsonAsync(string url, string token, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, url, token);
        using var resp = await _http.SendAsync(req, ct);
        // A non-success status throws HttpRequestException carrying the status code, which
        // Describe turns into words.
        resp.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    private async Task SendAsync(HttpMethod method, string url, string token, string json, CancellationToken ct)
    {
        using var req = Request(method, url, token);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    private static HttpRequestMessage Request(HttpMethod method, string url, string token) =>
        new(method, url) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token.Trim()) } };

    /// <summary>
    /// Any non-string value, including null or a number, reads as null, so it is treated the same
    /// as a missing property.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Order matters: the status-specific cases must precede the bare HttpRequestException, which
    /// covers failures with no status code.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } => "the server rejected the API token",
        HttpRequestException { StatusCode: HttpStatusCode.Forbidden } =>
            "the API token isn't allowed to edit authors (use an admin user's token)",
        HttpRequestException { StatusCode: { } code } => $"the server answered {(int)code}",
        HttpRequestException => "couldn't reach the server",
        TaskCanceledException => "the server didn't answer in time",
        _ => ex.Message,
    };
}
