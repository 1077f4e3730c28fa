/*
 * Searches a cloud of model points for alternative routes between the two ends of a sensor line,
 * and previews the routes it finds. SolveInstance snaps both ends to their nearest model points.
 * Over several passes it links every pair of points within a growing radius and runs Dijkstra to
 * find the shortest route. Routes that only retrace the sensor line are dropped, and repeats are
 * removed by their index sequence. Routes whose points lie on one plane within document tolerance
 * are also output separately. The last solve's sensor line, width and routes are cached in fields
 * so that DrawViewportWires and ClippingBox can draw them.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StructureFlow
{
    public class Adaptability : GH_Component
    {
        // 显示数据
        private Line _displaySensorL;
        /// <summary>
        /// Holds every route accepted in the last solve. It is cleared at the start of each solve
        /// and read by the preview.
        /// </summary>
        private List<Polyline> _displayAdaptL = new List<Polyline>();
        /// <summary>
        /// Holds the subset of accepted routes whose points fit a plane within tolerance. They are
        /// drawn in red on top of the others.
        /// </summary>
        private List<Polyline> _displayPlaneAdaptL = new List<Polyline>();
        /// <summary>
        /// Holds the Width input already multiplied by five. The sensor line and planar routes use
        /// this value directly, and the other routes use half of it.
        /// </summary>
        private float _lineWidth = 1.0f;

        public Adaptability()
            : base("Adaptability", "Adaptability",
              "直线传力路径的可选绕行方案。(Alternative detour scheme for straight force - transmission paths.)",
              "StructureFlow", "Flow")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("ModelP", "MP", "模型点集(Model Point Set)", GH_ParamAccess.list);
            pManager.AddLineParameter("SensorL", "SL", "传感线(Sensor Line)", GH_ParamAccess.item);
            pManager.AddNumberParameter("SearchDeep", "SD", "搜索深度（Steps/Iteration Times）", GH_ParamAccess.item);
            pManager.AddNumberParameter("Width", "W", "显示线宽(Line Width)", GH_ParamAccess.item);


            // Flattening turns any tree of points into a single list, so one graph is built over
            // all of them.
            pManager[0].DataMapping = GH_DataMapping.Flatten;
            pManager[1].DataMapping = GH_DataMapping.Flatten;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("AdaptL", "AL", "绕行路径(Detour Path)", GH_ParamAccess.list);
            pManager.AddCurveParameter("PlaneAdaptL", "PAL", "可平面化的绕行路径(Planarizable Detour Path)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {            
            // 1. 声明变量（GetData前需先声明，值类型需用ref）
            List<Point3d> points = new List<Point3d>();
            Line sensorLine = new Line();
            double searchDepth = 0.0;
            double lineWidth = 0.0;

            // 2. GetData 调用与参数索引和类型对应
            if (!DA.GetDataList(0, points)) return; // 对应ModelP
            // Without a sensor line, depth or width, the component returns before touching the
            // cached preview.
            if (!DA.GetData(1, ref sensorLine)) return; // 对应SensorL
            if (!DA.GetData(2, ref searchDepth)) return; // 对应SearchDeep
            if (!DA.GetData(3, ref lineWidth)) return; // 对应Width

            // 3. 参数校验
            if (points == null || points.Count < 2 || searchDepth < 1)
            {
                // Nothing is solved, so the previous solve's preview is cleared as well.
                _displaySensorL = new Line();
                _displayAdaptL.Clear();
                _displayPlaneAdaptL.Clear();
                return;
            }

            // 显示数据缓存
            _displaySensorL = sensorLine;
            // Example: a Width of 0.4 gives 2 px for the sensor line and planar routes, and 1 px
            // for the other routes after the half-width clamp.
            _lineWidth = (float)lineWidth * 5;
            _displayAdaptL.Clear();
            _displayPlaneAdaptL.Clear();
            
            // 算法参数
            double minRadius = sensorLine.Length / 100.0;
            double maxRadius = sensorLine.Length * 2.0;
            int iterations = (int)searchDepth;

            List<Polyline> allAdaptL = new List<Polyline>();
            List<Polyline> allPlaneAdaptL = new List<Polyline>();
            // Keys are hyphen-joined point indices, so a route found at several radii is kept
            // once.
            HashSet<string> foundPaths = new HashSet<string>();

            // 容差用于判断是否为感应线本身
            double tol = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            // 建立RTree加速邻域搜索
            RTree tree = new RTree();
            // The id stored is the point's list index, which BuildAdjacency reads back as args.Id.
            for (int i = 0; i < points.Count; i++) tree.Insert(points[i], i);

            // The sensor ends need not be model points. Each end is replaced by its nearest point,
            // and routes run between those two points.
            int startIndex = FindClosestPointIndex(points, sensorLine.From);
            int endIndex = FindClosestPointIndex(points, sensorLine.To);

            // With 3 iterations and a 10-unit sensor, the radii are 0.1, 10.05 and 20, and a
            // single iteration uses only the largest radius. Larger radii add longer edges, so the
            // shortest route can take fewer, longer hops.
            for (int iter = 0; iter < iterations; iter++)
            {
                // 渐进增加半径
                double currentRadius = iterations == 1 ? maxRadius :
                    minRadius + (maxRadius - minRadius) * ((double)iter / Math.Max(1, iterations - 1));

                // The graph is rebuilt from scratch for each radius.
                var adjacency = BuildAdjacency(points, tree, currentRadius);
                List<int> pathIndices = Dijkstra(adjacency, points.Count, startIndex, endIndex);

                // Null means the end point was unreachable at this radius, or both sensor ends
                // snapped to the same point.
                if (pathIndices != null)
                {
                    Polyline poly = new Polyline();
                    foreach (int idx in pathIndices) poly.Add(points[idx]);

                    // === 过滤逻辑 ===
                    if (poly.Count == 2)
                    {
                        // 检查线端点是否与感应线端点重合
                        if (poly[0].DistanceTo(sensorLine.From) < tol && poly[1].DistanceTo(sensorLine.To) < tol) continue;
                    }

                    // 检查线中点是否位于感应线上
                    Point3d mid = poly.ToPolylineCurve().PointAtNormalizedLength(0.5);
                    // This drops any route whose arc-length midpoint lies on the sensor segment,
                    // such as a straight run along it. The two-point check above handles the exact
                    // endpoint match.
                    if (sensorLine.DistanceTo(mid, true) < tol) continue;

                    // 去重
                    string key = string.Join("-", pathIndices);
                    // HashSet.Add returns false for a key already seen, so only new routes reach
                    // the outputs and the preview.
                    if (foundPaths.Add(key)) 
                    {
                        allAdaptL.Add(poly);
                        _displayAdaptL.Add(poly);

                        // Two-point routes always count as planar, because IsPolylinePlanar
                        // returns true below three points.
                        if (IsPolylinePlanar(poly, tol))
                        {
                            allPlaneAdaptL.Add(poly);
                            _displayPlaneAdaptL.Add(poly);
                        }
                    }
                }
            }
            tree.Dispose();

            // 输出
            DA.SetDataList(0, allAdaptL);           
            DA.SetDataList(1, allPlaneAdaptL);
        }

        /// <summary>
        /// 判断Polyline是否能在平面上表达
        /// </summary>
        private bool IsPolylinePlanar(Polyline poly, double tolerance)
        {
            // A route of one or two points always lies on some plane.
            if (poly.Count < 3) return true;

            Plane plane;
            // A plane is fitted to the vertices, and every vertex must then lie within tolerance
            // of it. A failed fit counts as non-planar.
            if (Plane.FitPlaneToPoints(poly, out plane) != PlaneFitResult.Failure)
            {
                foreach (Point3d pt in poly)
                {
                    if (Math.Abs(plane.DistanceTo(pt)) > tolerance)
                        return false;
                }
                return true;
            }
            return false;
        }

        // --- Helpers ---
        public struct Edge { public int To; public double Weight; public Edge(int to, double w) { To = to; Weight = w; } }

        /// <summary>
        /// Returns, for each point, edges to every other point within the radius, weighted by
        /// straight-line distance. The sphere query supplies candidates, and the explicit distance
        /// check keeps only those inside the radius. A point is never linked to itself, and since
        /// distance is symmetric, each edge appears from both ends.
        /// </summary>
        private List<Edge>[] BuildAdjacency(List<Point3d> points, RTree tree, double radius)
        {
            var adj = new List<Edge>[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                adj[i] = new List<Edge>();
                // This copy of i is what the search callback captures.
                int curr = i;
                tree.Search(new Sphere(points[i], radius), (sender, args) => {
                    if (curr != args.Id)
                    {
                        double dist = points[curr].DistanceTo(points[args.Id]);
                        if (dist <= radius) adj[curr].Add(new Edge(args.Id, dist));
                    }
                });
            }
            return adj;
        }

        /// <summary>
        /// Uses a linear scan and keeps the lower index on ties. It returns -1 for an empty list,
        /// although SolveInstance only calls it with at least two points.
        /// </summary>
        private int FindClosestPointIndex(List<Point3d> points, Point3d target)
        {
            int idx = -1; double min = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                double d = points[i].DistanceTo(target);
                if (d < min) { min = d; idx = i; }
            }
            return idx;
        }

        /// <summary>
        /// Each round scans all unvisited nodes for the smallest tentative distance, so cost grows
        /// with the square of the point count. The search stops once end is settled or nothing
        /// reachable remains. It then walks prev back from end and reverses the list to give
        /// start-to-end indices.
        /// </summary>
        private List<int> Dijkstra(List<Edge>[] adj, int n, int start, int end)
        {
            double[] dist = new double[n];
            int[] prev = new int[n];
            bool[] vis = new bool[n];
            for (int i = 0; i < n; i++) { dist[i] = double.MaxValue; prev[i] = -1; }
            dist[start] = 0;

            for (int k = 0; k < n; k++)
            {
                int u = -1; double min = double.MaxValue;
                for (int i = 0; i < n; i++) if (!vis[i] && dist[i] < min) { u = i; min = dist[i]; }
                // Stopping at end is enough, because its distance is final once it is chosen.
                if (u == -1 || u == end) break;
                vis[u] = true;
                foreach (var e in adj[u])
                    if (dist[u] + e.Weight < dist[e.To]) { dist[e.To] = dist[u] + e.Weight; prev[e.To] = u; }
            }
            // prev[end] stays -1 both when end is unreachable and when end equals start, so both
            // cases return null.
            if (prev[end] == -1) return null;
            var path = new List<int>();
            int curr = end;
            while (curr != -1) { path.Add(curr); curr = prev[curr]; }
            path.Reverse();
            return path;
        }

        // --- Display ---
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Locked || _displayAdaptL == null) return;

            // The sensor line is drawn in white at full width, beneath the routes.
            if (_displaySensorL.IsValid) args.Display.DrawLine(_displaySensorL, System.Drawing.Color.White, (int)_lineWidth);

            // 绘制绕行路径
            System.Drawing.Color color = System.Drawing.Color.FromArgb(76, 178, 178, 178);
            // Example: a scaled width of 1 gives half a pixel, which is clamped up to 1.
            int width = (int)Math.Max(1, _lineWidth / 2);

            foreach (var poly in _displayAdaptL)
                args.Display.DrawPolyline(poly, color, width);

            // 绘制可平面化的绕行路径
            System.Drawing.Color planeColor = System.Drawing.Color.FromArgb(76, 255, 0, 0);
            // Planar routes are drawn last, in translucent red at full width, so they stand out
            // over the grey ones.
            foreach (var poly in _displayPlaneAdaptL)
                args.Display.DrawPolyline(poly, planeColor, (int)_lineWidth);
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                var box = base.ClippingBox;
                if (_displaySensorL.IsValid) box.Union(_displaySensorL.BoundingBox);
                // Planar routes are always also in _displayAdaptL, so this union covers them too.
                foreach (var poly in _displayAdaptL) box.Union(poly.BoundingBox);
                return box;
            }
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Adaptability;
        public override Guid ComponentGuid => new Guid("33EC3E34-894B-4F1E-B6A8-150B2020B7E1");
    }
}
