/*
 * Holds one build's release notes deserialized from JSON and draws them as rows of a four-column
 * ImGui table. OnLoad must run after deserialization and before DrawInTable, because it builds the
 * header label, orders commits newest first and fills each commit's cached revision text that the
 * drawing reads. DrawInTable draws a collapsing header row with the date; when expanded, it adds
 * one row for each commit line.
 */
using Ellatix.ImGuiApi;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DORDEREN
{
    public class ChangeLog
    {
        [JsonPropertyName("build")]
        public string Build { get; set; }

        [JsonPropertyName("date")]
        public string Date { get; set; }

        [JsonPropertyName("fromRevision")]
        public int FromRevision { get; set; }

        [JsonPropertyName("toRevision")]
        public int ToRevision { get; set; }

        [JsonPropertyName("commits")]
        public List<CommitEntry> Commits { get; set; }

        [JsonIgnore]
        public string Title = string.Empty;

        public void DrawInTable(bool defaultOpen = false)
        {
            // Every row below moves through four cells: text, then revision, author and date; the
            // header branches skip three cells so the date lands in the last one.
            ImGui.TableNextRow();
            ImGui.TableNextColumn();

            var flags = ImGuiTreeNodeFlags.Framed | ImGuiTreeNodeFlags.FramePadding | ImGuiTreeNodeFlags.SpanAllColumns;
            if (defaultOpen)
                flags |= ImGuiTreeNodeFlags.DefaultOpen;

            bool open = ImGui.CollapsingHeader(Title, flags);
            if (open)
            {
                ImGui.TableNextColumn();
                ImGui.TableNextColumn();
                ImGui.TableNextColumn();
                ImGui.Text(Date);

                // Commits and each commit's Lines must be non-null here, or Count throws.
                for (var i = 0; i < Commits.Count; i++)
                {
                    var commit = Commits[i];

                    for (var j = 0; j < commit.Lines.Count; j++)
                    {
                        var line = commit.Lines[j];
                        ImGui.PushID(j);

                        ImGui.TableNextRow();
                        ImGui.TableNextColumn();

                        ImGui.PushStyleColor(ImGuiCol.Text, Ellatix.Numerics.Color.Gray);
                        ImGui.Bullet();
                        ImGui.PopStyleColor(1);
                        ImGui.SameLine(0.0f, 15.0f);

                        // Cursor X plus the remaining width is the right edge of this column, so
                        // long lines wrap inside it instead of running into the revision column.
                        var wrapwidth = ImGui.GetCursorPosX() + ImGui.GetContentRegionAvail().X;
                        ImGui.PushTextWrapPos(wrapwidth);
                        ImGui.Text(line);
                        ImGui.PopTextWrapPos();

                        // This gray covers the three metadata cells and is popped after the date,
                        // which keeps each push matched by a pop.
                        ImGui.PushStyleColor(ImGuiCol.Text, Ellatix.Numerics.Color.Gray);
                        ImGui.TableNextColumn();
                        ImGui.Text(commit.RevisionStr);

                        ImGui.TableNextColumn();
                        ImGui.Text(commit.Author);

                        ImGui.TableNextColumn();
                        ImGui.Text(commit.Date);
                        ImGui.PopStyleColor(1);

                        ImGui.PopID();
                    }
                }
            }
            else
            {
                ImGui.TableNextColumn();
                ImGui.TableNextColumn();
                ImGui.TableNextColumn();
                ImGui.Text(Date);
            }
        }

        public void OnLoad()
        {
            // ImGui does not display text after ## but uses it in the header's ID, e.g. build 1.2
            // shows as v1.2.
            Title = "v" + Build + "##build";
            // Descending order, e.g. revisions 3, 12, 9 become 12, 9, 3; a null Commits throws
            // here.
            Commits.Sort((a, b) => b.Revision.CompareTo(a.Revision));

            foreach (var item in Commits)
                item.Cache();
        }
    }
}
