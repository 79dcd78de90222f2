/*
 * Holds the fields every parse result shares: the original name, the title found, year,
 * confidence, content kind, cover links, description and genres. Genres starts as an empty list,
 * so RoutingCriteria can search it without a null check.
 */
using System.Collections.Generic;
using TagLib;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Documents;
using CylaVan.Services;

namespace CylaVan.Models
{
    public class ParsedMediaBase
    {
        public string OriginalName { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsTv { get; set; }
        public ContentType ContentType { get; set; }
        public int? Year { get; set; }
        public int Confidence { get; set; }
        public string? CoverUrl { get; set; }
        public string? CoverLocal { get; set; }
        public string? Description { get; set; }
        public string DebugInfo { get; set; } = "";
        public List<string> Genres { get; set; } = new List<string>();
    }
}
