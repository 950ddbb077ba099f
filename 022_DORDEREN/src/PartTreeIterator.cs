using System;

namespace DORDEREN
{
    // https://godbolt.org/z/hse38r111
    public ref struct PartTreeChildrenIterator
    {
        public Part RootPart;
        public Part CurrentPart;

        public PartTreeChildrenIterator(Part rootPart)
        {
            RootPart = rootPart;
            CurrentPart = rootPart;
        }

        /// <summary>
        /// Walks the subtree in depth-first pre-order without a stack, using only TreeParent links
        /// and sibling positions. The root itself is never returned. For root R with children A
        /// (child A1) and B, calls return A, A1, B, then null.
        /// </summary>
        public Part? GetNextNode()
        {
            // If there are TreeParent children, set current to it and return
            if (CurrentPart.TreeChildren.Count > 0)
            {
                CurrentPart = CurrentPart.TreeChildren[0];
                return CurrentPart;
            }

            // If there's no children and current is the root, we've finished
            else if (CurrentPart == RootPart)
            {
                // A root with no children yields nothing.
                return null;
            }

            // We're the end of this branch (but not the root). Find and use the next sibling.
            else
            {
                // A part without a parent that is not the root cannot be climbed from, so
                // iteration ends here.
                if (CurrentPart.TreeParent == null)
                    return null;

                Part parent = CurrentPart.TreeParent;
                Part prev = CurrentPart;

                // Iterate over children seeking prev part.
                for (int ci = 0; ci < parent.TreeChildren.Count; ci++)
                {
                    if (parent.TreeChildren[ci] != prev)
                        continue;

                    // Still have siblings to enumerate. Set the current part to the next sibling and return that
                    if (ci + 1 < parent.TreeChildren.Count)
                    {
                        CurrentPart = parent.TreeChildren[ci + 1];
                        return CurrentPart;
                    }

                    // We're out of siblings. Move up the tree and decend into the next branch.
                    else
                    {
                        // If we're at end of the root, stop iteration
                        if (parent.TreeParent == null || parent == RootPart)
                        {
                            CurrentPart = RootPart;
                            return null;
                        }

                        prev = parent;
                        parent = parent.TreeParent;
                        // The loop's increment brings this back to zero, so the scan restarts at
                        // the start of the grandparent's children.
                        ci = -1;
                    }
                }

                // Reached only when prev is missing from its parent's TreeChildren.
                throw new Exception("Iterated over degenerate PartTree. A Part was not in its Parent's Children list.");
            }
        }
    }

    // https://godbolt.org/z/hse38r111
    public ref struct PartTreeIterator
    {
        public Part RootPart;
        public Part? CurrentPart;

        public PartTreeIterator(Part rootPart)
        {
            RootPart = rootPart;
            CurrentPart = null;
        }

        /// <summary>
        /// Same pre-order walk as PartTreeChildrenIterator, except the first call returns the root.
        /// For R with A (A1) and B, calls return R, A, A1, B, then null.
        /// </summary>
        public Part? GetNextNode()
        {
            // Begin iteration
            if (CurrentPart == null)
            {
                CurrentPart = RootPart;
                return CurrentPart;
            }

            // If there are TreeParent children, set current to it and return
            if (CurrentPart.TreeChildren.Count > 0)
            {
                CurrentPart = CurrentPart.TreeChildren[0];
                return CurrentPart;
            }

            // If there's no children and current is the root, we've finished
            else if (CurrentPart == RootPart)
            {
                // Reached only after the root has been returned, so a childless root yields just
                // itself.
                return null;
            }

            // We're the end of this branch (but not the root). Find and use the next sibling.
            else
            {
                if (CurrentPart.TreeParent == null)
                    return null;

                Part parent = CurrentPart.TreeParent;
                Part prev = CurrentPart;

                // Iterate over children seeking prev part.
                int ci = 0;
                while (ci < parent.TreeChildren.Count)
                {
                    if (parent.TreeChildren[ci] != prev)
                    {
                        ci++;
                        continue;
                    }

                    // Still have siblings to enumerate. Set the current part to the next sibling and return that
                    if (ci + 1 < parent.TreeChildren.Count)
                    {
                        CurrentPart = parent.TreeChildren[ci + 1];
                        return CurrentPart;
                    }

                    // We're out of siblings. Move up the tree and decend into the next branch.
                    else
                    {
                        // If we're at end of the root, stop iteration
                        if (parent.TreeParent == null || parent == RootPart)
                        {
                            CurrentPart = RootPart;
                            return null;
                        }

                        prev = parent;
                        parent = parent.TreeParent;
                        ci = -1; // -1 because the increment below brings it back to zero
                    }

                    ci++;
                }

                throw new Exception("Iterated over degenerate PartTree. A Part was not in its Parent's Children list.");
            }
        }
    }
}
