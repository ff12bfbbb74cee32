using System;
using System.Collections.Generic;
using System.Linq;
using Clipper = ClipperLib.Clipper;
using ClipperLib;
using Yolo.Entities;
using Yolo.Furnishing.Entities;
using Yolo.Library;
using Yolo.PlanLibrary;
using Yolo.Settings;
using Yolo;
using Planning.Filters;
using Planning.Validation;
using Geometry;
using Utils;

namespace Planning {

	/// <summary>
	/// Finds the library floorplans that best match an input boundary.
	/// </summary>
	public class FindPlans {

		public Input Input { get; set; }
		private readonly Yolo.PlanLibrary.Planlibrary planLibrary;

		public FindPlans(PFPolygon inputBoundary, IEnumerable<PFPoint> entrancePoints, IEnumerable<PFLine> entranceLines, IEnumerable<PFPolyline> facades, Yolo.PlanLibrary.Planlibrary library, PlanFilter filter, Geometry.Float.Polygon2D boundary) {
			SetBasics(inputBoundary, entrancePoints, entranceLines, facades, filter, boundary);
			this.planLibrary = library;
		}

		public FindPlans(PFPolygon inputBoundary, IEnumerable<PFPoint> entrancePoints, IEnumerable<PFLine> entranceLines, IEnumerable<PFPolyline> facades, string pluginDirectory, Geometry.Float.Polygon2D boundary, string libraryName = "doNotRemove.txt") {
			PlanFilter defaultFilter = new PlanFilter();
			SetBasics(inputBoundary, entrancePoints, entranceLines, facades, defaultFilter, boundary);
			this.planLibrary = Yolo.PlanLibrary.Create.LoadPlanLibrary(pluginDirectory, libraryName, true);
		}

		private void SetBasics(PFPolygon inputBoundary, IEnumerable<PFPoint> entrancePoints, IEnumerable<PFLine> entranceLines, IEnumerable<PFPoly> facades, PlanFilter filter_, Geometry.Float.Polygon2D boundary) {
			Input = new Input(filter_, inputBoundary, entrancePoints, entranceLines, facades, boundary);
		}

		/// <summary>
		/// Computes the plans that best match the input boundary. 
		/// </summary>
		/// <returns> Tthe plans that best match the input boundary. </returns>
		public Result Compute() {
			return ReferencePlans();
		}

		/// <summary>
		/// Find the best matching plans and returns the transformations and the referenced plan. As the plans are not transformed, you have to implement this yourself.
		/// </summary>
		/// <returns>the resulting plans wiith its with its corresponding meta-data and the plans used in the library.</returns>
		internal Tuple<Result, List<LibraryFloorplan>, double> ComputeRotatedWithLibraryPlans(double minScore) {
			Tuple<bool, string> inputGood = Validate.ValidateInput(Input.RotatedInputGeometry.Boundary);
			if (!inputGood.Item1) {
				// Invalid input gives empty lists, the validation message and an angle of 0.
				return Tuple.Create(new Result(new List<Plan>(0), inputGood.Item2), new List<LibraryFloorplan>(0), 0.0);
			}
			var location = ReferenceLibraryPlans();
			// We want to return a copied belonging to this result as some of its properties are assumed to not be edited after being returned by the algorithm. I.e. a freezing.
			var libPlans = location.Select(s => s.LibraryPlan.DeepCopy()).ToList();
			var plans = MakePlans(location, minScore).ToList();
			plans.ForEach(p => {
				p.MakeDrawing();
			});
			// The plans were rotated, this needs to be undone in order to return stuff according to the original input.
			for (int i = 0; i < plans.Count; i++) {
				// Rotating back about the same origin by the negated input rotation puts the plans
				// in the input's own frame. The same angle is returned as the third item.
				plans[i].Rotate(Geo.origin, -Input.Rotation);
			}
			return Tuple.Create(new Result(plans, "Successful"), libPlans, -Input.Rotation);
		}

		/// <summary>
		/// Make compatible plans based on the user input boundary
		/// </summary>
		/// <returns>List of the best matching plan</returns>
		private Result ReferencePlans() {
			Tuple<bool, string> inputGood = Validate.ValidateInput(Input.RotatedInputGeometry.Boundary);
			if (!inputGood.Item1) {
				return new Result(new List<Plan>(0), inputGood.Item2);
			}
			var location = ReferenceLibraryPlans();
			return new Result(MakePlans(location).ToList(), "Successful");
		}

		private List<LibraryPlanTransformer> ReferenceLibraryPlans() {
			//  A: filter plans given constraints backend.
			var planIndex = FilterPlans();
			//  B: generate variations of the plans to account for mirroring and other inputs.
			List<LibraryPlanTransformer> bestPlans = GetPlanVariations(planIndex);
			//  C: sort the plan variations to get the best variations first.
			List<LibraryPlanTransformer> uniquePlans = SortByScore(bestPlans)
				.GroupBy(p => new { p.Index, p.Mirrored })  // Moreover, remove duplicate plans given a single plan, only pick the one with the best jaccard.
				.SelectMany(group => group.Take(1)).ToList();
			//  D: Find the best scaler for each of uniq_plans["index"].
			bool dimensionsFiltering = FilterOnDimensions();
			FindBestScalers(uniquePlans, dimensionsFiltering);
			//  E: Get uniq plan versions.
			List<LibraryPlanTransformer> best = uniquePlans.Where(p => p.AllowedDimensions).ToList();
			Common.Cap(best, CustomSettingsPresenter.CustomSettings.AmountPlansFit);
			//  F: Transform (normalize) the plans of E, rotation, mirroring, translation.
			TransformPlans(best);
			//  G: Sort the plan using the ubrn scoring function.
			return best.OrderByDescending(unique => ComputeScoreBiased(unique.BestFitGeometry)).ToList();
		}

		private IEnumerable<Plan> MakePlans(IEnumerable<LibraryPlanTransformer> sortedPlans, double minScore = 0) {
			foreach (var plan in sortedPlans) {
				// The best match has been computed at this point. With it, backend mutable objects, like geometry, can safely be mutated and new solutions can be attained.
				Plan present = LibraryPlanToPlan(plan.LibraryPlan);
				if (present.Meta.ParsedInputToRoomsCorrectly) {
					present.Meta.FitScore = ComputeScore(plan.BestFitGeometry);
					// With the default minScore of 0, plans whose entrance penalty pushes the fit
					// score below zero are dropped. Plans that failed to parse are dropped as
					// well, so fewer plans than requested can be returned.
					if (present.Meta.FitScore >= minScore) {
						yield return present;
					}
				}
			}
		}

		internal static Plan LibraryPlanToPlan(LibraryFloorplan libraryPlan) {
			Plan present = new ParseInput(libraryPlan.Boundary, libraryPlan.InternalWalls.ToList(), libraryPlan.Facades, libraryPlan.Entrance.Point.ToIntPoint()).MakePlanFromLibraryPlan(libraryPlan, false, false);
			return present;
		}

		private void TransformPlans(IEnumerable<LibraryPlanTransformer> bestPlans) {
			foreach (var plan in bestPlans) {
				// A deep copy keeps the library plan itself untouched. Mirroring, rotating and
				// translating must follow the same order as in GetPlanVariations, or the result
				// would not match the geometry that was scored.
				LibraryFloorplan location = planLibrary.Floorplans[plan.Index].DeepCopy();
				if (plan.Mirrored) {
					location.MirrorYz();
				}
				location.Rotate(Geo.origin, plan.Rotation);
				// No need to translate to zero for the drawing to work. The drawing likes the translation to be close to the source plan.
				location.Translate(Geo.VectorTwoPoint(location.Boundary.MakeBoundingBox().Corners()[plan.CornerIndex], Input.RotatedInputGeometry.Boundary.MakeBoundingBox().Corners()[plan.CornerIndex]));
				// Scaling is anchored at the snapped corner after translation, so that corner
				// stays on the input's corner.
				location.Scale(location.Boundary.MakeBoundingBox().Corners()[plan.CornerIndex], plan.Scaler, 1);
				plan.LibraryPlan = location;
			}
		}

		private void FindBestScalers(IList<LibraryPlanTransformer> bestPlans, bool filterOnDimensions) {
			// j counts only plans that got a positive best score. The loop stops once
			// AmountPlansFit of them are found, and later plans are not scaled at all.
			for (int planI = 0, j = 0; planI < bestPlans.Count && j < CustomSettingsPresenter.CustomSettings.AmountPlansFit; planI++) {
				LibraryPlanTransformer plan = bestPlans[planI];
				PFBoundingBox referenceBoundingBox = new PFBoundingBox(plan.fitGeometry.Boundary);
				var corners = referenceBoundingBox.Corners().ToList();
				// The entrance is added after the bounding box corners. This way CornerIndex picks
				// the same anchor that GetPlanVariations snapped to.
				corners.Add(plan.fitGeometry.Entrance.ToIntPoint());
				IntPoint referenceCorner = corners[plan.CornerIndex];
				List<Tuple<double, double>> scalers = FindScalers(referenceBoundingBox);
				double bestScore = 0;
				foreach (var scaler in scalers) {
					LibraryPlanFitGeometry scaledBoundary = plan.fitGeometry.DeepCopy();
					// Note: Allocations can be made faster using a deep-copy constructor.
					scaledBoundary.Scale(referenceCorner, scaler);
					double score = ComputeScore(scaledBoundary);
					bool roomConfig = !filterOnDimensions || AllowedRoomConfig(plan.Index, scaler);
					// Only a score above zero is taken, and a tie keeps the earlier scaler. Since
					// the unscaled option comes first, it wins any tie.
					if (score > bestScore & roomConfig) {
						bestScore = score;
						plan.Scaler = scaler;
						plan.BestFitGeometry = scaledBoundary;
						plan.AllowedDimensions = true;
					}
				}
				// Only plans with a non-zero best score count towards the amount of plans to fit.
				if (!Common.AlmostEqualsZero(bestScore)) {
					j++;
				}
			}
		}

		private bool AllowedRoomConfig(int planIndex, Tuple<double, double> scaler) {
			// A deep copy so the scale check leaves the library plan unscaled.
			LibraryFloorplan libraryPlan = this.planLibrary.Floorplans[planIndex].DeepCopy();
			libraryPlan.Scale(Geo.origin, scaler, 1);
			RoomConfig roomConfig = new RoomConfig(libraryPlan);
			return roomConfig.Allows();
		}

		private List<Tuple<double, double>> FindScalers(PFBoundingBox repBB) {
			Tuple<double, double> scaler = FindScaler(repBB);
			// All combinations of the scaling factor of the y and x dimension. For more maths visit: https://mathsolver.microsoft.com/en/solve-problem/%7B%20(mx%20%2B%20nx)%20*%20D%20%3D%20A,%20(my%20%2B%20ny)%20*%20E%20%3D%20B%20%7D
			// Moreover, not scaling at all is added as an option.
			return new List<Tuple<double, double>>() {
				Tuple.Create(1.0, 1.0),
				Tuple.Create(scaler.Item1, scaler.Item2),
				Tuple.Create(1.0, scaler.Item2),
				Tuple.Create(scaler.Item1, 1.0) };
		}


		private IOrderedEnumerable<LibraryPlanTransformer> SortByScore(List<LibraryPlanTransformer> plans) {
			return plans.OrderByDescending(p => ComputeScore(p.fitGeometry));
		}

		/// <summary>
		/// Function that generates all versions of the collected plans, this includes:
		/// The normal version of the plan, flipped horizontal, flipped vertical and flipped both horizontally and vertically
		/// Moreover, this function creates a copy of every plan variation for each snapping point, such that the user input can be snapped to different corners of the bounding box of the plan.
		/// </summary>
		/// <param name="indexes">dictionary with plan indexes and a set of variations on these plans </param>
		/// <returns>List of the transformed plan variations</returns>
		private List<LibraryPlanTransformer> GetPlanVariations(DefaultDictionary<ushort, HashSet<ushort>> indexes) {
			// Facades are only copied into the fit geometry when the input has them, because
			// ComputeScore reads them only in that case.
			bool facades = Input.RotatedInputGeometry.Facades.Any();
			List<LibraryPlanTransformer> plansPresent = new List<LibraryPlanTransformer>();
			foreach (ushort index in indexes.Keys) {
				foreach (ushort variation in indexes[index]) {
					// The variation is a value from 0 to 7 that packs a rotation count and a
					// mirror flag. For example, variation 5 gives 2 rotations and mirroring.
					int cRotationCCw = variation / 2;
					int cMirrorYz = variation % 2;
					// i represents a specific boundary corner that the plan is going to be fitted to.
					for (int i = 0; i < Input.Stats.SnappingPoints.Count; i++) {
						LibraryPlanFitGeometry originalPlan;
						if (facades) {
							originalPlan = new LibraryPlanFitGeometry(planLibrary.Floorplans[index].Boundary, planLibrary.Floorplans[index].Entrance.Point, planLibrary.Floorplans[index].Facades);
						} else {
							originalPlan = new LibraryPlanFitGeometry(planLibrary.Floorplans[index].Boundary, planLibrary.Floorplans[index].Entrance.Point);
						}
						// Generate plan variations (which include CounterClockwise rotations, YZ mirroring):
						if (cMirrorYz == 1) {
							originalPlan.MirrorYz();
						}
						originalPlan.Rotate(Geo.origin, cRotationCCw);
						// Fit the transformed plan to the input boundary by snapping it to the corners of its boundary to the corners of the input boundary. (So given four corners in the input boundary, we scale and translate the plan to all four corners seperately.)
						originalPlan.Translate(Geo.VectorTwoPoint(originalPlan.Boundary.MakeBoundingBox().Corners()[i], Input.RotatedInputGeometry.Boundary.MakeBoundingBox().Corners()[i]));
						plansPresent.Add(new LibraryPlanTransformer(originalPlan, index, i, cMirrorYz == 1, cRotationCCw));
					}
				}
			}
			return plansPresent;
		}

		/// <summary>
		/// Make a dictionary with the paths leading towards the plans given the filtering options of the user and the space the user wants to build. Moreover, the Backend indexer is filtered on wanted dimensions.
		/// </summary>
		/// <returns> DefaultDictionary with integers denoting the plans and the variation of these plans we are willing to use.</returns>
		private DefaultDictionary<ushort, HashSet<ushort>> FilterPlans() {
			var referencePlans = new DefaultDictionary<ushort, HashSet<ushort>>();
			bool[] wishBedrooms = CustomSettingsPresenter.CustomSettings.AllowBeds();
			bool bedroomsUnion = wishBedrooms.Any(b => b);
			bool[] wishBathrooms = CustomSettingsPresenter.CustomSettings.AllowBaths();
			bool bathroomsUnion = wishBathrooms.Any(b => b);
			bool wishCountry = CustomSettingsPresenter.CustomSettings.SelectedCountryNL | CustomSettingsPresenter.CustomSettings.SelectedCountryDE | CustomSettingsPresenter.CustomSettings.SelectedCountryUK | CustomSettingsPresenter.CustomSettings.SelectedCountryOther;
			// Make all plans candidates; without the private library filter, the filters below give them their variations.
			HashSet<ushort> validHashes = new HashSet<ushort>() { 0, 1, 2, 3, 4, 5, 6, 7 };
			for (int i = 0; i < planLibrary.Floorplans.Length; i++) {
				if (!planLibrary.Floorplans[i].Meta.External) {
					continue;
				} // Only external plans allowed, else plans internal to a building plan, could be at the edge of a plot.
				  // Amount rooms function filtering:
				LibraryFloorplan libraryPlan = planLibrary.Floorplans[i];
				if (bedroomsUnion) {
					int bedroomsIndex = libraryPlan.Rooms.Count(r => r.RoomFunction == "Bed");
					// The bedroom count is used directly as the index into the wishes, so index 0
					// means no bedroom. Counts past the end of the wish array are rejected.
					if (bedroomsIndex >= wishBedrooms.Length || !wishBedrooms[bedroomsIndex]) {
						continue;
					}
				}
				if (bathroomsUnion) {
					int bathroomsIndex = libraryPlan.Rooms.Count(r => r.RoomFunction == "Bath");
					// Bathroom wishes start at one bathroom, so index 0 means one bathroom.
					// Whenever a bathroom wish is set, a plan with no bathroom is always rejected.
					if (bathroomsIndex < 1 || bathroomsIndex > wishBathrooms.Length || !wishBathrooms[bathroomsIndex - 1]) {
						continue;
					}
				}
				if (wishCountry) {
					// A continue inside this switch moves on to the next plan in the for loop. A
					// plan whose country is not selected is therefore never added.
					switch (libraryPlan.Meta.Country) {
						case Yolo.PlanLibrary.Meta.Country.NL when !CustomSettingsPresenter.CustomSettings.SelectedCountryNL:
						case Yolo.PlanLibrary.Meta.Country.DE when !CustomSettingsPresenter.CustomSettings.SelectedCountryDE:
						case Yolo.PlanLibrary.Meta.Country.UK when !CustomSettingsPresenter.CustomSettings.SelectedCountryUK:
						case not (Yolo.PlanLibrary.Meta.Country.NL or Yolo.PlanLibrary.Meta.Country.DE or Yolo.PlanLibrary.Meta.Country.UK) when !CustomSettingsPresenter.CustomSettings.SelectedCountryOther:
							continue;
					} // Compare planLibrary to country filtering
				} // Only countries the user wants are allowed.
				// With the private library filter every kept plan gets all eight variations, and
				// the index filtering below is skipped. All these keys share the same validHashes
				// instance, so changing one plan's set changes them all. Otherwise an empty set is
				// added here and filled further down.
				referencePlans.Add((ushort)i, CustomSettingsPresenter.CustomSettings.FilterOnPrivateLibrary ? validHashes : new HashSet<ushort>());
			}
			if (CustomSettingsPresenter.CustomSettings.FilterOnPrivateLibrary) {
				return referencePlans;
			}
			HashSet<ushort> universe = new HashSet<ushort>();
			Domain areaDomain = Input.Filter.SpatialFilter.AreaDomain;
			long a = areaDomain.Va.NearestValue(1000000L);
			long b = areaDomain.Vb.NearestValue(1000000L);
			// The area index is keyed on steps of 1000000, and both ends are included. If the
			// rounded start lies above the end, the universe stays empty and no plan gets a
			// variation.
			for (long aa = a; aa <= b; aa += 1000000L) {
				uint area = (uint)aa;
				if (planLibrary.Indexer.Areas.ContainsKey(area)) {
					universe.UnionWith(planLibrary.Indexer.Areas[area]);
				}
			}
			// Filter the bedroom type of the library plans
			if (bedroomsUnion) {
				HashSet<ushort> bedChoice = new HashSet<ushort>();
				for (int i = 0; i < wishBedrooms.Length; i++) {
					if (wishBedrooms[i]) {
						//If this type of bedroom is wanted. Add it to the options
						bedChoice.UnionWith(planLibrary.Indexer.Beds[(byte)i]);
					}
				}
				universe.IntersectWith(bedChoice);
			}

			if (bathroomsUnion) {
				HashSet<ushort> bathChoice = new HashSet<ushort>();
				for (int i = 0; i < wishBathrooms.Length; i++) {
					if (wishBathrooms[i]) {
						//If this type of bathroom is wanted. Add it to the options
						bathChoice.UnionWith(planLibrary.Indexer.Baths[(byte)(i + 1)]);
					}
				}
				universe.IntersectWith(bathChoice);
			}

			//Filter the country of the library plans
			if (CustomSettingsPresenter.CustomSettings.SelectedCountryOther | CustomSettingsPresenter.CustomSettings.SelectedCountryNL | CustomSettingsPresenter.CustomSettings.SelectedCountryUK | CustomSettingsPresenter.CustomSettings.SelectedCountryDE) {
				HashSet<ushort> filteredCountriesUnion = new HashSet<ushort>();
				if (CustomSettingsPresenter.CustomSettings.SelectedCountryNL) {
					filteredCountriesUnion.UnionWith(planLibrary.Indexer.Countries[(byte)Yolo.PlanLibrary.Meta.Country.NL]);
				}
				if (CustomSettingsPresenter.CustomSettings.SelectedCountryDE) {
					filteredCountriesUnion.UnionWith(planLibrary.Indexer.Countries[(byte)Yolo.PlanLibrary.Meta.Country.DE]);
				}

				if (CustomSettingsPresenter.CustomSettings.SelectedCountryUK) {
					filteredCountriesUnion.UnionWith(planLibrary.Indexer.Countries[(byte)Yolo.PlanLibrary.Meta.Country.UK]);
				}

				if (CustomSettingsPresenter.CustomSettings.SelectedCountryOther) {
					// Other countries are every plan index minus those indexed as NL, DE or UK.
					HashSet<ushort> nonMainCountries = new HashSet<ushort>(Enumerable.Range(0, planLibrary.Floorplans.Length).Select(i => (ushort)i));
					nonMainCountries.ExceptWith(planLibrary.Indexer.Countries[(byte)Yolo.PlanLibrary.Meta.Country.NL]);
					nonMainCountries.ExceptWith(planLibrary.Indexer.Countries[(byte)Yolo.PlanLibrary.Meta.Country.DE]);
					nonMainCountries.ExceptWith(planLibrary.Indexer.Countries[(byte)Yolo.PlanLibrary.Meta.Country.UK]);
					filteredCountriesUnion.UnionWith(nonMainCountries);
				}
				universe.IntersectWith(filteredCountriesUnion);
			}

			//Filter the library plans in options given the facade of the input boundary
			HashSet<ushort> prefXDims = AllowedDimensions(Input.Filter.SpatialFilter.XSizeDomain, Input.Filter.SpatialFilter.YSizeDomain);
			HashSet<ushort> prefYDims = AllowedDimensions(Input.Filter.SpatialFilter.YSizeDomain, Input.Filter.SpatialFilter.XSizeDomain);

			var allowedDimensions = new Dictionary<ushort, bool[]>();
			foreach (ushort plan in universe) {
				allowedDimensions.Add(plan, new bool[2]);
				if (prefXDims.Contains(plan)) {
					allowedDimensions[plan][0] = true;
				}

				if (prefYDims.Contains(plan)) {
					allowedDimensions[plan][1] = true;
				}
			}

			if (Input.RotatedInputGeometry.Facades.Any()) {
				//In case facade is not empty, we want to find the plans with comparible facade alignments, close to that of the input
				ushort regularFacadeProperties = (new FacadeOrientation(Input.RotatedInputGeometry.Boundary, Input.RotatedInputGeometry.Facades)).FacadePattern;

				HashSet<ushort> facadePatterns = GetFacadePatternVariations(regularFacadeProperties);
				HashSet<ushort> facadeUniverse = new HashSet<ushort>();
				foreach (ushort facadePattern in facadePatterns) {
					facadeUniverse.UnionWith(planLibrary.Indexer.FacadeOrientationTypes[facadePattern]);
				}

				foreach (ushort facadeType in facadeUniverse) {
					// Facade index entries pack the plan index and the variation as index * 8 +
					// variation. For example, 43 is plan 5 with variation 3, and (3 / 2) % 2 = 1
					// gives the y orientation.
					ushort planIndex = (ushort)(facadeType / 8);
					ushort planVariation = (ushort)(facadeType % 8);
					int orientation = (planVariation / 2) % 2; // 0 = x orientation, 1 = y orientation.
															   //Planvariation also holds which variation of the original plan we deal with.
					if (allowedDimensions.ContainsKey(planIndex) && allowedDimensions[planIndex][orientation]) {
						referencePlans[planIndex].SafeAdd(planVariation);
					}
				}
			} else {
				// Here we fill the dictionary of variants with a four to eight variations of each library plan
				HashSet<ushort> ccwTurns = new HashSet<ushort> { 0, 1, 4, 5 };
				HashSet<ushort> cwTurns = new HashSet<ushort> { 2, 3, 6, 7 };
				foreach (ushort intPlan in allowedDimensions.Keys) {
					if (allowedDimensions[intPlan][0]) {
						referencePlans[intPlan].SafeAdd(ccwTurns);
					}
					if (allowedDimensions[intPlan][1]) {
						referencePlans[intPlan].SafeAdd(cwTurns);
					}
				}
			}
			return referencePlans;
		}

		private HashSet<ushort> GetFacadePatternVariations(ushort pattern) {
			HashSet<ushort> variations = new HashSet<ushort> { pattern };
			// All 0 or all 1 do not contain informative direction changes.
			bool[] boolPattern = pattern.ToBoolArray();
			// A pattern with all bits the same has no edges to shift, so only the pattern itself
			// is returned.
			if (boolPattern.AllSame()) {
				return variations;
			}
			for (int i = 0; i < boolPattern.Length; i++) {
				bool prev = boolPattern.Prev(i);
				bool next = boolPattern.Next(i);
				bool us = boolPattern[i];
				// Only bits at a change between neighbours are flipped, one at a time. This gives
				// patterns that differ from the input by a single edge bit.
				if (us != prev || us != next) {
					bool[] copy = boolPattern.DeepCopyArray();
					copy[i] = !copy[i];
					variations.Add(copy.ToUShort());
				}
			}
			return variations;
		}

		/// <summary>
		/// A function that creates a number of plans which are allowed given the x and y preferences of the input
		///  </summary>
		/// <param name="x">the domain of relative x dimensions</param>
		/// <param name="y">the domain of relative y dimensions</param>
		/// <returns>The plans allowed in both the x and the y dimension.</returns>
		private HashSet<ushort> AllowedDimensions(Domain x, Domain y) {
			HashSet<ushort> preferedX = AllowedInSingularDimension(x, true);
			HashSet<ushort> preferedY = AllowedInSingularDimension(y, false);
			preferedX.IntersectWith(preferedY);
			return preferedX;
		}

		private HashSet<ushort> AllowedInSingularDimension(Domain domain, bool xDomain) {
			HashSet<ushort> temporary = new HashSet<ushort>();
			long start = domain.Va.NearestValue(1000L);
			long end = domain.Vb.NearestValue(1000L);
			// Dimension keys step by 1000, both ends included. An empty domain gives an empty set,
			// which removes every plan from the allowed dimensions.
			for (long dim = start; dim <= end; dim += 1000L) {
				uint preferedDimension = (uint)dim;
				if (xDomain) {
					if (planLibrary.Indexer.XDims.ContainsKey(preferedDimension)) {
						temporary.UnionWith(planLibrary.Indexer.XDims[preferedDimension]);
					}
				} else {
					if (planLibrary.Indexer.YDims.ContainsKey(preferedDimension)) {
						temporary.UnionWith(planLibrary.Indexer.YDims[preferedDimension]);
					}
				}
			}
			return temporary;
		}

		private Tuple<double, double> FindScaler(PFBoundingBox bbLibPlan) {
			double sx = CapScaleFactor((double)Input.Stats.BbInput.DiffX() / (double)bbLibPlan.DiffX());
			double sy = CapScaleFactor((double)Input.Stats.BbInput.DiffY() / (double)bbLibPlan.DiffY());
			return Tuple.Create(sx, sy);
		}

		private double CapScaleFactor(double factor) {
			return factor.CapValue(CustomSettingsPresenter.CustomSettings.MinimalScalingFit, CustomSettingsPresenter.CustomSettings.MaximalScalingFit);
		}

		/// <summary>
		/// If any minimal area or dimension is set, every candidate scaler is also checked against
		/// the room configuration.
		/// </summary>
		private bool FilterOnDimensions() {
			return !CustomSettingsPresenter.CustomSettings.MinimalAreaLivingRoom.AlmostEqualsZero()
				|| !CustomSettingsPresenter.CustomSettings.MinimalAreaBedroom.AlmostEqualsZero()
				|| !CustomSettingsPresenter.CustomSettings.MinimalAreaBathroom.AlmostEqualsZero()
				|| !CustomSettingsPresenter.CustomSettings.MinimalAreaWC.AlmostEqualsZero()
				|| !CustomSettingsPresenter.CustomSettings.MinimalAreaStorage.AlmostEqualsZero()
				|| !CustomSettingsPresenter.CustomSettings.MinimalDimensionLivingRoom.AlmostEqualsZero()
				|| !CustomSettingsPresenter.CustomSettings.MinimalDimensionBedroom.AlmostEqualsZero()
				|| !CustomSettingsPresenter.CustomSettings.MinimalDimensionBathroom.AlmostEqualsZero()
				|| !CustomSettingsPresenter.CustomSettings.MinimalDimensionWC.AlmostEqualsZero()
				|| !CustomSettingsPresenter.CustomSettings.MinimalDimensionStorage.AlmostEqualsZero();
		}
		/// <summary>
		/// Function that computes the basis of the fit score of said plan. This basis is the jaccard index between the union and the intersection of the rotated input boundary and the library boundary. We punish the distance between the entrances.
		/// </summary>
		/// <param name="libraryPlan">The plan we are scoring</param>
		/// <returns>The jaccard index of the input boundary and the library floorplan, lowered by the entrance distance</returns>
		private double BaseScore(LibraryPlanFitGeometry libraryPlan) {
			double ji = Geo.JI(Input.RotatedInputGeometry.Boundary, libraryPlan.Boundary);
			double distance = DistanceEntranceMeters(libraryPlan);
			// The entrance penalty grows faster than linearly. For example, a distance of 2 gives
			// 0.05 * 2^1.7 ≈ 0.16, so a Jaccard index of 0.9 scores about 0.74. A weak overlap
			// with a far entrance can go below zero.
			return ji - 0.05 * Math.Pow(distance, 1.7);
		}

		private double DistanceEntranceMeters(LibraryPlanFitGeometry libraryPlan) {
			double pointDistance = Input.RotatedInputGeometry.EntrancePoints.MinIfAny(entrance => entrance.Distance(libraryPlan.Entrance));
			double lineDistance = Input.ShortenedEntranceLines.MinIfAny(entrance => entrance.Distance(libraryPlan.Entrance));
			double distance = Math.Min(pointDistance, lineDistance);
			// The distance is capped at 3000 before scaling by 1/1000, plus a 0.001 share of the
			// full distance so farther entrances still rank worse. For example, 1000 gives (1000 +
			// 1) / 1000 = 1.001, and 5000 gives (3000 + 5) / 1000 = 3.005.
			return (Math.Min(distance, 3000) + distance * 0.001) / 1000;
		}

		private double ComputeScoreBiased(LibraryPlanFitGeometry libraryFloorplan) {
			double fitTest = ComputeScore(libraryFloorplan);
			// A very small term from the entrance X and Y is added so that, among equal fit
			// scores, a larger entrance X ranks first and Y only breaks ties after that. X weighs
			// ten times more than Y.
			return fitTest + libraryFloorplan.Entrance.X * 0.0000000000000000001 + libraryFloorplan.Entrance.Y * 0.00000000000000000001;
		}

		private double ComputeScore(LibraryPlanFitGeometry libraryPlan) {
			bool planFacade = Input.RotatedInputGeometry.Facades.Any();
			double baseScore = BaseScore(libraryPlan);
			if (!planFacade) { // No facade inputted by the user.
				return baseScore;
			}
			FacadeOrientation domainsCandidate = new(libraryPlan.Boundary, libraryPlan.Facades);
			// Facade = bed, bath, storage and closet
			double facadeScore = FacadeScore(domainsCandidate);
			// Plain mean of the two scores. For example, a base score of 0.8 and a facade score of
			// 0.6 give 0.7.
			return (baseScore + facadeScore) / 2; // uber scoring_function
		}

		/// <summary>
		/// A score that denotes the fit of the library plans facades to the input plan.
		/// Averaged over the four sides to never get a score above 1.
		/// </summary>
		private double FacadeScore(FacadeOrientation b) {
			double score = 0;
			for (int i = 0; i < 4; i++) {
				double candidate = JIFacadeDomains(b, i);
				// Each of the four sides weighs a quarter, so the sum stays at most 1 when each
				// side is at most 1.
				candidate /= 4;
				score += candidate;
			}
			return score;
		}

		private double JIFacadeDomains(FacadeOrientation domainsCandidate, int index) {
			//Jaccard index denoting how well a side of the the library plan aligns to that of the input plan
			long length = index % 2 == 0 ? Input.Stats.BbInput.DiffX() : Input.Stats.BbInput.DiffY();
			var open = MultiDomain.IntersectDomains(Input.Stats.FacadeOrientation.OpenDomains[index], domainsCandidate.OpenDomains[index]);
			var closed = MultiDomain.IntersectDomains(Input.Stats.FacadeOrientation.ClosedDomains[index], domainsCandidate.ClosedDomains[index]);
			// Sides 0 and 2 are measured against the input's x length, and sides 1 and 3 against
			// its y length. For example, an open overlap of 4000 and a closed overlap of 5000 on a
			// length of 10000 give 0.9.
			return ((double)open.Sum(domain => domain.Range()) + closed.Sum(domain => domain.Range())) / length;
		}
	}
}
