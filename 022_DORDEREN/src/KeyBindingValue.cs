/*
 * Holds a key binding as one GLFW key plus optional modifier keys, and converts it to and from
 * TOML. A bare key becomes a single string, and a key with modifiers becomes an array of strings
 * with the modifiers first and the key last. Both constructors compute NativeValue once, from the
 * key and modifiers as given at construction. Deserialize maps names back to enum values through
 * the EnumCollections lookups, and Equals compares the key and the modifiers in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellatix.GlfwApi;
using Tomlet.Models;

namespace DORDEREN;

public class KeyBindingValue
{
    public GlfwKey PrimaryKey { get; }
    public List<GlfwModifier> Modifiers { get; }

    /// <summary>
    /// A null list is kept as null. GetNativeValue and Serialize treat it like an empty list, but
    /// Equals does not.
    /// </summary>
    public KeyBindingValue(GlfwKey primaryKey, List<GlfwModifier> modifiers = null)
    {
        this.PrimaryKey = primaryKey;
        this.Modifiers = modifiers;
        this.NativeValue = GetNativeValue();
    }

    /// <summary>
    /// Copies the span into a list sized to fit, so calling with no modifiers gives an empty list,
    /// not null.
    /// </summary>
    public KeyBindingValue(GlfwKey primaryKey, params ReadOnlySpan<GlfwModifier> modifiers)
    {
        this.PrimaryKey = primaryKey;
        List<GlfwModifier> list = new List<GlfwModifier>(modifiers.Length);
        list.AddRange(modifiers);
        this.Modifiers = list;
        this.NativeValue = GetNativeValue();
    }

    /// <summary>
    /// Holds either the boxed key alone or an object array of the modifiers in order followed by
    /// the key; for example, two modifiers give a three-element array ending with the key.
    /// </summary>
    public object NativeValue;
    
    private object GetNativeValue()
    {
        if (this.Modifiers is null || this.Modifiers.Count == 0)
        {
            return this.PrimaryKey;
        }
        
        List<object> list = new List<object>(this.Modifiers.Count + 1);
        foreach (GlfwModifier modifier in this.Modifiers)
        {
            list.Add(modifier);
        }
        list.Add(this.PrimaryKey);
        return list.ToArray();
    }

    public static TomlValue Serialize(KeyBindingValue t)
    {
        if (t is null)
        {
            throw new ArgumentNullException(nameof(t));
        }

        // Same layout as GetNativeValue: a lone string for a bare key, otherwise an array whose
        // last element is the key. Deserialize relies on that last position.
        if (t.Modifiers is null || t.Modifiers.Count == 0)
        {
            return new TomlString(t.PrimaryKey.ToString());
        }

        TomlArray bindingArray = new TomlArray();
        foreach (GlfwModifier modifier in t.Modifiers)
        {
            bindingArray.ArrayValues.Add(new TomlString(modifier.ToString()));
        }
        bindingArray.ArrayValues.Add(new TomlString(t.PrimaryKey.ToString()));

        return bindingArray;
    }
    
    public static KeyBindingValue Deserialize(TomlValue value)
    {
        if (value is TomlString stringValue)
        {
            // The string form names only the key, so the result has a null modifier list.
            GlfwKey primaryKey = EnumCollections.GlfwKeys.GetValue(stringValue.StringValue);
            return new KeyBindingValue(primaryKey);
        }

        if (value is TomlArray arrayValue)
        {
            if (arrayValue.Count == 0)
            {
                throw new Exception("TOML array for key binding is empty.");
            }

            List<string> values = new List<string>();
            foreach (TomlValue item in arrayValue)
            {
                if (item is TomlString stringItem)
                {
                    values.Add(stringItem.Value);
                }
                else
                {
                    throw new Exception("Unexpected TOML value type in key binding array.");
                }
            }

            // The last entry is the key and every earlier entry is a modifier. For example, three
            // strings give two modifiers and one key, and a one-element array gives an empty
            // modifier list.
            GlfwKey primaryKey = EnumCollections.GlfwKeys.GetValue(values.Last());
            List<GlfwModifier> modifiers = new List<GlfwModifier>();
            for (int i = 0; i < values.Count - 1; i++)
            {
                modifiers.Add(EnumCollections.GlfwModifiers.GetValue(values[i]));
            }

            return new KeyBindingValue(primaryKey, modifiers);
        }
        
        throw new Exception("Unsupported TOML value type for key binding.");
    }

    public bool Equals(KeyBindingValue otherValue)
    {
        if (this.PrimaryKey != otherValue.PrimaryKey)
        {
            return false;
        }

        // One side null and the other not counts as unequal, even when the non-null list is empty.
        if (this.Modifiers == null && otherValue.Modifiers != null || this.Modifiers != null && otherValue.Modifiers == null)
        {
            return false;
        }

        if (this.Modifiers != null && otherValue.Modifiers != null)
        {
            if (this.Modifiers.Count != otherValue.Modifiers.Count)
            {
                return false;
            }

            // Order matters: the same modifiers in a different order compare unequal.
            for (int i = this.Modifiers.Count - 1; i >= 0; i--)
            {
                if (this.Modifiers[i] != otherValue.Modifiers[i])
                {
                    return false;
                }
            }
        }
        return true;
    }
}
