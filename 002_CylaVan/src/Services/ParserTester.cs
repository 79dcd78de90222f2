/*
 * Exposes the parser and path builder for troubleshooting, and replays a title-cleanup sequence as
 * a list of readable steps. GetDebugSteps strips the extension and then tries the TV pattern
 * first; a match ends the trace with the cleaned TV title. Otherwise the name goes through regex
 * passes in a fixed order, and each pass logs only when it changed the string. A parenthesized
 * year ends the trace early. Scene tags come from the settings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CylaVan.Models;

namespace CylaVan.Services
{
    /// <summary>
    /// Runs filename parsing and destination path building on demand,
    /// for troubleshooting the parser and path builder.
    /// </summary>
    public sealed class ParserTester
    {
        private readonly AppSettings _settings;
        private readonly MediaParser _parser;
        private readonly PathBuilderService _paths;

        /// <summary>
        /// Lazily captures the title up to the last separator run before SxxEyy. For example,
        /// "Show.Name.S01E02.720p" gives title "Show.Name", season "01" and episode "02". Only this
        /// prefix must match, so the rest of the name is ignored.
        /// </summary>
        private static readonly Regex TvPattern = new Regex(
            @"^(?<title>.+?)[\.\s_-]+S(?<season>\d{1,2})E(?<episode>\d{1,3})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public ParserTester(AppSettings settings, MediaParser parser, PathBuilderService paths)
        {
            _settings = settings;
            _parser = parser;
            _paths = paths;
        }

        public Task<ParsedMediaBase> ParseAndEnrichAsync(string filename)
            => _parser.ParseAndEnrichAsync(filename);

        public string BuildTvDestination(ParsedMediaBase parsed) => _paths.BuildTvPath(parsed);
        public string BuildMovieDestination(ParsedMediaBase parsed) => _paths.BuildMoviePath(parsed);

        /// <summary>
        /// Runs the title-cleanup passes step by step,
        /// returning the intermediate state after each pass.
        /// </summary>
        public string[] GetDebugSteps(string filename)
        {
            var steps = new List<string>();
            var fileNameOnly = System.IO.Path.GetFileName(filename);
            steps.Add($"Original: {fileNameOnly}");

            // The extension is dropped before any matching, so "Movie.2010.mkv" becomes
            // "Movie.2010".
            var name = System.IO.Path.GetFileNameWithoutExtension(filename);
            steps.Add($"Base name: {name}");

            var tvMatch = TvPattern.Match(name);
            // A TV match returns at once, so none of the tag-stripping passes below run for
            // episodes.
            if (tvMatch.Success)
            {
                var rawTitle = tvMatch.Groups["title"].Value;
                var season = tvMatch.Groups["season"].Value;
                var episode = tvMatch.Groups["episode"].Value;
                steps.Add($"Detected TV pattern: title='{rawTitle.Trim()}' season={season} episode={episode}");
                steps.Add("Clean TV title: " + MediaParser.CleanTvTitle(rawTitle));
                return steps.ToArray();
            }

            string current;
            string before;

            current = name;
            steps.Add("Step 0: Start with: " + current);

            // Each pass saves the string first and logs only if it changed, so the number of steps
            // varies by input.
            before = current;
            current = Regex.Replace(current, @"(?i)\b(AAC(?:\d(?:\.\d)?)?|AC3|EAC3|DTS(?:-HD)?|TRUEHD|ATMOS|DDP|DD5\.1|DDP5\.1|2CH|6CH|8CH)\b", "", RegexOptions.IgnoreCase);
            if (current != before) steps.Add("Strip audio tags -> " + current);

            before = current;
            // This runs while dots are still present, so "5.1" matches as well as "51" or "5 1".
            current = Regex.Replace(current, @"(?i)\b(5[\.\s]?1|7[\.\s]?1)\b", "", RegexOptions.IgnoreCase);
            if (current != before) steps.Add("Strip channel tags -> " + current);

            before = current;
            current = Regex.Replace(current, @"(?i)\b(1080p|720p|2160p|480p|4k|8k)\b", "", RegexOptions.IgnoreCase);
            if (current != before) steps.Add("Strip resolution tags -> " + current);

            before = current;
            current = Regex.Replace(current, @"(?i)\b(x265|x264|h\.?264|h\.?265|hevc)\b", "", RegexOptions.IgnoreCase);
            if (current != before) steps.Add("Strip codec tags -> " + current);

            before = current;
            current = Regex.Replace(current, @"(?i)\b(10bit|8bit)\b", "", RegexOptions.IgnoreCase);
            if (current != before) steps.Add("Strip bit depth tags -> " + current);

            before = current;
            current = Regex.Replace(current, @"(?i)\b(hdrip|hdr|webrip|web\-dl|bluray|brrip|dvdrip|remux|rip)\b", "", RegexOptions.IgnoreCase);
            if (current != before) steps.Add("Strip source tags -> " + current);

            before = current;
            // Underscores and runs of dots become single spaces, and hyphens are kept for the
            // group-tag and hyphen passes later.
            current = current.Replace('_', ' ');
            current = Regex.Replace(current, @"[\.]+", " ");
            if (current != before) steps.Add("Normalize separators -> " + current);

            // A year in parentheses marks the end of the title, and everything from it onward is
            // discarded. For example, "Movie Name (1999) Extra" gives "Movie Name".
            var earlyParen = Regex.Match(current, @"\((19\d{2}|20\d{2})\)");
            if (earlyParen.Success)
            {
                var result = current[..earlyParen.Index].Trim();
                steps.Add("Found parenthesized year -> result: " + result);
                return steps.ToArray();
            }

            // The year is only reported here. Bare years are removed after the tag passes, so they
            // don't cut the string yet.
            var yearMatch = Regex.Match(current, @"\b(19\d{2}|20\d{2})\b");
            if (yearMatch.Success)
            {
                steps.Add("Detected year: " + yearMatch.Value);
            }

            // Each configured tag is escaped and removed as a whole word, ignoring case. Blank
            // entries are skipped.
            foreach (var tag in _settings.SceneTags)
            {
                if (string.IsNullOrWhiteSpace(tag)) continue;
                var escaped = Regex.Escape(tag);
                before = current;
                current = Regex.Replace(current, $@"\b{escaped}\b", "", RegexOptions.IgnoreCase);
                if (current != before) steps.Add("Strip scene tag '" + tag + "' -> " + current);
            }

            before = current;
            current = Regex.Replace(current, @"(?i)\b(PROPER|REPACK|REAL|FINAL|UNCUT|EXTENDED|UNRATED|INTERNAL|MULTI|REMASTERED|DIRECTORS\.?CUT|DC)\b", "", RegexOptions.IgnoreCase);
            if (current != before) steps.Add("Strip edition tags -> " + current);

            before = current;
            // Removes a hyphen-attached suffix at the very end, so "Movie 2010-GRP" becomes "Movie
            // 2010".
            current = Regex.Replace(current, @"-[A-Za-z0-9]+$", "", RegexOptions.IgnoreCase);
            if (current != before) steps.Add("Strip trailing group tag -> " + current);

            before = current;
            // Every standalone four-digit year from 1900 to 2099 is removed, wherever it appears.
            current = Regex.Replace(current, @"\b(19\d{2}|20\d{2})\b", "");
            if (current != before) steps.Add("Remove bare year -> " + current);

            before = current;
            // Tag removal can leave dangling hyphens and doubled spaces, so these are trimmed and
            // collapsed.
            current = Regex.Replace(current, @"^\s*-\s*", "");
            current = Regex.Replace(current, @"\s*-\s*$", "");
            current = Regex.Replace(current, @"\s{2,}", " ").Trim();
            if (current != before) steps.Add("Cleanup whitespace/hyphens -> " + current);

            steps.Add("Final cleaned title: " + current);
            return steps.ToArray();
        }
    }
}
