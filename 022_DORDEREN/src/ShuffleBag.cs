/*
 * Returns the stored integers in random order without repeats until all have been drawn, then
 * starts a new round.
 */
using System.Collections.Generic;

namespace DORDEREN;

public class ShuffleBag(int count)
{
    private readonly List<int> _indices = new List<int>(count);
    private int _currentIndex;

    public void Add(int index)
    {
        this._indices.Add(index);
        // Adding an item resets the cursor, so every item counts as undrawn again.
        this._currentIndex = this._indices.Count - 1;
    }

    public int Next(System.Random random)
    {
        if (this._indices.Count == 0)
            throw new System.InvalidOperationException("Shuffle bag is empty.");

        if (this._currentIndex < 0)
            this._currentIndex = this._indices.Count - 1;

        // Picks one index from the undrawn range 0.._currentIndex and swaps it to the end, then
        // shrinks the range. After the last draw the cursor goes negative and a new round starts.
        var swapIndex = random.Next(0, this._currentIndex + 1);
        (this._indices[swapIndex], this._indices[this._currentIndex]) = (this._indices[this._currentIndex],
            this._indices[swapIndex]);

        return this._indices[this._currentIndex--];
    }

    public static ShuffleBag InitBag<T>(List<T> items)
    {
        var bag = new ShuffleBag(items.Count);
        for (var i = 0; i < items.Count; i++) bag.Add(i);
        return bag;
    }
}
