/*
 * Requests several floor-plan variants from a remote generation service in parallel and turns each
 * JSON reply into a Plan. It drops duplicates and plans that break the user's room minima, then
 * publishes each outcome into the shared observable collections. RunMultipleAsync makes one
 * deep-copied input per attempt, seeds the reservations with plans already in Plans, and awaits
 * every GenerateAsync. Each attempt posts its input, post-processes under a semaphore, and gets
 * back an Action that runs on the synchronization context captured at construction. Concurrent
 * attempts that produce equal plans coordinate through planReservations, so that only one of them
 * publishes.
 */
namespace Planning.Generate
{
    using Geometry;
    using Planning.Generate.Input;
    using Planning.Generate.Output;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Utils;
    using Yolo;
    using Yolo.Entities;
    using Yolo.FloorplanMetadata;
    using Yolo.Settings;
    using Yolo.Utils;

    public class Generate
    {
        /// <summary>
        /// At most two responses are turned into plans at once; the HTTP requests themselves are
        /// not limited by this.
        /// </summary>
        private const int MaxConcurrentPostProcessors = 2;

        /// <summary>
        /// Receives every plan accepted as unique in the current run, including ones that fail the
        /// settings check and so never reach Plans.
        /// </summary>
        public List<Plan> GeneratedUniquePlans { get; } = new();

        public Planning.Generate.Input.Input Input { get; }
        public ObservableCollection<Plan> Plans { get; }
        /// <summary>
        /// Each attempt's publication appends one entry: true when its plan was added to Plans,
        /// false for every other outcome.
        /// </summary>
        public ObservableCollection<bool> Results { get; }

        private readonly HttpClient client = new();
        private readonly SemaphoreSlim postProcessingSemaphore = new(MaxConcurrentPostProcessors, MaxConcurrentPostProcessors);
        private readonly object planReservationsLock = new();
        /// <summary>
        /// Serializes publications that run inline on thread-pool threads, since several attempts
        /// can finish at the same moment.
        /// </summary>
        private readonly object publicationLock = new();
        /// <summary>
        /// Pairs each known or in-progress plan with a completion: true means the plan stands and
        /// equal plans are duplicates, false means the reservation was withdrawn and waiters must
        /// search again.
        /// </summary>
        private readonly List<Tuple<Plan, TaskCompletionSource<bool>>> planReservations = new();
        private readonly SynchronizationContext? synchronizationContext;

        public Generate(Planning.Generate.Input.Input input, ObservableCollection<Plan> plans, ObservableCollection<bool> results)
        {
            this.Input = input;
            Plans = plans;
            Results = results;
            // Taken from the thread that builds this object and may be null; publications later
            // run on it so the observable collections are changed there.
            synchronizationContext = SynchronizationContext.Current;
            client.Timeout = TimeSpan.FromSeconds(30);
        }

        public void RunMultiple(int amount)
        {
            // The returned task is discarded, so the caller neither waits for the run nor sees its
            // exceptions.
            _ = RunMultipleAsync(amount);
        }

        public async Task RunMultipleAsync(int amount)
        {
            if (amount <= 0)
                return;
            // Example: amount 3 gives three copies with TryIndex 0, 1 and 2.
            var diversified = DiversifyInputs(amount);
            GeneratedUniquePlans.Clear();
            // Reseeding must finish before any attempt starts, so plans already in Plans count as
            // duplicates from the first check on.
            ResetPlanReservations();
            // Only this copy's geometry is used in post-processing; every copy comes from the same
            // Input.
            var originalInput = diversified.Length > 1 ? diversified[1] : diversified[0];
            await Task.WhenAll(diversified.Select(input => GenerateAsync(originalInput, input))).ConfigureAwait(false);
        }

        private async Task GenerateAsync(Planning.Generate.Input.Input originalInput, Planning.Generate.Input.Input input)
        {
            Action? publish;

            try
            {
                // The Total wrapper of this attempt's input is sent as UTF-8 JSON, and the body is
                // read whatever the status code; an unusable body is rejected later by
                // deserialization.
                string serializedInput = IO.Serialize(new Total(input), true);
                using var content = new StringContent(serializedInput, Encoding.UTF8, "application/json");
                using var response = await client.PostAsync(
                        HP.GenerateEndpoint,
                        content)
                    .ConfigureAwait(false);
                string result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The slot is taken only after the download, so waiting on the service does not
                // hold a post-processing slot.
                await postProcessingSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    publish = await ProcessResponseAsync(originalInput, result).ConfigureAwait(false);
                }
                finally
                {
                    postProcessingSemaphore.Release();
                }
            }
            catch (Exception)
            {
                // Any failure in the request, the 30-second timeout, or post-processing ends here
                // as a single false result, including an exception rethrown after a withdrawn
                // reservation.
                publish = CreateFailurePublication();
            }

            // Runs outside the try, so an exception thrown by the publication itself propagates to
            // the WhenAll in RunMultipleAsync.
            await RunOnCapturedContextAsync(publish).ConfigureAwait(false);
        }

        private async Task<Action> ProcessResponseAsync(Planning.Generate.Input.Input originalInput, string result)
        {
            bool ok = false;
            var output = IO.SafeDeserialize<Planning.Generate.Output.Output>(result, true, out ok);
            if (output == null || !ok || !output.ok)
            {
                return CreateFailurePublication();
            }

            // Walls come from the room edges, and the entrance is snapped onto the boundary before
            // the parser gets it as an integer point.
            var internalWalls = CreateInternalWalls(originalInput.Geometry.Boundary, output.Rooms);
            output.Entrance.SnapTo(originalInput.Geometry.Boundary);
            ParseInput parser = new(originalInput.Geometry.Boundary, internalWalls, originalInput.Geometry.Facades, output.Entrance.ToIntPoint());
            var (functions, polygons) = output.GetFlatRooms();
            var plan = parser.MakePlanGeometry(false, functions, polygons);
            if (!plan.Meta.ParsedInputToRoomsCorrectly)
            {
                return CreateFailurePublication();
            }

            // A first check without reserving drops plans equal to an existing or pending one
            // before the settings validation is paid for.
            var duplicate = await CheckDuplicateOrReserveAsync(plan, false).ConfigureAwait(false);
            if (duplicate.Item1)
            {
                return CreateFailurePublication();
            }
            // A plan failing the room minima is still reserved and recorded as unique, so later
            // equal plans are rejected, but it never reaches Plans and reports false.
            if (!ValidatePlanAgainstSettings(plan))
            {
                // Checked again with a reservation because another attempt may have reserved an
                // equal plan since the first check.
                duplicate = await CheckDuplicateOrReserveAsync(plan, true).ConfigureAwait(false);
                if (duplicate.Item1)
                {
                    return CreateFailurePublication();
                }
                // Completing with true makes the reservation permanent; attempts waiting on it
                // then report a duplicate.
                duplicate.Item2.SetResult(true);
                return () =>
                {
                    GeneratedUniquePlans.Add(plan);
                    Results.Add(false);
                };
            }

            duplicate = await CheckDuplicateOrReserveAsync(plan, true).ConfigureAwait(false);
            if (duplicate.Item1)
            {
                return CreateFailurePublication();
            }

            try
            {
                // If completing the plan throws, the reservation is withdrawn with false so
                // waiting attempts re-check rather than counting a duplicate. The exception then
                // reaches the catch in GenerateAsync.
                ParseInput.CompletePlan(plan, false);
                duplicate.Item2.SetResult(true);
            }
            catch
            {
                ReleaseFailedReservation(plan, duplicate.Item2);
                throw;
            }

            return () =>
            {
                GeneratedUniquePlans.Add(plan);
                Plans.Add(plan);
                Results.Add(true);
            };
        }

        /// <summary>
        /// Returns (true, null) when an equal plan is confirmed, (false, null) when none exists and
        /// reserve is false, and (false, completion) for a new reservation that the caller must
        /// complete or release. An equal plan still pending is awaited outside the lock; if it is
        /// withdrawn, the scan repeats.
        /// </summary>
        private async Task<Tuple<bool, TaskCompletionSource<bool>>> CheckDuplicateOrReserveAsync(Plan plan, bool reserve)
        {
            while (true)
            {
                Task<bool>? existingCompletion;
                lock (planReservationsLock)
                {
                    var existing = planReservations.FirstOrDefault(item => Same(item.Item1, plan));
                    if (existing == null)
                    {
                        if (!reserve)
                            return Tuple.Create(false, (TaskCompletionSource<bool>)null);

                        var completion = CreateReservationCompletion();
                        planReservations.Add(Tuple.Create(plan, completion));
                        return Tuple.Create(false, completion);
                    }

                    existingCompletion = existing.Item2.Task;
                }

                if (await existingCompletion.ConfigureAwait(false))
                {
                    return Tuple.Create(true, (TaskCompletionSource<bool>)null);
                }
            }
        }

        /// <summary>
        /// Existing plans enter already completed with true, so any generated plan equal to one of
        /// them is a duplicate at once.
        /// </summary>
        private void ResetPlanReservations()
        {
            lock (planReservationsLock)
            {
                planReservations.Clear();
                foreach (var existingPlan in Plans)
                {
                    var completion = CreateReservationCompletion();
                    completion.SetResult(true);
                    planReservations.Add(Tuple.Create(existingPlan, completion));
                }
            }
        }

        private void ReleaseFailedReservation(Plan plan, TaskCompletionSource<bool> completion)
        {
            lock (planReservationsLock)
            {
                // Only the entry holding this plan together with this completion is removed.
                planReservations.RemoveAll(item => item.Item1 == plan && item.Item2 == completion);
            }

            // Set after the lock is released; waiters resume in CheckDuplicateOrReserveAsync, see
            // false and loop.
            completion.SetResult(false);
        }

        private static TaskCompletionSource<bool> CreateReservationCompletion()
        {
            // Waiting attempts resume asynchronously instead of running inside SetResult on the
            // completing thread.
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private Action CreateFailurePublication()
        {
            return () =>
            {
                Results.Add(false);
            };
        }

        private Task RunOnCapturedContextAsync(Action action)
        {
            // With no captured context, or when already on it, the action runs inline under
            // publicationLock.
            if (synchronizationContext == null || ReferenceEquals(synchronizationContext, SynchronizationContext.Current))
            {
                lock (publicationLock)
                {
                    action();
                }
                return Task.CompletedTask;
            }

            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Otherwise the action is posted, and the returned task completes when it has run or
            // carries its exception.
            synchronizationContext.Post(_ =>
            {
                try
                {
                    action();
                    completion.SetResult(true);
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            }, null);
            return completion.Task;
        }

        private static bool Same(Plan a, Plan b)
        {
            // Plans with different room counts are never equal.
            if (a.Rooms.Length != b.Rooms.Length)
                return false;
            // Each room becomes its area plus its function's index, so area and function combine
            // into one number. For example, an area of 12,000,000 with index 3 gives 12,000,003.
            // Sorting makes the comparison independent of room order.
            var aValues = a.Rooms.Select(r => r.Boundary.Area() + RoomFunctions.KnownIndexes[r.RoomFunction]).OrderBy(v => v).ToList();
            var bValues = b.Rooms.Select(r => r.Boundary.Area() + RoomFunctions.KnownIndexes[r.RoomFunction]).OrderBy(v => v).ToList();
            return Similarity.Same(aValues, bValues, Common.EqualDoubles, 1e-5);
        }

        private static IEnumerable<PFPolyline> CreateInternalWalls(PFPolygon boundary, Dictionary<string, PFPolygon[]> rooms)
        {
            // Edges shared by two neighbouring rooms appear twice here before duplicates are
            // removed; zero-length edges are dropped first.
            var allPolys = rooms.GetFlattenedValues()
                .SelectMany(roomPolygon => roomPolygon.ExplodeToLines())
                .Where(l => l.Length() > 0).ToList();

            // The result is lazy, so the containment filter and conversion run when the parser
            // enumerates it.
            return boundary.FilterOnFullContainment(Geo.RemoveDuplicates(allPolys)).Select(l => l.ToPolyline());
        }

        private Planning.Generate.Input.Input[] DiversifyInputs(int amount)
        {
            var inputs = new Planning.Generate.Input.Input[amount];
            for (int index = 0; index < inputs.Length; ++index)
            {
                // Each attempt gets its own copy so its settings can differ and no input is shared
                // between concurrent requests.
                inputs[index] = this.Input.DeepCopy();
                inputs[index].Settings.TryIndex = index;
            }

            return inputs;
        }

        public static bool ValidatePlanAgainstSettings(Plan plan)
        {
            var userSettings = CustomSettingsPresenter.CustomSettings;
            if (!ValidateRoomPolygons(plan, "Living", userSettings.MinimalAreaLivingRoom,
                    userSettings.MinimalDimensionLivingRoom)) return false;
            if (!ValidateRoomPolygons(plan, "Bed", userSettings.MinimalAreaBedroom,
                    userSettings.MinimalDimensionBedroom)) return false;
            if (!ValidateRoomPolygons(plan, "Bath", userSettings.MinimalAreaBathroom,
                    userSettings.MinimalDimensionBathroom)) return false;
            if (!ValidateRoomPolygons(plan, "WC", userSettings.MinimalAreaWC,
                    userSettings.MinimalDimensionWC)) return false;
            if (!ValidateRoomPolygons(plan, "Storage", userSettings.MinimalAreaStorage,
                    userSettings.MinimalDimensionStorage)) return false;
            return true;
        }

        private static bool ValidateRoomPolygons(Plan plan, string roomFunction, double minArea, double minDim)
        {
            // When both minima are zero or below, the function is not checked and no geometry work
            // is done.
            if (minArea > 0 || minDim > 0)
            {
                var rooms = plan.GetInternalRoomPolygonsByFunction(roomFunction);
                if (rooms.Any(r => !IsRoomValid(r, minArea, minDim))) return false;
            }

            return true;
        }

        private static bool IsRoomValid(PFPolygon room, double minimalArea, double minimalDimension)
        {
            // Geometry is in millimetres. For example, a 3000 by 4000 rectangular room gives 12 m²
            // and a smallest rectangle side of 3 m, which passes minima of 10 m² and 2.8 m.
            double areaM = room.Area() / 1e6;
            double dimM = room.LargestEmptyRectangle(false, new List<PFPolygon>()).MinSize() / 1000.0;
            return areaM >= minimalArea && dimM >= minimalDimension;
        }
    }
}
