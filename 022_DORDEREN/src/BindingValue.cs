/*
 * Holds a binding assignment as a key, a mouse button or nothing, and converts it to and from
 * control sources and TOML values. Kind decides which of the two payloads counts; the other is
 * left default. TryFromSource and ToSource map to and from live sources, and Serialize and
 * Deserialize handle settings files.
 */
using Ellatix.GlfwApi;

namespace DORDEREN;

public readonly record struct BindingValue(
    BindingValueKind Kind,
    KeyBindingValue Key,
    MouseButtonBindingValue Mouse
)
{
    public static readonly BindingValue Unassigned;

    /// <summary>
    /// Is the binding actually bound?
    /// </summary>
    public bool Assigned => Kind != BindingValueKind.Unassigned;

    public GlfwModifier Modifiers => Kind switch
    {
        BindingValueKind.Key => Key.Modifiers,
        BindingValueKind.Mouse => Mouse.Modifiers,
        _ => default,
    };

    /// <summary>
    /// An unassigned key becomes Unassigned instead of a Key-kind value, so Assigned stays false.
    /// The mouse conversion below makes no such check.
    /// </summary>
    public static implicit operator BindingValue(KeyBindingValue key) =>
        key.Assigned
            ? new(BindingValueKind.Key, key, default)
            : Unassigned;

    public static implicit operator BindingValue(MouseButtonBindingValue mouse) =>
        new(BindingValueKind.Mouse, default, mouse);

    /// <summary>
    /// Returns false only for a source type not listed, leaving value default. A NullControlSource
    /// succeeds as Unassigned.
    /// </summary>
    public static bool TryFromSource(
        IControlSource source,
        GlfwModifier modifiers,
        out BindingValue value
    )
    {
        switch (source)
        {
            case KeySource keySource:
                value = new KeyBindingValue(keySource.Key, modifiers);
                return true;

            case MouseButtonSource mouseSource:
                value = new MouseButtonBindingValue(mouseSource.Button, modifiers);
                return true;

            case NullControlSource:
                value = Unassigned;
                return true;

            default:
                value = default;
                return false;
        }
    }

    public IControlSource ToSource() => Kind switch
    {
        BindingValueKind.Key => new KeySource(Key.Key),
        BindingValueKind.Mouse => new MouseButtonSource(Mouse.Button),
        _ => NullControlSource.Instance,
    };

    /// <summary>
    /// Any kind other than Key or Mouse is written as an unassigned key.
    /// </summary>
    public static Tomlet.Models.TomlValue Serialize(BindingValue value) => value.Kind switch
    {
        BindingValueKind.Key => KeyBindingValue.Serialize(value.Key),
        BindingValueKind.Mouse => MouseButtonBindingValue.Serialize(value.Mouse),
        _ => KeyBindingValue.Serialize(KeyBindingValue.Unassigned),
    };

    public static BindingValue Deserialize(Tomlet.Models.TomlValue value)
    {
        // In a non-empty array the last element picks the kind, but the whole value is still
        // handed to the chosen deserializer.
        var last = value is Tomlet.Models.TomlArray array
            && array.ArrayValues is { Count: > 0 } items
                ? items[^1]
                : value;

        if (last is Tomlet.Models.TomlString textValue
            && MouseButtonBindingValue.IsButtonName(textValue.Value))
        {
            return MouseButtonBindingValue.Deserialize(value);
        }

        return KeyBindingValue.Deserialize(value);
    }

    public void AppendAssignment(ref Core.SpanBuilder sb)
    {
        switch (Kind)
        {
            case BindingValueKind.Key:
                Key.AppendAssignment(ref sb);
                break;

            case BindingValueKind.Mouse:
                Mouse.AppendAssignment(ref sb);
                break;

            default:
                // An unassigned value is written as the text None.
                sb.Append("None");
                break;
        }
    }
}
