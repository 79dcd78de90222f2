/*
 * Tests one routing condition against a parsed result. Matches picks a matcher by Field and
 * inverts its answer when Negate is set. Video details come from whichever of the movie, combined
 * or TV parse types the result is; other types have none. Each setter also signals DisplayText,
 * and the two display properties are left out of JSON.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using CylaVan.Services;

namespace CylaVan.Models
{
    public class RoutingCriteria : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private RoutingCriteriaField _field;
        public RoutingCriteriaField Field { get => _field; set { _field = value; Notify(); Notify(nameof(DisplayText)); } }

        private bool _negate;
        public bool Negate { get => _negate; set { _negate = value; Notify(); Notify(nameof(DisplayText)); } }

        private string _value = "";
        /// <summary>
        /// Null is stored as an empty string; DisplayText then shows "(any)", while the genre,
        /// language and content-type matchers return false for it.
        /// </summary>
        public string Value { get => _value; set { _value = value ?? ""; Notify(); Notify(nameof(DisplayText)); } }

        [JsonIgnore]
        public string FieldDisplay => _field switch
        {
            RoutingCriteriaField.Genre => "Genre",
            RoutingCriteriaField.Language => "Language",
            RoutingCriteriaField.Resolution => "Resolution",
            RoutingCriteriaField.ContentType => "Content Type",
            _ => ""
        };

        [JsonIgnore]
        public string DisplayText
        {
            get
            {
                var fieldText = _field switch
                {
                    RoutingCriteriaField.Genre => "Genre",
                    RoutingCriteriaField.Language => "Language",
                    RoutingCriteriaField.Resolution => "Resolution",
                    RoutingCriteriaField.ContentType => "Content Type",
                    _ => ""
                };
                var valueDisplay = string.IsNullOrEmpty(_value) ? "(any)" : _value;
                return _negate ? $"NOT {fieldText}: {valueDisplay}" : $"{fieldText}: {valueDisplay}";
            }
        }

        public bool Matches(ParsedMediaBase parsed, string contentTypeHint)
        {
            var info = (parsed as ParsedMovieMedia)?.VideoInfo ?? (parsed as ParsedMedia)?.VideoInfo ?? (parsed as ParsedTvMedia)?.VideoInfo;
            // A Language test gives false outright when no video details or no audio languages are
            // known, and this return comes before negation, so a NOT Language condition also gives
            // false here. It also guarantees that MatchLanguage reads its first audio language
            // from a list that is not empty.
            if (_field == RoutingCriteriaField.Language && (info == null || info.AudioLanguages.Count == 0)) return false;

            bool match = _field switch
            {
                RoutingCriteriaField.Genre => MatchGenre(parsed),
                RoutingCriteriaField.Language => MatchLanguage(parsed),
                RoutingCriteriaField.Resolution => MatchResolution(parsed),
                RoutingCriteriaField.ContentType => MatchContentType(contentTypeHint),
                _ => false
            };
            return _negate ? !match : match;
        }

        private bool MatchGenre(ParsedMediaBase parsed) =>
            !string.IsNullOrEmpty(_value) && parsed.Genres.Any(g => string.Equals(g, _value, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Compares only the first audio language with Value, ignoring case, and also accepts a
        /// dash suffix on either side: Value "en-US" matches language "en", and language "en-GB"
        /// matches Value "en", but "eng" does not match "en".
        /// </summary>
        private bool MatchLanguage(ParsedMediaBase parsed)
        {
            if (string.IsNullOrEmpty(_value)) return false;
            var info = (parsed as ParsedMovieMedia)?.VideoInfo ?? (parsed as ParsedMedia)?.VideoInfo ?? (parsed as ParsedTvMedia)?.VideoInfo;
            if (info == null) return false;
            var lang = info.AudioLanguages[0];
            return string.Equals(lang, _value, System.StringComparison.OrdinalIgnoreCase) ||
                   _value.StartsWith(lang + "-", System.StringComparison.OrdinalIgnoreCase) ||
                   lang.StartsWith(_value + "-", System.StringComparison.OrdinalIgnoreCase);
        }

        private bool MatchResolution(ParsedMediaBase parsed)
        {
            var info = (parsed as ParsedMovieMedia)?.VideoInfo ?? (parsed as ParsedMedia)?.VideoInfo ?? (parsed as ParsedTvMedia)?.VideoInfo;
            if (info == null) return false;
            var actual = info.Resolution;
            // Spaces are removed and case is folded before comparing, so "1080 p" and "1080P" both
            // select full HD; any other text, including an empty value, makes the matcher return
            // false.
            return _value.Replace(" ", "").ToUpperInvariant() switch
            {
                "SD" => actual == ResolutionCategory.SD,
                "720P" => actual == ResolutionCategory.HD_720p,
                "1080P" => actual == ResolutionCategory.FHD_1080p,
                "4K" => actual == ResolutionCategory.UHD_4K,
                _ => false
            };
        }

        /// <summary>
        /// Compares the caller's content-type hint with Value, ignoring case; parsed.ContentType is
        /// not consulted.
        /// </summary>
        private bool MatchContentType(string contentTypeHint) =>
            !string.IsNullOrEmpty(_value) && string.Equals(contentTypeHint, _value, System.StringComparison.OrdinalIgnoreCase);
    }
}
