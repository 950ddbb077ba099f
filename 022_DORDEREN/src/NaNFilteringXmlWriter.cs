/*
 * Wraps another XmlWriter and rewrites numeric output: each attribute value is buffered between
 * WriteStartAttribute and WriteEndAttribute and forwarded only at the end, so a NaN or empty value
 * can drop the attribute entirely, while other numbers are rounded to four decimals. Attributes
 * named Nanos skip all of this and pass through verbatim. The WriteValue overloads for double,
 * float and decimal apply the same rounding whether they land in the attribute buffer or in
 * element content. Every other member delegates straight to the inner writer.
 */
using System.Xml;
using System.Globalization;
using System.Text;

namespace DORDEREN;

public class NaNFilteringXmlWriter(XmlWriter innerWriter) : XmlWriter {
    /// <summary>
    /// A null inner writer fails at construction rather than on the first write.
    /// </summary>
    private readonly XmlWriter _innerWriter = innerWriter ?? throw new ArgumentNullException(nameof(innerWriter));
    
    /// <summary>
    /// Shared by the double and decimal paths and by attribute text, and it must agree with the
    /// four '#' digits in the "0.####" format strings.
    /// </summary>
    private const int Decimals = 4;
    private const MidpointRounding RoundingMode = MidpointRounding.AwayFromZero;
    
    // Track attributes
    private bool _inAttribute;
    /// <summary>
    /// Name parts are held here because the inner attribute is opened only in WriteEndAttribute.
    /// </summary>
    private string _currentAttributePrefix = string.Empty;
    private string _currentAttributeLocalName = string.Empty;
    private string _currentAttributeNamespace = string.Empty;
    /// <summary>
    /// Collects all text written inside the current attribute, which may arrive over several
    /// WriteString or WriteValue calls.
    /// </summary>
    private readonly StringBuilder _attributeBuffer = new StringBuilder();
    
    // Attributes that represent whole-number IDs and must be preserved exactly
    private static readonly HashSet<string> IntegerExactAttributes = new(StringComparer.Ordinal) { "Nanos" };
    
    // Handle string content for attributes
    public override void WriteStartAttribute(string prefix, string localName, string ns) {
        // Nothing reaches the inner writer yet, which is what lets a NaN or empty value be omitted
        // without leaving an open attribute behind.
        _inAttribute = true;
        _currentAttributePrefix = prefix ?? string.Empty;
        _currentAttributeLocalName = localName;
        _currentAttributeNamespace = ns ?? string.Empty;
        _attributeBuffer.Clear();
    }
    
    public override void WriteString(string text) {
        if (_inAttribute) {
            _attributeBuffer.Append(text);
        } else {
            _innerWriter.WriteString(text);
        }
    }
    
    /// <summary>
    /// Decides the attribute's fate from its whole buffered text: Nanos is copied as is, NaN or
    /// empty text writes nothing, and anything else is forwarded through TryFormatRounded.
    /// </summary>
    public override void WriteEndAttribute() {
        if (!_inAttribute) {
            throw new InvalidOperationException("WriteEndAttribute called without a corresponding WriteStartAttribute.");
        }
        
        string attrValue = _attributeBuffer.ToString();
        
        // Preserve integer attributes verbatim to avoid rounding IDs to decimals
        if (IntegerExactAttributes.Contains(_currentAttributeLocalName)) {
            // The start, text and end are issued together so the inner writer only ever sees
            // complete attributes.
            _innerWriter.WriteStartAttribute(_currentAttributePrefix, _currentAttributeLocalName, _currentAttributeNamespace);
            _innerWriter.WriteString(attrValue);
            _innerWriter.WriteEndAttribute();
            
            // Reset state
            _inAttribute = false;
            _currentAttributePrefix = string.Empty;
            _currentAttributeLocalName = string.Empty;
            _currentAttributeNamespace = string.Empty;
            _attributeBuffer.Clear();
            return;
        }
        
        // First check if it's a NaN value
        if (double.TryParse(attrValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double numValue) && double.IsNaN(numValue)) {
            // NaN values are not written at all
        }
        // Check if we need to format and round the attribute value
        else if (!string.IsNullOrEmpty(attrValue)) {
            // Non-numeric text such as "abc" comes back unchanged, and "3.14159" becomes "3.1416".
            string formattedValue = TryFormatRounded(attrValue, out string rounded) ? rounded : attrValue; // not rounded
            
            // Write the modified value
            _innerWriter.WriteStartAttribute(_currentAttributePrefix, _currentAttributeLocalName, _currentAttributeNamespace);
            _innerWriter.WriteString(formattedValue);
            _innerWriter.WriteEndAttribute();
        }
        
        // Reset state
        _inAttribute = false;
        _currentAttributePrefix = string.Empty;
        _currentAttributeLocalName = string.Empty;
        _currentAttributeNamespace = string.Empty;
        _attributeBuffer.Clear();
    }
    
    /// <summary>
    /// Parses with the invariant culture and allows thousands separators, so "1,234.56789" becomes
    /// "1234.5679"; trailing zeros vanish, so "2.50000" becomes "2.5". Returns false only when
    /// parsing fails; infinities keep the caller's original text.
    /// </summary>
    private static bool TryFormatRounded(string s, out string formatted) {
        formatted = s;
        if (!double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double v))
            return false; // not a number, leave original
        if (double.IsNaN(v) || double.IsInfinity(v))
            return true;  // handled (caller will drop NaN); Infinity left as-is
        double rounded = Math.Round(v, Decimals, RoundingMode);
        // A small negative such as -0.00001 rounds to negative zero, which this assignment turns
        // into plain 0 so the output is "0" rather than a signed zero.
        if (rounded == 0.0) rounded = 0.0; // collapse -0
        formatted = rounded.ToString("0.####", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// A NaN appends nothing, so an attribute whose only content is a NaN double ends with an empty
    /// buffer and is dropped by WriteEndAttribute.
    /// </summary>
    public override void WriteValue(double value) {
        // NaN handling - skip writing NaN values
        if (double.IsNaN(value)) return;
        
        // Round to fixed decimals
        double rounded = Math.Round(value, Decimals, RoundingMode);
        if (rounded == 0.0) rounded = 0.0; // collapse -0
        
        // Format with at most four decimal places
        string formattedValue = rounded.ToString("0.####", CultureInfo.InvariantCulture);
        
        // Inside an attribute the rounded text joins the buffer and is parsed and rounded once
        // more at WriteEndAttribute, which leaves an already rounded value unchanged.
        if (_inAttribute) {
            _attributeBuffer.Append(formattedValue);
        } else {
            _innerWriter.WriteString(formattedValue);
        }
    }
    
    // Handle float values similarly
    public override void WriteValue(float value) => WriteValue((double)value);
    
    // Handle decimal values similarly
    public override void WriteValue(decimal value) {
        // Decimals cannot be NaN, so only rounding applies; 2.71828m becomes "2.7183".
        decimal rounded = Math.Round(value, Decimals, RoundingMode);
        string formattedValue = rounded.ToString("0.####", CultureInfo.InvariantCulture);
        
        if (_inAttribute) {
            _attributeBuffer.Append(formattedValue);
        } else {
            _innerWriter.WriteString(formattedValue);
        }
    }
    
    // Delegate all other methods to the inner writer
    public override void WriteStartDocument() => _innerWriter.WriteStartDocument();
    public override void WriteStartDocument(bool standalone) => _innerWriter.WriteStartDocument(standalone);
    public override void WriteEndDocument() => _innerWriter.WriteEndDocument();
    public override void WriteStartElement(string prefix, string localName, string ns) => _innerWriter.WriteStartElement(prefix, localName, ns);
    public override void WriteEndElement() => _innerWriter.WriteEndElement();
    public override void WriteFullEndElement() => _innerWriter.WriteFullEndElement();
    public override void WriteCData(string text) => _innerWriter.WriteCData(text);
    public override void WriteComment(string text) => _innerWriter.WriteComment(text);
    public override void WriteDocType(string name, string pubid, string sysid, string subset) => _innerWriter.WriteDocType(name, pubid, sysid, subset);
    public override void WriteProcessingInstruction(string name, string text) => _innerWriter.WriteProcessingInstruction(name, text);
    public override void WriteEntityRef(string name) => _innerWriter.WriteEntityRef(name);
    public override void WriteCharEntity(char ch) => _innerWriter.WriteCharEntity(ch);
    public override void WriteWhitespace(string ws) => _innerWriter.WriteWhitespace(ws);
    public override void WriteSurrogateCharEntity(char lowChar, char highChar) => _innerWriter.WriteSurrogateCharEntity(lowChar, highChar);
    public override void WriteChars(char[] buffer, int index, int count) => _innerWriter.WriteChars(buffer, index, count);
    public override void WriteRaw(char[] buffer, int index, int count) => _innerWriter.WriteRaw(buffer, index, count);
    public override void WriteRaw(string data) => _innerWriter.WriteRaw(data);
    public override void WriteBase64(byte[] buffer, int index, int count) => _innerWriter.WriteBase64(buffer, index, count);
    public override void Flush() => _innerWriter.Flush();
    /// <summary>
    /// A null prefix from the inner writer is returned as an empty string.
    /// </summary>
    public override string LookupPrefix(string ns) => _innerWriter.LookupPrefix(ns) ?? string.Empty;
    public override WriteState WriteState => _innerWriter.WriteState;

    public override void Close() => _innerWriter.Close();
}
