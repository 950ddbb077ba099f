using System.Threading;

namespace DORDEREN.Concurrency;

/// <summary>
/// Open-dispatch ticket board owned by a <see cref="DynamicWorkerPool"/>, one or more slots. 
/// </summary>
/// <remarks>
/// A submitter opens a ticket with its participant <see cref="IBepuDispatch">body</see> and a join cap, then closes and waits
/// before leaving. Worker threads claim join slots atomically via <see cref="TryClaim"/>, run the dispatch body.
/// </remarks>
public sealed class BepuDispatchBoard
{
    /// <summary>
    /// At most eight dispatches can be open at once; Open returns null beyond that.
    /// </summary>
    private const int BOARD_SIZE = 8;
    private const int TICKET_FREE = 0;
    private const int TICKET_OPENING = 1;
    private const int TICKET_OPEN = 2;
    /// <summary>
    /// This is the int sign bit. Once it is OR'ed into NumJoinClaims, the value read as unsigned
    /// exceeds any MaxJoiners, so TryClaim rejects further claims.
    /// </summary>
    private const int TICKET_CLOSED_BIT = unchecked((int)0x8000_0000);

    private readonly DynamicWorkerPool _pool;
    private readonly Ticket[] _tickets;
    private int _numOpen;

    internal BepuDispatchBoard(DynamicWorkerPool pool)
    {
        _pool = pool;
        _tickets = new Ticket[BOARD_SIZE];

        for (int i = 0; i < _tickets.Length; i++)
        {
            _tickets[i] = new Ticket();
        }
    }

    internal bool HasOpenDispatches
    {
        get { return Volatile.Read(in _numOpen) > 0; }
    }

    /// <summary>
    /// Opens a ticket for <paramref name="dispatch"/>, letting up to <paramref name="maxJoiners"/> worker threads 
    /// claim slots and run the dispatch body.
    /// </summary>
    /// <returns>The ticket, or <c>null</c> when the board is full.</returns>
    public Ticket? Open(IBepuDispatch dispatch, int maxJoiners)
    {
        foreach (Ticket candidateTicket in _tickets)
        {
            if (Volatile.Read(in candidateTicket.State) != TICKET_FREE) continue;

            // Another opener may race us swapping state 0 to 1.
            if (Interlocked.CompareExchange(ref candidateTicket.State, TICKET_OPENING, TICKET_FREE) != TICKET_FREE) continue;

            // These fields are written while the state is OPENING. TryClaim only reads tickets in
            // the OPEN state, so it never sees them half-set.
            candidateTicket.Dispatch = dispatch;
            candidateTicket.MaxJoiners = maxJoiners;
            candidateTicket.NumJoinsCompleted = 0;
            Volatile.Write(ref candidateTicket.NumJoinClaims, 0);
            // Counted before the state becomes OPEN, so HasOpenDispatches is already true when a
            // worker can claim.
            Interlocked.Increment(ref _numOpen);
            Volatile.Write(ref candidateTicket.State, TICKET_OPEN);

            // Wake workers outside of a dispatch to join in.
            _pool.WakeWorkers(maxJoiners);
            return candidateTicket;
        }

        return null;
    }

    /// <summary>
    /// Closes a ticket, forbidding further claims, and waits until every already-claimed join has completed.
    /// </summary>
    /// <remarks>No worker will be inside <paramref name="ticket"/>'s body once this returns.</remarks>
    public void CloseAndWait(Ticket ticket)
    {
        // Interlocked.Or returns the prior value, i.e. the claims made before closing. For
        // example, with 3 claims it waits for 3 completions.
        int finalClaims = Interlocked.Or(ref ticket.NumJoinClaims, TICKET_CLOSED_BIT);

        // SpinOnce(-1) keeps spinning and yielding without ever falling back to Thread.Sleep(1).
        SpinWait spin = default;

        while (Volatile.Read(in ticket.NumJoinsCompleted) < finalClaims) spin.SpinOnce(-1);

        Interlocked.Decrement(ref _numOpen);
        ticket.Dispatch = null;

        // Other openers may race swapping state 0 to 1.
        Volatile.Write(ref ticket.State, TICKET_FREE);
    }

    /// <summary>
    /// Claims a join slot on any open ticket.
    /// </summary>
    /// <returns>False when no open ticket has a free slot.</returns>
    internal bool TryClaim(out IBepuDispatch? dispatch, out int slotIndex, out Ticket? claimedTicket)
    {
        foreach (Ticket ticket in _tickets)
        {
            if (Volatile.Read(in ticket.State) != TICKET_OPEN) continue;

            while (true)
            {
                int numClaims = Volatile.Read(in ticket.NumJoinClaims);
                // The unsigned compare also rejects a closed ticket, since the closed bit makes
                // the value huge as a uint.
                if ((uint)numClaims >= (uint)ticket.MaxJoiners) break;

                // Numclaims can't carry the closed bit while below max.
                if (Interlocked.CompareExchange(ref ticket.NumJoinClaims, numClaims + 1, numClaims) != numClaims) continue;

                // Joiner slots start at 1. Slot 0 is the submitter itself.
                slotIndex = numClaims + 1;

                // The bit blocks further claims, not this one - dispatch to a closing ticket must skip the no-op body.
                IBepuDispatch? currentDispatch = Volatile.Read(ref ticket.Dispatch);
                if (currentDispatch == null || slotIndex > ticket.MaxJoiners)
                {
                    // A claim that runs no body still counts as completed, so CloseAndWait's count
                    // stays balanced.
                    Interlocked.Increment(ref ticket.NumJoinsCompleted);
                    break;
                }

                dispatch = currentDispatch;
                claimedTicket = ticket;
                return true;
            }
        }

        dispatch = null;
        slotIndex = 0;
        claimedTicket = null;
        return false;
    }

    /// <summary>
    /// Every successful TryClaim must be paired with exactly one call here, or CloseAndWait spins
    /// forever.
    /// </summary>
    internal void CompleteJoin(Ticket ticket) => Interlocked.Increment(ref ticket.NumJoinsCompleted);

    public sealed class Ticket
    {
        /// <summary>
        /// Moves through FREE, then OPENING, then OPEN, then back to FREE.
        /// </summary>
        internal int State;
        internal IBepuDispatch? Dispatch;
        internal int MaxJoiners;
        internal int NumJoinClaims;
        internal int NumJoinsCompleted;
    }
}
