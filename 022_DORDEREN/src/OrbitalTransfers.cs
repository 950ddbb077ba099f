/*
 * Runs orbital transfer searches on the thread pool and hands the results back through fields that
 * callers poll. TransferTask fills a porkchop grid with one row per departure time and one column
 * per time of flight. It splits the rows across WorkerTask instances, merges their row blocks,
 * picks the best cells into TransferInfo and uploads two colour-mapped RGBA textures.
 * CorrectionBurnTask aims a mid-course burn so the flyby passes the target at a required
 * periapsis, using Brent minimisation and Lambert solves. RefineBurnTask sweeps the X component of
 * a chosen burn to find one whose flight plan intercepts the target. Each task queues its Run in
 * the constructor and sets IsResultsReady when Run finishes without throwing.
 */
using System;
using System.Threading;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN
{
    public class TransferTask
    {
        /// <summary>
        /// Evaluated once, when the type is first used, so every TransferTask sizes its worker
        /// arrays with the same count.
        /// </summary>
        public static int WorkerCount = OrbitalTransfers.GetPorkchopWorkerCount();
        public Worker[] WorkerEvents = new Worker[WorkerCount];
        public WaitHandle[] DoneEvents = new WaitHandle[WorkerCount];
        /// <summary>
        /// Raised by one for each grid cell the selection pass visits, so it ends at PorkChopLength
        /// squared unless the pass is cancelled.
        /// </summary>
        public int AmountComplete { get; private set; }
        public RenderCore.SimpleVkTexture DvTexture;
        public RenderCore.SimpleVkTexture CombinedTexture;
        public OrbitalTransfers.TransferInfo TransferInfo;
        public bool IsResultsReady;

        /// <summary>
        /// The fields are assigned before Run is queued, because Run reads them on another thread
        /// at once. cts is passed as the work item state and Run reads its Token, so it must not be
        /// null.
        /// </summary>
        public TransferTask(ref OrbitalTransfers.TransferInfo transferInfo, ref RenderCore.SimpleVkTexture dvTexture, ref RenderCore.SimpleVkTexture combinedTexture, CancellationTokenSource cts)
        {
            TransferInfo = transferInfo;
            DvTexture = dvTexture;
            CombinedTexture = combinedTexture;
            // Queue the task.
            ThreadPool.QueueUserWorkItem(Run, cts);
        }

        void Run(object state)
        {
            try
            {
                var time = Universe.GetElapsedTime();
                // A phase angle alignment time is worked out only when the source is not a
                // Vehicle.
                if (TransferInfo.Source is not Vehicle)
                    TransferInfo.OptimalPhaseAngleTime = OrbitalTransfers.AlignmentTime(TransferInfo, time, 0.0);

                if (OrbitalTransfers.SameSoiTransfer(TransferInfo)) //hop out position if we were already there.
                    TransferInfo.Source = TransferInfo.Vehicle;

                var start = time;
                // The departure axis spans one synodic period of the source and target orbits, and
                // the flight-time axis spans the min to max time of flight.
                var synodicPeriod = PatchedConic.CalculateSynodicPeriod(TransferInfo.Source.Orbit, TransferInfo.Target.Orbit);

                var max = new UniverseTime(synodicPeriod);
                var transferWindow = TransferInfo.MaxTransferTimeOfFlight - TransferInfo.MinTransferTimeOfFlight;
                TransferInfo.PorkChopData = new OrbitalTransfers.PorkChopEntry[OrbitalTransfers.PorkChopLength, OrbitalTransfers.PorkChopLength];
                // Dividing by PorkChopLength - 1 puts the first and last samples on both ends of
                // each span. For example, with a length of 5, the steps are a quarter of the span,
                // and index 4 falls on the end.
                var porkchopTransitStep = transferWindow / (OrbitalTransfers.PorkChopLength - 1);
                var porkchopStartStep = max / (OrbitalTransfers.PorkChopLength - 1);

                CancellationTokenSource cancellationTokenSource = (CancellationTokenSource)state;
                CancellationToken cancellationToken = cancellationTokenSource.Token;

                int threadCount = WorkerCount;
                // Rows are split as evenly as possible, and the first mod workers take one extra
                // row. For example, 10 rows over 4 workers gives unit 2 and mod 2, so the row
                // counts are 3, 3, 2, 2 at offsets 0, 3, 6, 8.
                int unit = OrbitalTransfers.PorkChopLength / threadCount;
                int mod = OrbitalTransfers.PorkChopLength % threadCount;
                WorkerTask[] tasks = new WorkerTask[threadCount];
                int currentOffset = 0;
                for (int i = 0; i < threadCount; i++)
                {
                    // distribute remainder evenly
                    int rows = unit + (i < mod ? 1 : 0);

                    // Each event starts unsignalled, and DoneEvents gathers the handles for the
                    // WaitAll below.
                    WorkerEvents[i] = new(false, rows);
                    DoneEvents[i] = WorkerEvents[i].DoneEvent;
                    // Each task gets a TransferInfo built from the shared one and its own row
                    // buffer of size rows by PorkChopLength. Workers therefore write into separate
                    // arrays, and the rows are merged afterwards at their offsets.
                    tasks[i] = new(WorkerEvents[i],
                        new OrbitalTransfers.TransferInfo(TransferInfo, false),
                        new OrbitalTransfers.PorkChopEntry[rows, OrbitalTransfers.PorkChopLength],
                        currentOffset,
                        rows,
                        start,
                        TransferInfo.MinTransferTimeOfFlight,
                        porkchopTransitStep,
                        porkchopStartStep,
                        cancellationToken
                    );

                    // The loop index is boxed as the work item state, and ThreadPoolCallback casts
                    // it back to int for its log lines.
                    ThreadPool.QueueUserWorkItem(tasks[i].ThreadPoolCallback, i);
                    currentOffset += rows;
                }

                // WaitHandle.WaitAll accepts at most 64 handles, so WorkerCount must stay within
                // that. The call blocks this pool thread for up to three minutes.
                bool success = WaitHandle.WaitAll(DoneEvents, new TimeSpan(0, 3, 0));

                if (!success)
                {
                    // On timeout, cancellation makes the workers return early with part-filled
                    // rows, and the cancellation check in the selection loop below then ends Run
                    // without drawing textures.
                    cancellationTokenSource?.Cancel();
                }

                // The grid is reallocated and each task's rows are copied to Offset + r. A task
                // starting at offset 3 writes its row 0 into global row 3. Cells a worker never
                // filled keep their default value.
                TransferInfo.PorkChopData = new OrbitalTransfers.PorkChopEntry[OrbitalTransfers.PorkChopLength, OrbitalTransfers.PorkChopLength];
                for (int i = 0; i < tasks.Length; i++)
                {
                    WorkerTask t = tasks[i];
                    for (int r = 0; r < t.Rows; r++)
                    {
                        for (int c = 0; c < OrbitalTransfers.PorkChopLength; c++)
                            TransferInfo.PorkChopData[t.Offset + r, c] = t.PorkChopData[r, c];
                    }
                }

                // Only cells that neither impact, meet a bad encounter, nor have an infeasible
                // departure are candidates. BestDvTransferIndex takes the cell with the smallest
                // burn magnitude. BestDvRelSpeedTransferIndex moves only when a cell beats both
                // the recorded burn and the recorded relative speed, so a cheaper burn with a
                // faster arrival is skipped. If no cell qualifies, both indices keep their earlier
                // values.
                double leastDv = double.MaxValue;
                double leastDrv = double.MaxValue;
                double leastDrvCci = double.MaxValue;
                for (int p = 0; p < OrbitalTransfers.PorkChopLength; p++)
                {
                    for (int q = 0; q < OrbitalTransfers.PorkChopLength; q++)
                    {
                        // On cancellation, results are flagged ready but no textures are made, and
                        // the best indices may be only partly updated.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            DefaultCategory.Log.Debug("Porkchop calculation cancelled.");
                            this.IsResultsReady = true;
                            return;
                        }

                        OrbitalTransfers.PorkChopEntry current = TransferInfo.PorkChopData[p, q];
                        if (!current.TransferData.Impacts && !current.TransferData.BadEncounter && !current.TransferData.DepartureInfeasible)
                        {
                            if (current.TransferData.TransferDvVlf.Length() < leastDv)
                            {
                                TransferInfo.BestDvTransferIndex = new int2(p, q);
                                leastDv = current.TransferData.TransferDvVlf.Length();
                            }
                            if (current.TransferData.TransferDvVlf.Length() < leastDrv
                                && current.TransferData.RelativeVelocityCci.Length() < leastDrvCci)
                            {
                                TransferInfo.BestDvRelSpeedTransferIndex = new int2(p, q);
                                leastDrv = current.TransferData.TransferDvVlf.Length();
                                leastDrvCci = current.TransferData.RelativeVelocityCci.Length();
                            }
                        }
                        this.AmountComplete++;
                    }
                }

                // The first texture maps the burn magnitude (dv true), and the second maps the
                // relative arrival speed. Both read the merged grid, so they must run after the
                // merge.
                CreatePorkChopTexture(ref TransferInfo, ref DvTexture, true, state);
                CreatePorkChopTexture(ref TransferInfo, ref CombinedTexture, false, state);
            }
            catch (Exception e)
            {
                // Cancellation falls through to set IsResultsReady. Any other exception is logged
                // and rethrown, so IsResultsReady stays false.
                if (e is OperationCanceledException)
                    DefaultCategory.Log.Debug("Porkchop calculation cancelled.");
                else
                {
                    DefaultCategory.Log.Error(e);
                    throw;
                }
            }
            this.IsResultsReady = true;
        }

        // Pork chop 'worker' class.
        public class Worker
        {
            /// <summary>
            /// Set by ThreadPoolCallback once the whole row block is computed, and waited on by Run
            /// through DoneEvents.
            /// </summary>
            public ManualResetEvent DoneEvent;
            public int AmountComplete;
            public readonly int TotalWork;

            public Worker(bool initialState, int totalRows)
            {
                DoneEvent = new ManualResetEvent(initialState);
                // Ten units per cell, which matches the += 10 added in CalculateAutomaticTransfer.
                // For example, 3 rows of 100 columns gives 3000.
                TotalWork = totalRows * OrbitalTransfers.PorkChopLength * 10;
            }
        }

        // Class for porkchop worker parameters.
        public class WorkerTask
        {
            public Worker WorkerEvent;
            public OrbitalTransfers.TransferInfo TransferInfo;
            public OrbitalTransfers.PorkChopEntry[,] PorkChopData;
            public int Offset;
            public int Rows;
            public UniverseTime StartTime;
            public UniverseTime TransferMinTime;
            public UniverseTime PorkchopTransitStep;
            public UniverseTime PorkchopStartStep;
            public CancellationToken Token;
            public WorkerTask(Worker workerEvent,
                OrbitalTransfers.TransferInfo transferInfo,
                OrbitalTransfers.PorkChopEntry[,] porkChopData,
                int offset,
                int rows,
                UniverseTime startTime,
                UniverseTime transferMinTime,
                UniverseTime porkchopTransitStep,
                UniverseTime porkchopStartStep,
                CancellationToken token)
            {
                WorkerEvent = workerEvent;
                TransferInfo = transferInfo;
                PorkChopData = porkChopData;
                Offset = offset;
                Rows = rows;
                StartTime = startTime;
                TransferMinTime = transferMinTime;
                PorkchopTransitStep = porkchopTransitStep;
                PorkchopStartStep = porkchopStartStep;
                Token = token;
            }

            // A porkchop 'worker' thread 'callback' function.
            public void ThreadPoolCallback(object threadContext)
            {
                int threadIndex = (int)threadContext;
                Console.WriteLine($"Porkchop Worker thread {threadIndex} started...");
                // The result replaces the buffer passed to the constructor before DoneEvent is
                // set, so Run sees the finished rows once WaitAll returns. If the calculation
                // throws, the event is never set, and Run only continues after its timeout.
                PorkChopData = CalculateAutomaticTransfer(TransferInfo, StartTime, TransferMinTime, Offset, Rows, PorkchopTransitStep, PorkchopStartStep, Token);
                Console.WriteLine($"Porkchop Worker thread {threadIndex} result calculated...");
                WorkerEvent.DoneEvent.Set();
            }

            /// <summary>
            /// Fills totalRows rows of the global grid starting at offset. A row uses departure
            /// time startTime + (row + offset) * porkchopStartStep, and a column uses flight time
            /// transferMinTime + col * porkchopTransitStep. For example, offset 3 and row 1 give
            /// global row 4, departing at startTime + 4 steps. On cancellation it returns the rows
            /// filled so far, and the remaining cells keep their default value.
            /// </summary>
            private OrbitalTransfers.PorkChopEntry[,] CalculateAutomaticTransfer(OrbitalTransfers.TransferInfo transferInfo, UniverseTime startTime, UniverseTime transferMinTime, int offset, int totalRows, UniverseTime porkchopTransitStep, UniverseTime porkchopStartStep, CancellationToken token)
            {
                OrbitalTransfers.PorkChopEntry[,] porkChopData = new OrbitalTransfers.PorkChopEntry[totalRows, OrbitalTransfers.PorkChopLength];

                for (int row = 0; row < totalRows; row++)
                {
                    UniverseTime s = startTime + (long)(row + offset) * porkchopStartStep;
                    for (int col = 0; col < OrbitalTransfers.PorkChopLength; col++)
                    {
                        // Check for cancellation
                        if (token.IsCancellationRequested)
                        {
                            DefaultCategory.Log.Debug("Porkchop calculation cancelled.");
                            return porkChopData;
                        }

                        OrbitalTransfers.TransferData td = new OrbitalTransfers.TransferData();
                        td.Start = s;
                        // The vehicle's point at departure stays in td.Point unless a flight plan
                        // is built, in which case the plan's end point replaces it.
                        td.Point = transferInfo.Vehicle.Orbit.GetPointAt(td.Start);
                        td.Transit = transferMinTime + col * porkchopTransitStep;
                        // Starting at MaxValue lets the first closest approach found, from
                        // BuildFlightPlan or a patch, replace it.
                        td.ClosestApproachDistance = double.MaxValue;

                        // A plan object is made for every cell, so each stored entry has one even
                        // when no Lambert solution exists.
                        FlightPlan fp = FlightPlan.CreateUninitialized(transferInfo.Vehicle.Hash);

                        // SolveLambert fills td by ref, and its TransferDvVlf is the burn used to
                        // build the flight plan. When the solve fails, only DepartureInfeasible is
                        // set.
                        if (OrbitalTransfers.SolveLambert(transferInfo, ref td))
                        {
                            // If the plan cannot be built, none of the flags are set, so the cell
                            // still counts as a candidate in Run's selection with a MaxValue
                            // closest approach.
                            if (OrbitalTransfers.BuildFlightPlan(ref fp, transferInfo, td.Start, td.TransferDvVlf, out OrbitPointCce endPoint, out double apDistance))
                            {
                                td.ClosestApproachDistance = apDistance;
                                td.Point = endPoint;

                                foreach (var p in fp.Patches)
                                {
                                    // Check for cancellation
                                    if (token.IsCancellationRequested)
                                    {
                                        DefaultCategory.Log.Debug("Porkchop calculation cancelled.");
                                        return porkChopData;
                                    }
                                    // An impact counts only on a patch not orbiting the target and
                                    // ending before the planned arrival at td.Start + td.Transit.
                                    if (p.EndTransition == PatchTransition.Impact && p.Orbit.Parent != transferInfo.Target && p.EndTime < td.Start + td.Transit)
                                    {
                                        td.Impacts = true;
                                    }
                                    else if (p.PrimaryBody.Id == transferInfo.Target.Parent.Id)
                                    {
                                        // Patches around the target's parent are checked for their
                                        // closest approach to the target, and td keeps the
                                        // smallest distance over all such patches. A patch whose
                                        // approach has no body is skipped.
                                        p.CalculateSetTargetData(transferInfo.Target, 4, true);
                                        var c = p.TryFindClosestApproach(transferInfo.Target);
                                        if (c?.Body == null)
                                        {
                                            continue;
                                        }
                                        if(c.Value.ClosestDistance < td.ClosestApproachDistance)
                                            td.ClosestApproachDistance = c.Value.ClosestDistance;
                                    }
                                    else if (p.PrimaryBody.Id != transferInfo.Source.Id && p.PrimaryBody.Id != transferInfo.Source.Parent.Id && p.PrimaryBody.Id != transferInfo.Target.Id)
                                    {
                                        td.BadEncounter = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            td.DepartureInfeasible = true;
                        }
                        // Every cell is written, including infeasible ones, so the flags tell
                        // later passes which cells to ignore.
                        porkChopData[row, col] = new OrbitalTransfers.PorkChopEntry(td, fp);
                        WorkerEvent.AmountComplete += 10;
                    }
                }
                return porkChopData;
            }
        }

        /// <summary>
        /// Uses two passes over the grid. The first finds the min and max of the chosen magnitude
        /// over cells with a feasible departure. The second maps each value to a log scale, (log v
        /// - log min) / (log max - log min). With min 1000 and max 10000, a value of about 3162
        /// gives norm 0.5, which picks the yellow stop. Cells that impact or have an infeasible
        /// departure are drawn black. If every cell is infeasible, every pixel is black.
        /// </summary>
        void CreatePorkChopTexture(ref OrbitalTransfers.TransferInfo transferInfo, ref RenderCore.SimpleVkTexture texture, bool dv, object state)
        {
            var minDv = double.MaxValue;
            var maxDv = double.Epsilon;

            // state is the same CancellationTokenSource passed to Run, checked on every cell of
            // both passes.
            CancellationTokenSource cancellationTokenSource = (CancellationTokenSource)state;

            for (int i = 0; i < OrbitalTransfers.PorkChopLength; i++)
            {
                for (int j = 0; j < OrbitalTransfers.PorkChopLength; j++)
                {
                    // Check for cancellation
                    if (cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        DefaultCategory.Log.Debug("Porkchop calculation cancelled.");
                        return;
                    }

                    if (transferInfo.PorkChopData[i, j].TransferData.DepartureInfeasible) // Extraneous paths remain true, so we're throwing them out here.
                        continue;

                    double dvSpanned = dv ? transferInfo.PorkChopData[i, j].TransferData.TransferDvVlf.Length() : transferInfo.PorkChopData[i, j].TransferData.RelativeVelocityCci.Length();
                    // Impacting cells still widen the range here, although the second pass draws
                    // them black.
                    minDv = Math.Min((minDv), (dvSpanned));
                    maxDv = Math.Max((maxDv), (dvSpanned));
                }
            }

            int maxIdx = Math.Max(0, COLOR_GRADIENT.Length - 1);
            double logK = Math.Log((minDv));
            double logL = Math.Log((maxDv));

            // store RGBA
            byte[] dvData = new byte[OrbitalTransfers.PorkChopLength * OrbitalTransfers.PorkChopLength * 4];
            int floatIndex = 0;
            for (int i = 0; i < OrbitalTransfers.PorkChopLength; i++)
            {
                for (int j = 0; j < OrbitalTransfers.PorkChopLength; j++)
                {
                    // Check for cancellation
                    if (cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        DefaultCategory.Log.Debug("Porkchop calculation cancelled.");
                        return;
                    }

                    var entry = transferInfo.PorkChopData[i, j];
                    double currentDv = dv ? entry.TransferData.TransferDvVlf.Length() : entry.TransferData.RelativeVelocityCci.Length();
                    double norm = (Math.Log((currentDv)) - logK) / (logL - logK);
                    Color.Preset clr = Color.Black;
                    if (!entry.TransferData.Impacts && !entry.TransferData.DepartureInfeasible)
                    {
                        int idx = 0;
                        // The loop walks to the last stop whose NormScale is at or below norm,
                        // which relies on COLOR_GRADIENT being in ascending order. A norm of 0.6
                        // stops at index 3 (yellow, 0.50), and the next stop is red (0.75).
                        while (idx < maxIdx && norm >= COLOR_GRADIENT[idx + 1].Item2)
                        {
                            idx++;
                        }

                        int nextIdx = Math.Min(idx + 1, maxIdx);
                        
                        double t0 = COLOR_GRADIENT[idx].Item2;
                        double t1 = COLOR_GRADIENT[nextIdx].Item2;
                        double range = t1 - t0;

                        // variable t
                        float vt = 1.0f; 
                        if (range > 0)
                        {
                            // The fraction between the two stops. For norm 0.6 it is (0.6 - 0.5) /
                            // 0.25 = 0.4, so the colour is 40 percent of the way from yellow to
                            // red. At the last stop the range is 0, and vt stays 1.
                            vt = (float)((norm - t0) / range);
                        }

                        float4 c0 = COLOR_GRADIENT[idx].Item1;
                        float4 c1 = COLOR_GRADIENT[nextIdx].Item1;

                        // lerping colors
                        float4 lerpedColor = float4.Rgba(
                            float.Lerp(c0.R, c1.R, vt),
                            float.Lerp(c0.G, c1.G, vt),
                            float.Lerp(c0.B, c1.B, vt),
                            float.Lerp(c0.A, c1.A, vt)
                        );

                        // Reassign to the data model
                        clr = new Color.Preset(lerpedColor);
                    }

                    // Four bytes per cell in row-major order, indexed i then j, with alpha always
                    // fully opaque.
                    dvData[floatIndex++] = clr.AsByte4.R;
                    dvData[floatIndex++] = clr.AsByte4.G;
                    dvData[floatIndex++] = clr.AsByte4.B;
                    dvData[floatIndex++] = 255;
                }
            }
            Core.Renderer r = Program.GetRenderer();
            using StagingPool pool = r.Allocator.CreateStagingPool(r.Graphics, 1, VkCommandBufferLevel.Primary);
            CommandBuffer buffer = pool.NextCommandBuffer();
            buffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            texture.UploadData(pool, buffer, dvData, []);
            buffer.End();
        }

        /// <summary>
        /// Eleven progress units per cell: the ten each worker adds plus the one Run's selection
        /// pass adds.
        /// </summary>
        public readonly static float TOTAL_SIZE = OrbitalTransfers.PorkChopLength * (float)OrbitalTransfers.PorkChopLength * 11;
        /// <summary>
        /// Stops pair a colour with the normalised position where it begins. Values above 0.75 stay
        /// pure red.
        /// </summary>
        private readonly static (float4 Value, double NormScale)[] COLOR_GRADIENT = new[]
        {
            ((float4)Color.Blue, 0.0),
            ((float4)Color.Cyan, 0.10),
            ((float4)Color.Green, 0.25),
            ((float4)Color.Yellow, 0.50),
            ((float4)Color.Red, 0.75),
        };
    }

    public class CorrectionBurnTask
    {
        readonly public OrbitalTransfers.TransferInfo TransferInfo;
        readonly public OrbitalTransfers.TransferData TransferData;
        readonly public FlightPlan FlightPlan;

        public bool IsResultsReady;

        public bool Success;

        public CorrectionBurnTask(OrbitalTransfers.TransferInfo transferInfo, OrbitalTransfers.TransferData transferData, FlightPlan flightPlan)
        {
            TransferInfo = transferInfo;
            TransferData = transferData;
            FlightPlan = flightPlan;
            // Queued last, so Run sees all three fields assigned.
            ThreadPool.QueueUserWorkItem(Run);
        }

        void Run(object state)
        {
            try
            {
                // Success reports whether a correction was found. An exception is logged and
                // rethrown before IsResultsReady is set, so it stays false.
                Success = CalculateCorrection(TransferInfo, TransferData, FlightPlan);
            }
            catch (Exception e)
            {
                DefaultCategory.Log.Error(e);
                throw;
            }
            IsResultsReady = true;
        }

        /// <summary>
        /// Uses the first flight plan patch whose orbit shares the target's parent and aims a burn
        /// on it so the flyby reaches RequiredPe. The burn comes back in world (CCI) axes. Its
        /// direction is mapped into the local frame at the burn time by the inverse of the
        /// VLF-to-parent-CCI rotation, then scaled back by its length. It returns false when no
        /// such patch exists, when the target is not a Celestial, or when any component of the burn
        /// is NaN.
        /// </summary>
        public bool CalculateCorrection(OrbitalTransfers.TransferInfo transferInfo, OrbitalTransfers.TransferData transferData, FlightPlan flightPlan)
        {
            var transferOrbit = (Orbit)null;
            var transferPatch = (PatchedConic)null;
            foreach (var p in flightPlan.Patches)
            {
                if (p.Orbit.Parent.Id == transferInfo.Target.Parent.Id)
                {
                    transferPatch = p;
                    transferOrbit = p.Orbit;
                    break;
                }
            }

            if (transferOrbit == null)
            {
                DefaultCategory.Log.Error("Transfer orbit not found.");
                return false;
            }

            if (transferInfo.Target is Celestial c)
            {
                var correctionDvCci = CourseCorrectCci(
                    transferOrbit, transferPatch.StartTime,
                    c, transferInfo.RequiredPe,
                    out var correctionStart);
                transferData.CorrectionStart = correctionStart;

                var sv = transferOrbit.GetStateVectorsAt(transferData.CorrectionStart);
                if (double.IsNaN(correctionDvCci.X)
                    || double.IsNaN(correctionDvCci.Y)
                    || double.IsNaN(correctionDvCci.Z))
                    return false;

                transferData.CorrectionPoint = transferOrbit.GetPointAt(transferData.CorrectionStart);

                var toVlfFromCci = sv.GetVlf2ParentCci().OrIdentity().Inverse();
                var result3 = correctionDvCci.Normalized().Transform(toVlfFromCci);

                transferData.CorrectionDvVlf = result3 * correctionDvCci.Length();
                return true;
            }
            return false;
        }

        /// <summary>
        /// First gets a plain intercept burn and applies it to form orbit b, then finds b's closest
        /// approach to the target and the relative velocity there. The sphere entry time is the
        /// approach time minus SphereOfInfluence / |vInf|. For example, a sphere of 50,000 and a
        /// speed of 500 put entry 100 before the approach. Energy at the sphere edge gives the
        /// speed at targetPe, and the aim offset is targetPe × that speed ÷ entry speed. A Lambert
        /// arc from the burn point to the offset position then gives the returned velocity change.
        /// </summary>
        double3 CourseCorrectCci(Orbit o, UniverseTime gameTime, Celestial target, double targetPe, out UniverseTime burnTime)
        {
            var deltaV = CourseCorrectCci(o, gameTime, target.Orbit, out burnTime);
            var state = o.GetStateVectorsAt(burnTime);
            var b = Orbit.CreateFromStateCci(o.Parent, burnTime, state.PositionCci,
                state.VelocityCci + deltaV, o.OrbitLineColor);

            var target_Sv_CA = (gameTime: NextClosestApproach(b, target.Orbit, burnTime), b: (orbit: b, sv: (StateVectors?)null), t: (orbit: target.Orbit, sv: (StateVectors?)null));
            target_Sv_CA.b.sv = target_Sv_CA.b.orbit.GetStateVectorsAt(target_Sv_CA.gameTime);
            target_Sv_CA.t.sv = target_Sv_CA.t.orbit.GetStateVectorsAt(target_Sv_CA.gameTime);

            var targetPos = target_Sv_CA.t.sv.Value.PositionCci;
            var vInf = target_Sv_CA.b.sv.Value.VelocityCci - target_Sv_CA.t.sv.Value.VelocityCci;

            var encounterStart = target_Sv_CA.gameTime - target.SphereOfInfluence / vInf.Length();

            var s = (b: b.GetStateVectorsAt(encounterStart), t: target.Orbit.GetStateVectorsAt(encounterStart));
            var vinf0 = s.b.VelocityCci - s.t.VelocityCci;
            // Calculate specific orbital energy.
            var soe = 0.5 * vinf0.LengthSquared() - target.Orbit.Mu / target.SphereOfInfluence;
            var vHyper = Math.Sqrt(2.0 * (soe + target.Orbit.Mu / targetPe));
            var offset = targetPe * vHyper / vinf0.Length();
            // The offset lies perpendicular to both the relative velocity and the orbit normal.
            // NormalizeOrZero gives no offset when the two are parallel.
            var offsetDirection = Double3Ex.NormalizeOrZero(double3.Cross(vInf, o.GetOrbitNormalCci()));

            var renderPosition = targetPos + offset * offsetDirection;

            var bSv = o.GetStateVectorsAt(burnTime);
            var dt = target_Sv_CA.gameTime - burnTime;
            var lambertStart = bSv.PositionCci;
            var lambertStartVelocity = bSv.VelocityCci;
            // Only the departure velocity of the Lambert arc is used. The burn is that velocity
            // minus the current one.
            OrbitalTransfers.SuperiorLambert(o.Mu, lambertStart, renderPosition, dt, out var vt, out var _);
            return vt - lambertStartVelocity;
        }

        /// <summary>
        /// Searches for the burn time that minimises the intercept burn magnitude, aiming at the
        /// target's position at the next closest approach. The search skips the first and last
        /// fortieths of the interval. For example, with gameTime 0 and the approach at 4000, it
        /// searches 100 to 3900.
        /// </summary>
        double3 CourseCorrectCci(Orbit o, UniverseTime gameTime, Orbit target, out UniverseTime burnTime)
        {
            // The search starts one second ahead of gameTime.
            var closestApproachTime = NextClosestApproach(o, target, gameTime + 1);
            burnTime = gameTime;
            var searchStartTime = gameTime + (closestApproachTime - gameTime) / 40;
            var searchEndTime = gameTime + (closestApproachTime - gameTime) * 39 / 40;
            burnTime = new UniverseTime(MathEx.BrentMin(testTime =>
            {
                return DeltaVToInterceptAt(o, new UniverseTime(testTime), target, closestApproachTime - testTime).Length();
            }, searchStartTime.Seconds(), searchEndTime.Seconds(), 1e-6, 50));

            return DeltaVToInterceptAt(o, burnTime, target, closestApproachTime - burnTime);
        }

        double3 DeltaVToInterceptAt(Orbit o, UniverseTime startTime, Orbit target, UniverseTime deltaTime)
        {
            // The target is sampled at the arrival time startTime + deltaTime, and the orbit o at
            // the burn time.
            var start = (o: o.GetStateVectorsAt(startTime), t: target.GetStateVectorsAt(startTime + deltaTime));

            var lambertStart = start.o.PositionCci;
            var lambertStartVelocity = start.o.VelocityCci;
            var lambertEnd = start.t.PositionCci;

            OrbitalTransfers.SuperiorLambert(o.Mu, lambertStart, lambertEnd, deltaTime, out var vt, out var _);
            return vt - lambertStartVelocity;
        }

        /// <summary>
        /// Minimises the distance between the two orbits with BrentMin over one period of o
        /// starting at gameTime, or over 110 / mean motion when o is hyperbolic.
        /// </summary>
        UniverseTime NextClosestApproach(Orbit o, Orbit target, UniverseTime gameTime)
        {
            var lambertStart = gameTime;
            var lambertEnd = gameTime;
            var searchDt = o.Period;

            // Hyperbolic orbits are probably being given an unreasonably huge period from the Universe.GetTimeAtMeanMotion... function so I'm hard coding something here. I just don't know what it should be.
            if (o.Eccentricity > 1.0)
                searchDt = 110 / o.GetMeanMotion();  // these units don't matter, no time step will be small for hyperbolic judging by angular velocity relative to obit's angular velocity around the body.
            UniverseTime searchEndTime = gameTime + searchDt;
            lambertEnd = new UniverseTime(MathEx.BrentMin(testTime =>
            {
                var a = o.GetStateVectorsAt(new UniverseTime(testTime));
                var b = target.GetStateVectorsAt(new UniverseTime(testTime));
                return (a.PositionCci - b.PositionCci).Length();
            }, lambertEnd.Seconds(), searchEndTime.Seconds(), 1e-6, 50));

            return lambertEnd;
        }
    }

    public class RefineBurnTask
    {
        readonly public OrbitalTransfers.TransferInfo TransferInfo;
        public OrbitalTransfers.PorkChopEntry PorkChopEntry;
        public bool IsResultsReady;
        public bool Success;

        /// <summary>
        /// Keeps the selected entry in a field and queues Run, which refines the field's entry
        /// rather than the caller's variable.
        /// </summary>
        public RefineBurnTask(OrbitalTransfers.TransferInfo transferInfo, ref OrbitalTransfers.PorkChopEntry porkChopEntry)
        {
            TransferInfo = transferInfo;
            PorkChopEntry = porkChopEntry;
            ThreadPool.QueueUserWorkItem(Run);
        }

        void Run(object state)
        {
            try
            {
                // The refined entry is written back into PorkChopEntry through ref. An exception
                // leaves IsResultsReady false.
                Success = TryFindIntercept(TransferInfo, ref PorkChopEntry);
            }
            catch (Exception e)
            {
                DefaultCategory.Log.Error(e);
                throw;
            }
            IsResultsReady = true;
        }

        /// <summary>
        /// The sweep covers plus or minus 5 percent of the burn's X component.
        /// </summary>
        public const double INTERCEPT_REFINEMENT_PERCENTAGE = 5E-2;
        /// <summary>
        /// Steps X by 1 across the ±5 percent band while keeping Y and Z, and rebuilds the flight
        /// plan each time. For example, an X of 2000 gives a band of 1900 to 2100 and a cap of 199
        /// trials, for X from 1900 to 2098. A negative X gives a negative band, which the swap puts
        /// in order. An X of 0 gives a cap of -1, so nothing is tried. The first plan that
        /// intercepts updates the entry and returns true.
        /// </summary>
        public bool TryFindIntercept(OrbitalTransfers.TransferInfo transferInfo, ref OrbitalTransfers.PorkChopEntry selectedEntry)
        {
            var plusMinus = selectedEntry.TransferData.TransferDvVlf.X * INTERCEPT_REFINEMENT_PERCENTAGE;
            double startSim = selectedEntry.TransferData.TransferDvVlf.X - plusMinus;
            double endSim = selectedEntry.TransferData.TransferDvVlf.X + plusMinus;
            // The check comes after the bounds are computed, but the method returns false before
            // any simulation when the target is not an IParentBody.
            if (transferInfo.Target is not IParentBody b)
                return false;

            if (startSim > endSim)
                (endSim, startSim) = (startSim, endSim);
            var SimStep = 1.0;
            var SimCt = (Math.Abs(plusMinus) * 2) - 1;
            int SimIt = 0;

            for (double simulatedX = startSim; simulatedX < endSim && SimIt < SimCt; simulatedX += SimStep) //in ~1m/s intervals for 5% of the baseline Dv.
            {
                var simulatedDv = new double3(simulatedX, selectedEntry.TransferData.TransferDvVlf.Y, selectedEntry.TransferData.TransferDvVlf.Z);
                var fp = FlightPlan.CreateUninitialized(transferInfo.Vehicle.Hash);
                if (OrbitalTransfers.BuildFlightPlan(ref fp, transferInfo, selectedEntry.TransferData.Start, simulatedDv, out OrbitPointCce rv, out double apDistance))
                {
                    // InterceptsBody overwrites apDistance, so the stored closest approach is the
                    // one it reports, not BuildFlightPlan's.
                    if (OrbitalTransfers.InterceptsBody(transferInfo, fp, b.SphereOfInfluence, out apDistance))
                    {
                        selectedEntry.FlightPlan = fp;
                        selectedEntry.TransferData.TransferDvVlf = simulatedDv;
                        selectedEntry.TransferData.Point = rv;
                        selectedEntry.TransferData.ClosestApproachDistance = apDistance;
                        return true;
                    }
                }
                SimIt++;
            }
            return false;
        }
    }
}
