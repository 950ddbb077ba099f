/*
 * Stack-only cursors that walk a PartInstance tree depth-first in pre-order through Children,
 * ignoring SubPartInstances. Each GetNextNode call returns the next instance, or null when the
 * walk is over. Moving to a sibling or climbing back up relies on each non-root node's Parent link
 * and on that node being listed in its parent's Children; otherwise an exception is thrown. The
 * tree iterator yields the root first, and the children iterator yields only descendants.
 */
using System;
using System.Xml.Serialization;

namespace DORDEREN
{
    public ref struct PartInstanceTreeIterator(PartInstance rootPart)
    {
        public PartInstance RootPart = rootPart;
        public PartInstance CurrentPart = null;

        /// <summary>
        /// Example: root R with children A (which has child A1) and B gives R, A, A1, B, then null.
        /// After A1, the search finds A1 last in A's list, climbs, finds A at index 0 of R's list
        /// and moves to B.
        /// </summary>
        public PartInstance GetNextNode()
        {
            if (CurrentPart == null)
            {
                CurrentPart = RootPart;
                return CurrentPart;
            }
            else if (CurrentPart.Children?.Count > 0)
            {
                CurrentPart = CurrentPart.Children[0];
                return CurrentPart;
            }
            else if (CurrentPart == RootPart)
            {
                return null;
            }
            else if (CurrentPart.Parent == null)
            {
                // Reached when a leaf that is not the root has no Parent link, which ends the
                // walk.
                return null;
            }

            PartInstance parent = CurrentPart.Parent;
            PartInstance current = CurrentPart;
            for (int i = 0; i < parent.Children?.Count; i++)
            {
                if (parent.Children[i] != current)
                    continue;

                if (i + 1 < parent.Children.Count)
                {
                    CurrentPart = parent.Children[i + 1];
                    return CurrentPart;
                }
                else
                {
                    // This is a stupid nested loop thing to find the next node for the parent's parent
                    if (parent.Parent != null && parent != RootPart)
                    {
                        current = parent;
                        parent = parent.Parent;
                        // Set the loop to check if the same element...
                        i = -1;
                    }
                    else
                    {
                        // Climbing reached the root or a parentless node, so the walk is over;
                        // CurrentPart is left at RootPart rather than null.
                        CurrentPart = RootPart;
                        return null;
                    }
                }
            }

            throw new Exception("Iterated over degenerate PartTree. A Part was not in its Parent's Children list.");
        }
    }

    public ref struct PartInstanceChildrenIterator(PartInstance rootPart)
    {
        public PartInstance RootPart = rootPart;
        /// <summary>
        /// Because this starts at the root instead of null, the first call already moves to the
        /// root's first child, so the root itself is never returned; a root without children yields
        /// null at once.
        /// </summary>
        public PartInstance CurrentPart = rootPart;

        public PartInstance GetNextNode()
        {
            if (CurrentPart.Children?.Count > 0)
            {
                CurrentPart = CurrentPart.Children[0];
                return CurrentPart;
            }
            else if (CurrentPart == RootPart)
            {
                return null;
            }
            else if (CurrentPart.Parent == null)
            {
                return null;
            }

            PartInstance parent = CurrentPart.Parent;
            PartInstance current = CurrentPart;
            for (int i = 0; i < parent.Children?.Count; i++)
            {
                if (parent.Children[i] != current)
                    continue;

                if (i + 1 < parent.Children.Count)
                {
                    CurrentPart = parent.Children[i + 1];
                    return CurrentPart;
                }
                else
                {
                    // This is a stupid nested loop thing to find the next node for the parent's parent
                    if (parent.Parent != null && parent != RootPart)
                    {
                        current = parent;
                        parent = parent.Parent;
                        // Set the loop to check if the same element...
                        i = -1;
                    }
                    else
                    {
                        CurrentPart = RootPart;
                        return null;
                    }
                }
            }

            throw new Exception("Iterated over degenerate PartTree. A Part was not in its Parent's Children list.");
        }
    }
}
