// Example host: does the host's part for the plug-in through the stand-ins in stubs/. It loads
// StructureFlow.gha as Grasshopper does, then wires Resonance, Externalization and Adaptability as
// a user would, and prints what each computes and draws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;

namespace StructureFlow.Example
{
    /// <summary>
    /// Loads StructureFlow.gha from the executable's folder, builds its assembly info and one
    /// instance of every concrete component type by reflection, and prints each component's
    /// registered parameters. It then reads a text file of points with displacement vectors and
    /// runs Resonance on them with a SensorD interval. Resonance's sensor lines and strains go to
    /// Externalization, and the points with Resonance's first line go to Adaptability. Each
    /// component is driven the same way: set persistent data on named inputs, call ComputeData
    /// once, then read the outputs' VolatileData. Exit code 2 means a wrong argument count, 1 a bad
    /// line in the file or no sensor lines, 0 success.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Interpolated numbers then print with a dot on any machine, and the culture-less
            // double.Parse of the SensorD bounds reads "2.1" the same way everywhere.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // One argument is the points file; three add SensorD's two bounds. Two, or more than
            // three, is a usage error.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono Example.exe points.txt [SensorD-min SensorD-max]   (file lines: x y z dx dy dz)");
                return 2;
            }

            // 1. The host's load: the assembly info, then every component type in the plug-in.
            var gha = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StructureFlow.gha"));
            // First throws if the assembly has no GH_AssemblyInfo subclass, and Activator needs a
            // public parameterless constructor on it.
            var info = (GH_AssemblyInfo)Activator.CreateInstance(gha.GetTypes().First(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))));
            Console.WriteLine($"{info.Name} {info.AssemblyVersion} ({info.Id}) by {info.AuthorName} <{info.AuthorContact}>, icon {info.Icon.Width}x{info.Icon.Height}");
            Console.WriteLine(info.Description);
            // Keyed by Name, so two components with the same name make ToDictionary throw, and the
            // later lookups by "Resonance" and the other names throw if that component is absent.
            var components = gha.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_Component)) && !t.IsAbstract)
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToDictionary(c => c.Name);
            foreach (var c in components.Values)
            {
                Console.WriteLine($"\n{c.Name}: {c.Category}/{c.SubCategory}, {c.Exposure}, icon {c.Icon_24x24.Width}x{c.Icon_24x24.Height}");
                foreach (var p in c.Params.Input) Console.WriteLine($"  in  {p.Name} ({p.NickName}) {p.Access}{(p.Optional ? ", optional" : "")}");
                foreach (var p in c.Params.Output) Console.WriteLine($"  out {p.Name} ({p.NickName}) {p.Access}");
            }

            // 2. Resonance on the file's points and displacements.
            var points = new List<Point3d>();
            var vectors = new List<Vector3d>();
            string[] lines = File.ReadAllLines(args[0]);
            for (int i = 0; i < lines.Length; i++)
            {
                // A null separator array splits at any whitespace, so tabs and runs of spaces both
                // work; empty lines and lines starting with # are skipped next.
                string[] f = lines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#")) continue;
                var n = new double[6];
                // A line with other than six fields, or a field that is not a number, stops the
                // run with its 1-based line number and exit code 1.
                if (f.Length != 6 || Enumerable.Range(0, 6).Any(k => !double.TryParse(f[k], NumberStyles.Float, CultureInfo.InvariantCulture, out n[k])))
                {
                    Console.Error.WriteLine($"{args[0]}, line {i + 1}: expected x y z dx dy dz");
                    return 1;
                }
                points.Add(new Point3d(n[0], n[1], n[2]));
                vectors.Add(new Vector3d(n[3], n[4], n[5]));
            }
            // Without bounds on the command line, SensorD is 2.1 to 2.5.
            var sensorD = args.Length == 3 ? new Interval(double.Parse(args[1]), double.Parse(args[2])) : new Interval(2.1, 2.5);

            var resonance = components["Resonance"];
            Input(resonance, "ModelP").SetPersistentData(points);
            Input(resonance, "ModelV").SetPersistentData(vectors);
            Input(resonance, "SensorD").SetPersistentData(sensorD);
            resonance.ComputeData();
            var sensorL = Output(resonance, "SensorL");
            var sensorS = Output(resonance, "SensorS");
            // An empty Count output prints as 0.
            Console.WriteLine($"\nResonance on {points.Count} points, SensorD {sensorD.T0} to {sensorD.T1}: Count {Output(resonance, "Count").FirstOrDefault() ?? 0}");
            // At most ten lines are printed, and each line's strain is taken at the same index of
            // SensorS, so the two outputs are read as parallel lists.
            for (int i = 0; i < Math.Min(10, sensorL.Count); i++)
                Console.WriteLine($"  {Show((Line)sensorL[i])}  strain {sensorS[i]:0.######}");
            foreach (var s in Output(resonance, "CheckInfo")) Console.WriteLine($"  {s}");
            // Checked after CheckInfo is printed, so its messages still show when Resonance found
            // no lines.
            if (sensorL.Count == 0)
            {
                Console.Error.WriteLine("Resonance gave no sensor lines: the file needs points with displacements, and pairs within SensorD.");
                return 1;
            }

            // 3. Externalization on Resonance's lines and strains, with its default page.
            var externalization = components["Externalization"];
            // A List<object> binds to the IEnumerable overload, so each line becomes its own item,
            // copied from Resonance's output list at this moment.
            Input(externalization, "SensorL").SetPersistentData(sensorL);
            Input(externalization, "SensorS").SetPersistentData(sensorS);
            externalization.ComputeData();
            Console.WriteLine($"\nExternalization List: {string.Join(" ", Output(externalization, "List").Select(v => $"{v:0.###}"))}");
            Preview(externalization);

            // 4. Adaptability around Resonance's highest-strain line.
            var adaptability = components["Adaptability"];
            Input(adaptability, "ModelP").SetPersistentData(points);
            // The check above ensures a first line exists. Passing one object binds to the params
            // overload, so SensorL gets a single item.
            Input(adaptability, "SensorL").SetPersistentData(sensorL[0]);
            Input(adaptability, "SearchDeep").SetPersistentData(10.0);
            Input(adaptability, "Width").SetPersistentData(1.0);
            adaptability.ComputeData();
            Console.WriteLine($"\nAdaptability around {Show((Line)sensorL[0])}");
            // Each output item is cast to Polyline, so an item of another type throws here; its
            // points print through Point3d's ToString.
            foreach (Polyline p in Output(adaptability, "AdaptL")) Console.WriteLine($"  AdaptL {string.Join(" ", p)}");
            foreach (Polyline p in Output(adaptability, "PlaneAdaptL")) Console.WriteLine($"  PlaneAdaptL {string.Join(" ", p)}");
            Preview(adaptability);
            return 0;
        }

        /// <summary>
        /// First throws if no input has this name; SetPersistentData on the returned param replaces
        /// what it held before.
        /// </summary>
        private static Grasshopper.Kernel.Parameters.Param_GenericObject Input(GH_Component c, string name) => c.Params.Input.First(p => p.Name == name);

        /// <summary>
        /// Returns the output's live VolatileData list rather than a copy, so the same component's
        /// next ComputeData clears it.
        /// </summary>
        private static List<object> Output(GH_Component c, string name) => c.Params.Output.First(p => p.Name == name).VolatileData;

        private static string Show(Line l) => $"{l.From} -> {l.To}";

        /// <summary>
        /// A fresh DisplayPipeline holds only this component's drawing calls; the viewport keeps
        /// its defaults (WorldXY camera, 10 pixels per unit).
        /// </summary>
        private static void Preview(GH_Component c)
        {
            var display = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(display, new RhinoViewport()));
            Console.WriteLine($"{c.Name} preview:");
            // Wires and labels are told apart by a null Text. The first 12 wires are printed, then
            // every label.
            var wires = display.Drawn.Where(d => d.Text == null).ToList();
            foreach (var d in wires.Take(12).Concat(display.Drawn.Where(d => d.Text != null)))
                Console.WriteLine(d.Text == null
                    ? $"  wire {string.Join(" ", d.Points)}  argb {d.Color.A},{d.Color.R},{d.Color.G},{d.Color.B} width {d.Size}"
                    : $"  label \"{d.Text}\" at {d.Points[0]}  alpha {d.Color.A} height {d.Size}");
            // Counts only the wires left out, since labels are always printed.
            if (wires.Count > 12) Console.WriteLine($"  ... and {wires.Count - 12} more wires");
            var box = c.ClippingBox;
            Console.WriteLine($"  ClippingBox {box.Min} to {box.Max}");
        }
    }
}
