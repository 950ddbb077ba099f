using Ellatix.ImGuiApi;
using System;
using Tomlet.Attributes;

namespace DORDEREN
{
    /// <summary>
    /// Identifies a column within a star catalog to read star data from.
    /// </summary>
    public class StarImportColumn
    {
        [TomlField("column")]
        public int Column = 0;

        /// <summary>
        /// Column is a zero-based index. The returned text has surrounding whitespace trimmed.
        /// </summary>
        public string Get(String[] columns)
        {
            if (!(columns.Length > Column)) throw new IndexOutOfRangeException($"Column {Column} not found");
            return columns[Column].Trim();
        }
    }

    /// <summary>
    /// Identifies a delimited columns where a sub-value is the import value.
    /// </summary>
    public class StarImportColumnSplit
    {
        [TomlField("column")]
        public int Column = 0;

        [TomlField("delimiter")]
        public string Delimiter = " ";


        public string[] GetParts(String[] columns)
        {
            if (!(columns.Length > Column)) throw new IndexOutOfRangeException($"Column {Column} not found");
            // Trimming first stops edge whitespace from producing empty parts, but repeated
            // delimiters inside the text still do.
            return columns[Column].Trim().Split(Delimiter);
        }
    }
}
