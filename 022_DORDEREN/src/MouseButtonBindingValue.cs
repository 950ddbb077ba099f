using System;
using System.Collections.Generic;
using System.Text;
using Ellatix.GlfwApi;
using Ellatix.Numerics;
using Core;
using RenderCore.Input;
using Tomlet.Models;

namespace DORDEREN;

/// <summary>
/// Mouse button plus modifier mask — the mouse counterpart of <see cref="KeyBindingValue"/>.
/// Buttons are written as the 1-based tokens <c>Mouse1</c> to <c>Mouse8</c>; parsing maps
/// them back to the zero-based <see cref="GlfwMouseButton"/> index.
/// </summary>
public readonly struct MouseButtonBindingValue(GlfwMouseButton Button, GlfwModifier Modifiers) : IEquatable<MouseButtonBindingValue>
{
    // Canonical "MouseN" tokens for every GlfwMouseButton value, 1-based so a token in the
    // file reads the way the user thinks about the button.
    private static readonly string[] Names =
    [
        "Mouse1", "Mouse2", "Mouse3", "Mouse4", "Mouse5", "Mouse6", "Mouse7", "Mouse8",
    ];

    private const string Prefix = "Mouse";

    /// <summary> Mouse button to bind. </summary>
    public readonly GlfwMouseButton Button { get; init; } = Button;

    /// <summary> Modifiers held while the mouse button is pressed. </summary>
    public readonly GlfwModifier Modifiers { get; init; } = Modifiers;

    /// <summary> Whether <paramref name="name"/> is a mouse-button token (case-insensitive
    /// <c>Mouse</c> prefix). </summary>
    public static bool IsButtonName(string name) => name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary> Whether the given button lies within the range of canonical tokens. </summary>
    public static bool Bindable(GlfwMouseButton button) => (int)button >= 0 && (int)button < Names.Length;

    /// <summary> Serializer: a bare <c>TomlString</c> when no modifiers are held, otherwise a
    /// <c>TomlArray</c> of modifier names in <see cref="KeyBindingValue.SerializedOrder"/>
    /// followed by the button token. </summary>
    public static TomlValue Serialize(MouseButtonBindingValue value)
    {
        if (value.Modifiers == GlfwModifier.None)
        {
            // Names is indexed directly, so an unbindable button value throws here; check it with
            // Bindable first.
            return new TomlString(Names[(int)value.Button]);
        }

        var arr = new TomlArray();
        // Modifiers are written in a fixed order so the same binding always serializes to the same
        // array.
        foreach (var mod in KeyBindingValue.SerializedOrder)
        {
            if ((value.Modifiers & mod) != 0)
            {
                arr.ArrayValues.Add(new TomlString(mod.ToString()));
            }
        }

        arr.ArrayValues.Add(new TomlString(Names[(int)value.Button]));

        return arr;
    }

    /// <summary> Deserializer counterpart. Accepts the bare-string or modifier-array form
    /// the serializer emits; the button token is matched case-insensitively against the
    /// canonical <see cref="Names"/> table. </summary>
    public static MouseButtonBindingValue Deserialize(TomlValue value)
    {
        if (value is TomlString str)
        {
            return new MouseButtonBindingValue(ParseButton(str.Value), GlfwModifier.None);
        }

        // An empty array is rejected because it has no button token.
        if (value is not TomlArray arr || arr.ArrayValues.Count == 0)
        {
            throw new FormatException("mouse binding must be a button name or an array of modifier names ending in a button name");
        }

        var all = arr.ArrayValues;
        GlfwModifier mods = GlfwModifier.None;

        // Every entry except the last is read as a modifier; the last entry is always the button.
        for (var i = 0; i < all.Count - 1; i++)
        {
            mods |= KeyBindingValue.ParseModifier(KeyBindingValue.EntryString(all[i]));
        }

        return new MouseButtonBindingValue(ParseButton(KeyBindingValue.EntryString(all[^1])), mods);
    }

    private static GlfwMouseButton ParseButton(string name)
    {
        for (var i = 0; i < Names.Length; i++)
        {
            if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase))
            {
                // The index in Names is the zero-based button value, so "Mouse1" maps to button 0.
                return (GlfwMouseButton)i;
            }
        }

        throw new FormatException($"unknown mouse button '{name}' in key binding");
    }

    /// <summary>
    /// Appends this binding's assignment body into the supplied <see cref="SpanBuilder"/>:
    /// the modifiers, then <c>Mouse</c>, a space and the 1-based button number.
    /// </summary>
    public void AppendAssignment(ref SpanBuilder sb)
    {
        KeyBindingValue.AppendModifiers(ref sb, Modifiers);
        sb.Append(Prefix.AsSpan());
        sb.Append(' ');
        // The button is written 1-based to match the tokens; button 0 is shown as "Mouse 1".
        sb.Append((int)Button + 1);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append("MouseButtonBindingValue");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Button = ");
        builder.Append(this.Button.ToString());
        builder.Append(", Modifiers = ");
        builder.Append(this.Modifiers.ToString());

        return true;
    }

    public static bool operator !=(MouseButtonBindingValue left, MouseButtonBindingValue right) => !(left == right);

    public static bool operator ==(MouseButtonBindingValue left, MouseButtonBindingValue right) => left.Equals(right);

    /// <inheritdoc />
    public override int GetHashCode() => EqualityComparer<GlfwMouseButton>.Default.GetHashCode(this.Button) * -1521134295 + EqualityComparer<GlfwModifier>.Default.GetHashCode(this.Modifiers);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is MouseButtonBindingValue other && this.Equals(other);

    public bool Equals(MouseButtonBindingValue other) => EqualityComparer<GlfwMouseButton>.Default.Equals(this.Button, other.Button) && EqualityComparer<GlfwModifier>.Default.Equals(this.Modifiers, other.Modifiers);

    public void Deconstruct(out GlfwMouseButton Button, out GlfwModifier Modifiers)
    {
        Button = this.Button;
        Modifiers = this.Modifiers;
    }
}
