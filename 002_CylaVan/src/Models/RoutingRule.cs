/*
 * Holds one named routing rule: its priority, its target library, and a list of conditions that
 * must all hold for the rule to match.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using CylaVan.Services;

namespace CylaVan.Models
{
    public class RoutingRule : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private string _name = "";
        public string Name { get => _name; set { _name = value ?? ""; Notify(); } }

        private bool _enabled = true;
        public bool Enabled { get => _enabled; set { _enabled = value; Notify(); } }

        private int _priority = 100;
        public int Priority { get => _priority; set { _priority = value; Notify(); } }

        private List<RoutingCriteria> _criteria = new();
        /// <summary>
        /// Null becomes an empty list. Only replacing the whole list refreshes CriteriaSummary;
        /// adding or removing items, or editing a condition, raises nothing here.
        /// </summary>
        public List<RoutingCriteria> Criteria { get => _criteria; set { _criteria = value ?? new(); Notify(); Notify(nameof(CriteriaSummary)); } }

        private string _targetLibrary = "";
        public string TargetLibrary { get => _targetLibrary; set { _targetLibrary = value ?? ""; Notify(); } }

        [JsonIgnore]
        public string CriteriaSummary =>
            _criteria.Count == 0 ? "(no conditions)" :
            string.Join(" AND ", _criteria.Select(c => c.DisplayText));

        /// <summary>
        /// Matches only when the rule is enabled, has at least one condition and a target library,
        /// and every condition matches; conditions are checked in list order and checking stops at
        /// the first one that fails.
        /// </summary>
        public bool Matches(ParsedMediaBase parsed, string contentTypeHint) =>
            _enabled && _criteria.Count > 0 && !string.IsNullOrEmpty(_targetLibrary) &&
            _criteria.All(c => c.Matches(parsed, contentTypeHint));
    }
}
