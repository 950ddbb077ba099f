/*
 * Turns marked-up popup text into tokens and lays them out with ImGui as wrapped, flowing text.
 * StringTokenParser.Parse scans the input with one regex for color spans, action-key tags,
 * separators and line breaks, and splits plain and colored text into per-word tokens.
 * PopupToken.Draw then walks the token array and measures each token's Text to decide whether it
 * stays on the current row. Each token's own Draw emits its ImGui calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;


public abstract class PopupToken
{
    public abstract string Text { get; }
    public abstract void Draw();

    protected PopupToken()
    {
    }

    protected PopupToken(string text)
    {
    }

    /// <summary>
    /// Places tokens left to right and wraps when the next one would pass the available width,
    /// simply by leaving out SameLine so ImGui starts a new row. Example: with maxWidth 100,
    /// currentX 80 and a 30-wide word, 110 exceeds 100, so the word opens a new row and currentX
    /// becomes 30.
    /// </summary>
    public static void Draw(PopupToken[] tokens)
    {
        float maxWidth = ImGui.GetContentRegionAvail().X;
        float currentX = 0f;
        bool lineEmpty = true;

        for (int i = 0; i < tokens.Length; ++i)
        {
            PopupToken t = tokens[i];

            // Separators and line breaks always end the current row, so the token after them never
            // joins it with SameLine.
            if (t is SeparatorToken || t is NewLineToken)
            {
                currentX = 0f;
                lineEmpty = true;
                t.Draw();
                continue;
            }

            float w = ImGui.CalcTextSize(t.Text, false, -1f).X;

            if (!lineEmpty && i > 0)
            {
                if (currentX + w > maxWidth)
                {
                    currentX = 0f;
                    lineEmpty = true;
                }
                else
                    ImGui.SameLine(0, 0);
            }

            t.Draw();
            currentX += w;
            lineEmpty = false;
        }
    }
}

public class StringToken : PopupToken
{
    public StringToken(string text) : base(text) => Text = text;
    public override string Text { get; }
    public override void Draw() => ImGui.Text(Text);
}

public class NewLineToken : PopupToken
{
    public override string Text => "\\n";
    public override void Draw()
    {
        var size = new float2(0f, ImGui.GetTextLineHeight() * 0.2f);

        ImGui.Dummy(size);
    }
}

public class SeparatorToken : PopupToken
{
    public override string Text => "---";
    public override void Draw()
    {
        var gap = new float2(0f, ImGui.GetTextLineHeight() * 0.2f);
        ImGui.Dummy(gap);
        ImGui.Separator();
        ImGui.Dummy(gap);
    }
}

public class ColorStringToken : StringToken
{
    public readonly byte4 Color;
    /// <summary>
    /// Every word of a color span gets its own token with the same color, made fully opaque by the
    /// 0xFF alpha.
    /// </summary>
    public ColorStringToken(string text, uint colorHex) : base(text)
    => Color = new byte4(byte3.HexColor(colorHex), 0xFF);

    public override void Draw()
    {
        ImGui.PushStyleColor(ImGuiCol.Text, Color);
        base.Draw();
        ImGui.PopStyleColor();
    }
}

public partial class ActionStringToken : StringToken
{
    public readonly InputAction Action;
    private static readonly byte4 ActionColor = new(0x9C, 0x61, 0x27, 0xFF);

    /// <summary>
    /// Shows the key the action is bound to when the token is made.
    /// </summary>
    public ActionStringToken(InputAction action) : base(Input.GetAssignmentString(action)) => Action = action;

    public override void Draw()
    {
        ImGui.PushStyleColor(ImGuiCol.Text, Color.White);
        var textSize = ImGui.CalcTextSize(Text, false, -1f);
        // The cursor position is window-relative, so the window position is added to reach the
        // screen coordinates the draw list uses. The box reaches 2 pixels left and right and 1
        // pixel up and down beyond the text, and it is drawn before the text so the text sits on
        // top.
        var start = ImGui.GetCursorPos() + ImGui.GetWindowPos();
        float2 rectStart = start - new float2(2, 1);
        float2 rectEnd = start + textSize + new float2(2, 1);
        ImGui.GetWindowDrawList().AddRectFilled(rectStart, rectEnd, ActionColor, 2f);
        ImGui.Text(Text);
        ImGui.PopStyleColor();
    }
}

public static class StringTokenParser
{
    /// <summary>
    /// Tag names match in any case, and Singleline lets a color span's text cross line breaks. The
    /// lazy .*? ends a span at its first closing tag.
    /// </summary>
    private static readonly Regex Master = new(@"<Color:(?<color>#[0-9A-Fa-f]{6})>(?<colorText>.*?)</Color>|<Action:(?<action>\w+)\s*/>|<Separator\s*/>|<NewLine\s*/>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    public static List<PopupToken> Parse(string input)
    {
        var tokens = new List<PopupToken>();
        int lastEnd = 0;

        MatchCollection matches = Master.Matches(input);

        foreach (Match m in matches)
        {
            if (m.Index > lastEnd)
            {
                // emit any non-tagged text as StringToken (split into words)
                var normal = input.Substring(lastEnd, m.Index - lastEnd);
                tokens.AddRange(SplitIntoWordTokens(normal));
            }

            if (m.Groups["color"].Success)
            {
                // Groups 1 to 3 are color, colorText and action in pattern order, because the
                // pattern has no unnamed groups. "#FF8800" becomes "FF8800" and parses to
                // 0xFF8800.
                var hex = m.Groups[1].Value.Replace("#", "");
                uint col = uint.Parse(hex, NumberStyles.HexNumber);
                var inner = m.Groups[2].Value;

                foreach (var w in SplitIntoWordTokens(inner))
                    tokens.Add(new ColorStringToken(w.Text, col));
            }
            else if (m.Groups["action"].Success)
            {
                var name = m.Groups[3].Value;

                // An unknown action name stops the whole parse with an exception instead of being
                // shown as text.
                if (Enum.TryParse(name, out InputAction action))
                    tokens.Add(new ActionStringToken(action));
                else
                    throw new ArgumentException("Invalid action name: " + name);
            }
            else if (m.Value.Contains("<Separator", StringComparison.OrdinalIgnoreCase))
            {
                tokens.Add(new SeparatorToken());
            }
            else if (m.Value.Contains("<NewLine", StringComparison.OrdinalIgnoreCase))
            {
                tokens.Add(new NewLineToken());
            }

            lastEnd = m.Index + m.Length;
        }

        if (lastEnd < input.Length)
        {
            var tail = input.Substring(lastEnd);
            tokens.AddRange(SplitIntoWordTokens(tail));
        }

        return tokens;
    }

    /// <summary>
    /// Each word keeps the whitespace character that ends it, and that character supplies the
    /// spacing when Draw joins tokens with zero gap. "ab  cd" yields "ab ", " " and "cd".
    /// </summary>
    private static IEnumerable<StringToken> SplitIntoWordTokens(string text)
    {
        int start = 0;

        for (int i = 0; i < text.Length; ++i)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                int length = i - start + 1;

                if (length > 0)
                    yield return new StringToken(text.Substring(start, length));

                start = i + 1;
            }
        }

        if (start < text.Length)
            yield return new StringToken(text.Substring(start));
    }
}
