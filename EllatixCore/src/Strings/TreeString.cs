using System.Text;

namespace Ellatix.Strings;

/// <summary>
/// A tree of text lines for printing nested data (a body, its orbit, its attributes) to the
/// console, each child drawn under its parent with branch glyphs.
/// </summary>
public class TreeString
{
    private readonly string _text;
    private readonly List<TreeString> _children = [];

    private TreeString(string text) => _text = text;

    /// <summary>
    /// A new node, added as the last child of parent when there is one.
    /// </summary>
    public static TreeString Node(string text, TreeString? parent = null)
    {
        var node = new TreeString(text);
        parent?._children.Add(node);
        return node;
    }

    /// <summary>
    /// A "name value" line under parent, the name padded to width so values line up.
    /// </summary>
    public static TreeString Variable(string name, object? value, TreeString parent, int width = 0)
        => parent.Add(name, value, width);

    public TreeString Add(string name, object? value, int width = 0)
        => Node($"{name.PadRight(width)} {value}", this);

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(_text);
        AppendChildren(sb, "");
        return sb.ToString();
    }

    /// <summary>Writes the tree to the log at debug level, where the game's console shows it.</summary>
    public void ToConsole() => Ellatix.Logging.DefaultCategory.Log.Debug(ToString());

    private void AppendChildren(StringBuilder sb, string indent)
    {
        for (var i = 0; i < _children.Count; i++)
        {
            var last = i == _children.Count - 1;
            sb.Append('\n').Append(indent).Append(last ? "└─ " : "├─ ").Append(_children[i]._text);
            _children[i].AppendChildren(sb, indent + (last ? "   " : "│  "));
        }
    }
}
