/*
 * One commit entry read from changelog JSON; Cache fills its display strings after loading.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DORDEREN
{
    public class CommitEntry
    {
        [JsonPropertyName("rev")]
        public int Revision { get; set; }

        [JsonPropertyName("date")]
        public string Date { get; set; }

        [JsonPropertyName("author")]
        public string Author { get; set; }

        [JsonPropertyName("lines")]
        public List<string> Lines { get; set; }

        [JsonIgnore]
        public string Summary = string.Empty;

        [JsonIgnore]
        public string RevisionStr = string.Empty;

        public void Cache()
        {
            // Three lines give "3 items" and one gives "1 item"; a null Lines counts as 0.
            Summary = $"{Lines?.Count ?? 0} item{(Lines?.Count > 1 ? "s" : string.Empty)}";
            // E.g. revision 42 becomes r42, the text shown in the changelog table.
            RevisionStr = $"r{Revision}";
        }

    }
}
