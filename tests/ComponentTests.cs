/*
 * Runs the three Grasshopper components the way the host does and checks their outputs, preview
 * drawing and clipping boxes. Solve is the single driver: it loads persistent data into each
 * input, calls ComputeData, and hands back one list per output, so every assertion indexes outputs
 * in the component's output order. The Resonance helper fills the twelve inputs with a default
 * SensorD range before any per-test overrides. Joins compares lines in either direction, and
 * Preview captures what DrawViewportWires draws. The final test passes one component's outputs
 * straight into the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace StructureFlow.Tests
{
    /// <summary>Drives the components as the host does: set the inputs, run one solve, read the outputs.</summary>
    public class ComponentTests
    {
        /// <summary>
        /// Side lengths are AB = 2, AC = 3 and BC = √13 ≈ 3.61, which the expected strains below
        /// are built from.
        /// </summary>
        private static readonly Point3d A = new Point3d(0, 0, 0), B = new Point3d(2, 0, 0), C = new Point3d(0, 3, 0);
        private static readonly Vector3d Still = Vector3d.Zero;

        /// <summary>Sets input i to inputs[i] (a list, or one item; null keeps the default) and solves.</summary>
        private static List<object>[] Solve(GH_Component component, params object[] inputs)
        {
            // Null entries are skipped so that input keeps its default; a value that is not
            // IEnumerable is wrapped in a one-item array, so a single Line or double becomes one
            // item.
            for (int i = 0; i < inputs.Length; i++)
                if (inputs[i] != null) component.Params.Input[i].SetPersistentData(inputs[i] as IEnumerable ?? new[] { inputs[i] });
            component.ComputeData();
            // Each entry is the whole data list of one output, in output order.
            return component.Params.Output.Select(p => p.VolatileData).ToArray();
        }

        /// <summary>Resonance on points and vectors with SensorD 0.5..10, then the optional inputs by index.</summary>
        private static List<object>[] Resonance(Point3d[] points, Vector3d[] vectors, params (int Index, object Value)[] more)
        {
            // There is one slot per Resonance input. Slots left null stay at their defaults
            // through Solve.
            var inputs = new object[12];
            inputs[0] = points;
            inputs[1] = vectors;
            // The 0.5..10 range admits every pair of A, B and C unless a test overrides slot 6.
            inputs[6] = new Interval(0.5, 10);
            // Overrides are applied after the defaults, so an entry for index 6 replaces the
            // default range.
            foreach (var (index, value) in more) inputs[index] = value;
            return Solve(new Resonance(), inputs);
        }

        private static bool Joins(object line, Point3d p, Point3d q)
        {
            var l = (Line)line;
            // Because && binds tighter than ||, this matches p→q or q→p within 1e-9.
            return l.From.DistanceTo(p) < 1e-9 && l.To.DistanceTo(q) < 1e-9 || l.From.DistanceTo(q) < 1e-9 && l.To.DistanceTo(p) < 1e-9;
        }

        private static DisplayPipeline Preview(GH_Component component)
        {
            var display = new DisplayPipeline();
            // Drawing goes into a fresh pipeline, so its Drawn list holds only this component's
            // preview.
            component.DrawViewportWires(new GH_PreviewArgs(display, new RhinoViewport()));
            return display;
        }

        [Fact]
        public void Loading_FindsInfoAndThreeComponentsWithIcons()
        {
            var info = new StructureFlowInfo();
            Assert.Equal("StructureFlow", info.Name);
            Assert.Equal(new Guid("900df31b-e9a5-43a7-b17d-2a64b6163c9e"), info.Id);
            // Every GH_Component subclass in the plugin assembly is created through its
            // parameterless constructor.
            var components = typeof(StructureFlowInfo).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_Component)))
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();
            Assert.Equal(new[] { "Adaptability", "Externalization", "Resonance" }, components.Select(c => c.Name).OrderBy(n => n));
            // Counts are sorted on their own, so this does not tie a count to a name.
            Assert.Equal(new[] { 4, 5, 12 }, components.Select(c => c.Params.Input.Count).OrderBy(n => n));
            foreach (var icon in components.Select(c => c.Icon_24x24).Append(info.Icon))
                Assert.Equal((24, 24), (icon.Width, icon.Height));
        }

        [Fact]
        public void Resonance_SortsLinesByStrain()
        {
            // Only B moves, by 0.1 along x.
            var outputs = Resonance(new[] { A, B, C }, new[] { Still, new Vector3d(0.1, 0, 0), Still });
            Assert.True(Joins(outputs[0][0], A, B) && Joins(outputs[0][1], B, C) && Joins(outputs[0][2], A, C));
            double bc = Math.Sqrt(13);
            // AB goes from 2 to 2.1, giving 0.05. BC goes from √13 ≈ 3.606 to √13.41 ≈ 3.662,
            // giving ≈ 0.0156. AC is unchanged, giving 0. The values fall in the same order as the
            // lines.
            Assert.Equal(new[] { 0.05, (Math.Sqrt(2.1 * 2.1 + 9) - bc) / bc, 0 }, outputs[1].Cast<double>(), new Tolerance());
            Assert.Equal(3, outputs[2].Single());
            // Extra ModelV entries past the model points are ignored.
            Assert.Equal(outputs[1], Resonance(new[] { A, B, C }, new[] { Still, new Vector3d(0.1, 0, 0), Still, new Vector3d(9, 9, 9) })[1]);
        }

        [Fact]
        public void Resonance_OpennessPointsJoinFixedUnlessOnAModelPoint()
        {
            var d = new Point3d(0, 0, 5);
            var outputs = Resonance(new[] { A, B }, new[] { Still, new Vector3d(0.1, 0, 0) },
                (2, new[] { new Point3d(0, 0, 0.00001), d }));
            // The three lines are AB, Ad and Bd. The point 1e-5 above A counts as A; as a separate
            // point it would also pair with B and d, making five.
            Assert.Equal(3, outputs[2].Single());
            int bd = outputs[0].FindIndex(l => Joins(l, B, d));
            // d has no displacement vector. B moves to (2.1,0,0) while d stays put, so the length
            // goes from √29 ≈ 5.385 to √29.41 ≈ 5.423, a strain of about 0.0070.
            Assert.Equal((Math.Sqrt(2.1 * 2.1 + 25) - Math.Sqrt(29)) / Math.Sqrt(29), (double)outputs[1][bd], 9);
        }

        [Fact]
        public void Resonance_OnlyPointsInClosedSensorMeshesOrSensorSpheresTakePart()
        {
            var d = new Point3d(0, 0, 10);
            var open = Mesh.CreateFromSphere(new Sphere(d, 1), 10, 10);
            // Removing one face leaves this sphere mesh open.
            open.Faces.RemoveAt(0);
            // The radius-1.5 sphere around (1,0,0) holds A and B (distance 1 each) but not C (√10
            // ≈ 3.16). C lies in the sensor sphere with centre C and radius 0.5 (slots 4 and 5). d
            // lies only inside the open mesh.
            var outputs = Resonance(new[] { A, B, C, d }, new[] { Still, Still, Still, Still },
                (3, new[] { Mesh.CreateFromSphere(new Sphere(new Point3d(1, 0, 0), 1.5), 10, 10), open }),
                (4, new[] { C }), (5, 0.5));
            Assert.Equal(3, outputs[0].Count);
            // d is 7 to about 10.2 from the other points, inside SensorD, so its lines are missing
            // only because d is left out.
            Assert.DoesNotContain(outputs[0], l => Joins(l, A, d) || Joins(l, B, d) || Joins(l, C, d));
        }

        [Fact]
        public void Resonance_SensorDLowerBoundDropsShortPairs()
        {
            // AB = 2 falls below 2.5, while AC = 3 and BC ≈ 3.61 remain.
            var outputs = Resonance(new[] { A, B, C }, new[] { Still, Still, Still }, (6, new Interval(2.5, 10)));
            Assert.Equal(2, outputs[0].Count);
            Assert.DoesNotContain(outputs[0], l => Joins(l, A, B));
            // From zero, coincident points still make no line.
            Assert.Equal(2, Resonance(new[] { A, B, A }, new[] { Still, Still, new Vector3d(0.1, 0, 0) }, (6, new Interval(0, 10)))[2].Single());
        }

        [Fact]
        public void Resonance_BlocksDropLinesThroughMeshesAndPairsOnOneSurface()
        {
            var b = new Point3d(4, 0, 0);
            Point3d top = new Point3d(2, 0, 3), north = new Point3d(2, 0, 0.5), south = new Point3d(2, 0, -0.5), bottom = new Point3d(2, 0, -3);
            // The radius-0.5 sphere sits midway between A and b, so the segment Ab passes through
            // its centre.
            var block = Mesh.CreateFromSphere(new Sphere(new Point3d(2, 0, 0), 0.5), 10, 10);
            // Lines run from the lower index: top ends on the north pole, the south pole starts its line.
            var lines = Resonance(new[] { A, b, top, north, south, bottom }, Enumerable.Repeat(Still, 6).ToArray(), (7, new[] { block }))[0];
            Assert.DoesNotContain(lines, l => Joins(l, A, b));
            Assert.Contains(lines, l => Joins(l, top, north));
            Assert.Contains(lines, l => Joins(l, south, bottom));

            // The floor lies at z = 0 and holds both A and B; the third point is 3 above it.
            var floor = new PlaneSurface(Plane.WorldXY, new Interval(-1, 5), new Interval(-1, 5));
            lines = Resonance(new[] { A, B, new Point3d(0, 0, 3) }, new[] { Still, Still, Still }, (8, new[] { floor }))[0];
            // AB lies on the floor and is dropped. Lines to (0,0,3) touch the floor only at one
            // end and stay.
            Assert.Equal(2, lines.Count);
            Assert.DoesNotContain(lines, l => Joins(l, A, B));
        }

        [Fact]
        public void Resonance_MirrorKeepsTheLargerStrainAndUndeformOnlyMovesTheDrawnLine()
        {
            var v = new Vector3d(-0.5, 1, 0);
            // B+v = (1.5,1,0) has length √3.25 ≈ 1.803, a strain of ≈ −0.0986, expected as the
            // positive 0.0986. The mirror B−v = (2.5,−1,0) has length √7.25 ≈ 2.693, a strain of ≈
            // 0.346.
            double pulled = (Math.Sqrt(2.5 * 2.5 + 1) - 2) / 2, pushed = (Math.Sqrt(1.5 * 1.5 + 1) - 2) / -2;
            var mirrored = Resonance(new[] { A, B }, new[] { Still, v }, (9, true));
            // Mirroring still yields a single line.
            Assert.Equal(1, mirrored[2].Single());
            Assert.Equal(pulled, (double)mirrored[1][0], 9);

            var deformed = Resonance(new[] { A, B }, new[] { Still, v }, (10, false));
            Assert.Equal(pushed, (double)deformed[1][0], 9);
            // With slot 10 false, the line is drawn to the displaced end B+v.
            Assert.True(Joins(deformed[0][0], A, B + v));
        }

        [Fact]
        public void Resonance_AutoScaleShrinksOnlyFieldsLargerThanATenthOfTheDiagonal()
        {
            var b = new Point3d(10, 0, 0);
            // The A–b box diagonal is 10, so a tenth is 1. The length-5 vector becomes 1, moving b
            // to 11 (strain 0.1); 0.5 stays under 1 and gives 0.05.
            Assert.Equal(0.1, (double)Resonance(new[] { A, b }, new[] { Still, new Vector3d(5, 0, 0) }, (11, true))[1][0], 9);
            Assert.Equal(0.05, (double)Resonance(new[] { A, b }, new[] { Still, new Vector3d(0.5, 0, 0) }, (11, true))[1][0], 9);
        }

        [Fact]
        public void Resonance_EmptyModelVGivesNoOutput()
        {
            Assert.All(Resonance(new[] { A, B }, new Vector3d[0]), output => Assert.Empty(output));
        }

        [Fact]
        public void Externalization_NormalisesSquaresAndLabelsTheHighValues()
        {
            var lines = Enumerable.Range(0, 4).Select(i => new Line(new Point3d(i, 0, 0), new Point3d(i, 1, 0))).ToArray();
            var component = new Externalization();
            // Dividing 10, 9, 8, 0 by the largest and squaring gives 1, 0.81, 0.64, 0.
            var list = Solve(component, lines, new[] { 10.0, 9, 8, 0 })[0];
            Assert.Equal(new[] { 1, 0.81, 0.64, 0 }, list.Cast<double>(), new Tolerance());

            var drawn = Preview(component).Drawn;
            // Labels show the unsquared ratio to two decimals: 0.9 gets one, 0.8 does not.
            Assert.Equal(new[] { "1.00", "0.90" }, drawn.Where(d => d.Text != null).Select(d => d.Text));
            // The alphas match 255 times the squared value with the fraction dropped: 255 × 0.81 =
            // 206.55 gives 206, and 255 × 0.64 = 163.2 gives 163.
            Assert.Equal(new[] { (255, 5.0), (206, 4), (163, 3), (0, 1) }, drawn.Where(d => d.Text == null).Select(d => ((int)d.Color.A, d.Size)));
            var box = component.ClippingBox;
            // The box spans x 0..3 and y 0..1 of the four lines.
            Assert.Equal((0, 0, 3, 1), (box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
        }

        [Fact]
        public void Externalization_PagesEqualStrainsAndInvalidLines()
        {
            var lines = Enumerable.Range(0, 5).Select(i => new Line(new Point3d(i, 0, 0), new Point3d(i, 1, 0))).ToArray();
            // Setting the third and fourth inputs to 1 and 2 cuts five strains down to two values,
            // 1 then 0.
            Assert.Equal(new[] { 1.0, 0 }, Solve(new Externalization(), lines, new[] { 0.0, 1, 5, 3, 9 }, 1, 2)[0].Cast<double>());
            // Equal strains leave no spread, and both values come out 0.
            Assert.Equal(new[] { 0.0, 0 }, Solve(new Externalization(), lines, new[] { 2.0, 2 })[0].Cast<double>());
            lines[1] = new Line();
            // The results fit strains 1 and 2 placed in the 1..3 span of all three strains and
            // then squared: ((2−1)/2)² = 0.25. The invalid line gives no value.
            Assert.Equal(new[] { 0, 0.25 }, Solve(new Externalization(), lines.Take(3), new[] { 1.0, 3, 2 })[0].Cast<double>(), new Tolerance());
        }

        // A sensor line from (0,0,0) to (4,0,0) with a twisted chain of points around it.
        private static readonly Point3d[] Chain =
            { new Point3d(0, 0, 0), new Point3d(1, 1, 0), new Point3d(2, 1, 1), new Point3d(3, 0, 1), new Point3d(4, 0, 0) };

        [Fact]
        public void Adaptability_FindsDetoursAndKeepsThePlanarOnesApart()
        {
            var component = new Adaptability();
            // Inputs are points, sensor line, 9.0 and 1.0. The third input at 0.5 yields nothing,
            // as shown further down.
            var outputs = Solve(component, Chain, new Line(Chain[0], Chain[4]), 9.0, 1.0);
            // Point3d prints as "x,y,z". The second detour skips (1,1,0) and (3,0,1).
            Assert.Equal(new[] { "0,0,0 1,1,0 2,1,1 3,0,1 4,0,0", "0,0,0 2,1,1 4,0,0" }, outputs[0].Select(p => string.Join(" ", (Polyline)p)));
            // Three points always lie in a plane. The five-point chain does not, because (2,1,1)
            // sits off the z = 0 plane of the first three.
            Assert.Equal(new[] { outputs[0][1] }, outputs[1]);

            // The counts fit the sensor line, the two detours, then the planar detour drawn again.
            Assert.Equal(new[] { 2, 5, 3, 3 }, Preview(component).Drawn.Select(d => d.Points.Count));
            var box = component.ClippingBox;
            Assert.Equal((0, 0, 0, 4, 1, 1), (box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z));

            // A detour whose first segment runs along the line is kept: its midpoint by length is off the line.
            var bent = new[] { Chain[0], new Point3d(1, 0, 0), new Point3d(2.5, 0.5, 0), Chain[4] };
            // The segments are 1, ≈1.581 and ≈1.581, about 4.162 in total. Halfway (2.081) lands
            // 1.081 into the second segment at y ≈ 0.342.
            Assert.Equal(new[] { "0,0,0 1,0,0 2.5,0.5,0 4,0,0" }, Solve(new Adaptability(), bent, new Line(Chain[0], Chain[4]), 9.0, 1.0)[0].Select(p => string.Join(" ", (Polyline)p)));
        }

        [Fact]
        public void Adaptability_PathsAlongTheLineAndSearchDeepBelowOneGiveNoDetour()
        {
            // The added (2,0,0) lies on the sensor line.
            var onLine = Chain.Append(new Point3d(2, 0, 0)).ToArray();
            Assert.Empty(Solve(new Adaptability(), onLine, new Line(Chain[0], Chain[4]), 9.0, 1.0)[0]);
            Assert.All(Solve(new Adaptability(), Chain, new Line(Chain[0], Chain[4]), 0.5, 1.0), output => Assert.Empty(output));
        }

        [Fact]
        public void Chain_ResonanceFeedsExternalizationAndAdaptability()
        {
            // The nulls keep inputs 2–5 at default, and SensorD 1..5 goes straight into index 6.
            // All ten chain pairs measure between √2 and 4, so all form lines.
            var resonance = Solve(new Resonance(), Chain, Chain.Select(p => new Vector3d(0.1 * p.X, 0, 0)).ToArray(),
                null, null, null, null, new Interval(1, 5));
            var list = Solve(new Externalization(), resonance[0], resonance[1])[0];
            Assert.Equal(resonance[2].Single(), list.Count);
            // The 0–4 line lies along x and stretches by exactly 0.1, more than any other pair
            // (0–1 gives ≈ 0.051). It therefore comes first and normalises to 1.
            Assert.Equal(1.0, list[0]);
            Assert.True(Joins(resonance[0][0], Chain[0], Chain[4]));
            // The single Line is wrapped into a one-item input.
            Assert.Equal(2, Solve(new Adaptability(), Chain, resonance[0][0], 9.0, 1.0)[0].Count);
        }

        private class Tolerance : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-9;
            /// <summary>
            /// A constant hash puts every value in one bucket, so near-equal values are never split
            /// by hash before Equals runs.
            /// </summary>
            public int GetHashCode(double obj) => 0;
        }
    }
}
