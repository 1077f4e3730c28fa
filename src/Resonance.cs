/*
 * Grasshopper component that turns a point displacement field into weighted "sensor lines" between
 * point pairs. SolveInstance merges the model points with any openness points that do not coincide
 * with a model point, gives the openness points zero displacement, and can rescale and mirror the
 * field. It then marks which points lie inside the sensor volumes and which lie on block surfaces.
 * An RTree finds pairs within the distance interval, and each pair's relative length change
 * becomes its strain. Pairs whose line crosses a block mesh are dropped, and the rest are merged
 * per point pair and sorted by strain.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using Rhino.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace StructureFlow
{
    /// <summary>
    /// 用于求解点集位移场特性的结构流组件
    /// </summary>
    public class Resonance : GH_Component
    {
        /// <summary>
        /// Registers the display name, nickname, description, tab "StructureFlow" and panel "Flow".
        /// </summary>
        public Resonance()
            : base("Resonance", "Resonance", "利用点集的位移场计算广义柔度分布。(This component utilizes the displacement field of a point set to calculate the generalized flexibility distribution.)", "StructureFlow", "Flow")
        {
        }

        /// <summary>
        /// SolveInstance reads these inputs by position (0 to 11), so inserting or reordering a
        /// parameter here shifts every GetData index below.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("ModelP", "MP", "模型点集(Model Point Set)", GH_ParamAccess.list);
            pManager.AddVectorParameter("ModelV", "MV", "模型位移向量(Model Displacement Vector)", GH_ParamAccess.list);

            pManager.AddPointParameter("OpennessP", "OP", "空点集(Openness Space Point Set)", GH_ParamAccess.list);
            pManager.AddMeshParameter("SensorM", "SM", "筛选感应范围(Sensable Area)", GH_ParamAccess.list);
            pManager.AddPointParameter("SensorP", "SP", "筛选感应点(Sensable Point)", GH_ParamAccess.list);
            pManager.AddNumberParameter("SensorPTol", "ST", "感应点影响半径(Sensor Point Influence Radius)", GH_ParamAccess.item, 0.1);
            pManager.AddIntervalParameter("SensorD", "SD", "有效感应距离区间(Effective Sensing Distance Interval)", GH_ParamAccess.item);
            pManager.AddMeshParameter("BlockM", "BM", "感应避让范围(Sensor Line Avoidance Area)", GH_ParamAccess.list);
            pManager.AddSurfaceParameter("BlockS", "BS", "感应避让面(Sensor Line Avoidance Surface)", GH_ParamAccess.list);

            pManager.AddBooleanParameter("Mirror", "M", "位移镜像模式(Displacement Mirror Mode)", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Undeform", "U", "使用未变形几何输出(Output with Undeformed Geometry)", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("AutoScale", "AS", "自动缩放位移场(Auto Scale Displacement Field)", GH_ParamAccess.item, false);

            // Flattening merges all branches into single lists, so ModelP and ModelV are paired by
            // their index in the flattened order, not by branch.
            pManager[0].DataMapping = GH_DataMapping.Flatten;
            pManager[1].DataMapping = GH_DataMapping.Flatten;
            pManager[2].DataMapping = GH_DataMapping.Flatten;
            pManager[3].DataMapping = GH_DataMapping.Flatten;
            pManager[4].DataMapping = GH_DataMapping.Flatten;
            pManager[7].DataMapping = GH_DataMapping.Flatten;
            pManager[8].DataMapping = GH_DataMapping.Flatten;

            // Only the openness points, sensor meshes, sensor points and both block inputs may be
            // left empty; an empty list simply skips that stage below.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[7].Optional = true;
            pManager[8].Optional = true;
        }

        /// <summary>
        /// Outputs 0 to 3 are filled at the end of SolveInstance in this order.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddLineParameter("SensorL", "L", "感应线(Sensor Line)", GH_ParamAccess.list);
            pManager.AddNumberParameter("SensorS", "S", "感应应变(Sensing Strain)", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Count", "C", "感应线总数(Total Number of Sensor Lines)", GH_ParamAccess.item);
            pManager.AddTextParameter("CheckInfo", "I", "算法统计信息(Algorithm Statistics Info)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> modelPts = new List<Point3d>();
            List<Vector3d> modelVecs = new List<Vector3d>();
            List<Point3d> opennessPts = new List<Point3d>();
            List<Mesh> sensorMeshes = new List<Mesh>();
            List<Point3d> sensorPts = new List<Point3d>();
            double sensorPTol = 0.0;
            Interval sensorInterval = new Interval();

            List<Mesh> blockMeshes = new List<Mesh>();
            List<Surface> blockSurfaces = new List<Surface>();

            bool mirrorMode = false;
            bool useUndeformed = false;
            bool autoScale = false;

            // Without model points or vectors the component returns before setting any output.
            if (!DA.GetDataList(0, modelPts)) return;
            if (!DA.GetDataList(1, modelVecs)) return;

            DA.GetDataList(2, opennessPts);
            DA.GetDataList(3, sensorMeshes);
            DA.GetDataList(4, sensorPts);
            DA.GetData(5, ref sensorPTol);
            DA.GetData(6, ref sensorInterval);
            DA.GetDataList(7, blockMeshes);
            DA.GetDataList(8, blockSurfaces);
            DA.GetData(9, ref mirrorMode);
            DA.GetData(10, ref useUndeformed);
            DA.GetData(11, ref autoScale);

            // Model vectors are paired with model points by index. Openness points take the index
            // slots after the model points, so ModelV is expected to hold at least as many entries
            // as ModelP; entries past the model points are ignored.
            if (modelPts.Count == 0 || modelVecs.Count == 0) return;

            // ==========================================
            // 1. 准备与合并数据
            // ==========================================
            double tol = 0.0001;
            List<string> checkInfo = new List<string>();

            // combinedP and currentVecs share one index space: model points first, then the
            // openness points that were added, each with a zero vector.
            List<Point3d> combinedP = new List<Point3d>(modelPts);
            List<Vector3d> currentVecs = new List<Vector3d>(modelVecs.Take(modelPts.Count));

            int uniqueOpennessCount = 0;

            // An openness point is skipped when its nearest model point lies within tol (0.0001),
            // so it never duplicates a model point. For example, an openness point 0.00005 from a
            // model point is dropped, while one 0.01 away is appended.
            if (opennessPts != null && opennessPts.Count > 0)
            {
                Point3dList modelCloud = new Point3dList(modelPts);
                foreach (Point3d op in opennessPts)
                {
                    if (!op.IsValid) continue;
                    int closestIdx = modelCloud.ClosestIndex(op);
                    if (closestIdx != -1)
                    {
                        Point3d modelPt = modelPts[closestIdx];
                        if (modelPt.DistanceTo(op) < tol) continue;
                    }
                    combinedP.Add(op);
                    currentVecs.Add(Vector3d.Zero);
                    uniqueOpennessCount++;
                }
            }

            // Every per-point array below is sized by totalCount and indexed the same way as
            // combinedP.
            int totalCount = combinedP.Count;

            // 构建单一检测网格池
            List<Mesh> detectionMeshes = new List<Mesh>();
            int validSensorMeshesCount = 0;

            // Only closed meshes are kept, since the inside test below needs a closed volume; open
            // or null meshes are not counted.
            if (sensorMeshes != null)
            {
                foreach (var m in sensorMeshes)
                {
                    if (m != null && m.IsClosed)
                    {
                        detectionMeshes.Add(m);
                        validSensorMeshesCount++;
                    }
                }
            }

            // Each sensor point becomes a 10 by 10 mesh sphere of radius SensorPTol. With a radius
            // of zero or less, no sensor points are used at all.
            if (sensorPts != null && sensorPts.Count > 0 && sensorPTol > 0)
            {
                foreach (Point3d sp in sensorPts)
                {
                    if (sp.IsValid)
                    {
                        Sphere s = new Sphere(sp, sensorPTol);
                        Mesh sm = Mesh.CreateFromSphere(s, 10, 10);
                        detectionMeshes.Add(sm);
                    }
                }
            }

            checkInfo.Add("--- 几何统计 ---");
            checkInfo.Add($"有效 SensorM 数量: {validSensorMeshesCount}");
            // This reports the raw number of sensor points supplied, including invalid points that
            // were skipped above.
            checkInfo.Add($"有效 SensorP 数量: {sensorPts?.Count ?? 0} (Tol: {sensorPTol})");
            checkInfo.Add($"OpennessP 原始点数: {opennessPts?.Count ?? 0}");
            checkInfo.Add($"OpennessP 去重后新增: {uniqueOpennessCount}");
            checkInfo.Add($"总计算点数 (ModelP + UniqueOpennessP): {totalCount}");
            checkInfo.Add($"有效 BlockM 数量: {blockMeshes?.Count ?? 0}");
            checkInfo.Add($"有效 BlockS 数量: {blockSurfaces?.Count ?? 0}");

            // ==========================================
            // 1.5 位移场统一化与自动缩放
            // ==========================================
            checkInfo.Add("--- 算法状态 ---");
            checkInfo.Add($"Mirror 镜像模式: {mirrorMode}");
            checkInfo.Add($"采用未变形几何: {useUndeformed}");

            List<Vector3d[]> targetSolverVectorSets = new List<Vector3d[]>();
            Vector3d[] scaledVecs = new Vector3d[totalCount];

            bool hasScaled = false;
            // The field is only shrunk, never enlarged, to a longest vector of one tenth of the
            // point bounding-box diagonal. For example, a diagonal of 100 gives a target of 10; a
            // longest vector of 40 scales everything by 0.25, while a longest vector of 5 leaves
            // the field unchanged.
            if (autoScale && currentVecs.Count > 0)
            {
                BoundingBox bbox = new BoundingBox(combinedP);
                double targetScaleLen = bbox.Diagonal.Length * 0.1;

                double maxVecLen = 0;
                foreach (var v in currentVecs)
                {
                    if (v.Length > maxVecLen) maxVecLen = v.Length;
                }

                if (maxVecLen > 1e-6 && maxVecLen > targetScaleLen)
                {
                    double scaleFactor = targetScaleLen / maxVecLen;

                    for (int i = 0; i < totalCount; i++)
                    {
                        scaledVecs[i] = currentVecs[i] * scaleFactor;
                    }
                    hasScaled = true;
                }
                else
                {
                    // AutoScale is on but no scaling is needed, so the vectors are copied as they
                    // are.
                    currentVecs.CopyTo(scaledVecs, 0);
                }
            }
            else
            {
                currentVecs.CopyTo(scaledVecs, 0);
            }

            targetSolverVectorSets.Add(scaledVecs);

            // Mirror mode adds the negated field as a second set, and the strain can differ
            // between the two. For example, with i at (0,0,0) moved by (0.5,1,0) and j fixed at
            // (2,0,0) with L0 = 2, the deformed length is about 1.803 and the strain about 0.099;
            // the mirrored move gives about 2.693 and about 0.346.
            if (mirrorMode)
            {
                Vector3d[] mirroredScaledVecs = new Vector3d[totalCount];
                for (int i = 0; i < totalCount; i++)
                {
                    mirroredScaledVecs[i] = -scaledVecs[i];
                }
                targetSolverVectorSets.Add(mirroredScaledVecs);
            }

            checkInfo.Add($"执行变形缩放: {hasScaled}");

            // ==========================================
            // 2. 预计算：点的状态校验
            // ==========================================
            bool[] activeFlags = new bool[totalCount];
            // When there are no sensor volumes at all, every point is active.
            bool noConstraints = (detectionMeshes.Count == 0);

            // Each iteration writes only its own activeFlags slot, so the parallel loop needs no
            // locking.
            Parallel.For(0, totalCount, i =>
            {
                if (noConstraints)
                {
                    activeFlags[i] = true;
                }
                else
                {
                    foreach (var m in detectionMeshes)
                    {
                        // With strictlyIn set to true, a point lying on a sensor mesh surface
                        // within tol is not counted as inside.
                        if (m.IsPointInside(combinedP[i], tol, true))
                        {
                            activeFlags[i] = true;
                            break;
                        }
                    }
                }
            });

            // 预计算有效面 OnBlock 归属
            int[] pointSurfaceIndices = new int[totalCount];
            // -1 marks a point that lies on no block surface.
            for (int i = 0; i < totalCount; i++) pointSurfaceIndices[i] = -1;

            if (blockSurfaces != null && blockSurfaces.Count > 0)
            {
                // Each point takes the first block surface it lies on within tol. Inactive points
                // keep -1 because they are never paired.
                Parallel.For(0, totalCount, i =>
                {
                    if (!activeFlags[i]) return;
                    for (int j = 0; j < blockSurfaces.Count; j++)
                    {
                        if (blockSurfaces[j].ClosestPoint(combinedP[i], out double u, out double v))
                        {
                            Point3d ptOnSurface = blockSurfaces[j].PointAt(u, v);
                            if (combinedP[i].DistanceTo(ptOnSurface) < tol)
                            {
                                pointSurfaceIndices[i] = j;
                                break;
                            }
                        }
                    }
                });
            }

            // Only active points are inserted, and each one uses its combinedP index as its
            // element id.
            RTree tree = new RTree();
            for (int i = 0; i < totalCount; i++)
            {
                if (activeFlags[i]) tree.Insert(combinedP[i], i);
            }

            var potentialPairs = new ConcurrentBag<LineData>();
            // SensorD gives the pair length range: T0 is the lower bound, and T1 is used as the
            // search radius.
            double minDist = sensorInterval.T0;
            double maxDist = sensorInterval.T1;

            foreach (var currentV in targetSolverVectorSets)
            {
                // The full pair search runs once for each vector set, so mirror mode produces each
                // candidate pair twice.
                Parallel.For(0, totalCount, i =>
                {
                    if (!activeFlags[i]) return;

                    Sphere searchSphere = new Sphere(combinedP[i], maxDist);

                    tree.Search(searchSphere, (s, e) =>
                    {
                        // e.Id is the combinedP index stored when the point was inserted into the
                        // tree.
                        int j = e.Id;

                        if (j <= i) return; // 去重
                        if (!activeFlags[j]) return;

                        // 拒绝同一有效面上的配对
                        if (pointSurfaceIndices[i] != -1 && pointSurfaceIndices[i] == pointSurfaceIndices[j]) return;

                        double L0 = combinedP[i].DistanceTo(combinedP[j]);
                        // Lengths below minDist are rejected, and so are coincident points (closer
                        // than tol), which keeps L0 away from zero before the division.
                        if (L0 < minDist || L0 < tol) return;

                        // The deformed positions add the possibly scaled or mirrored vector of the
                        // current set. Openness points have zero vectors and stay in place.
                        Point3d P_def_i = combinedP[i] + currentV[i];
                        Point3d P_def_j = combinedP[j] + currentV[j];
                        double L_def = P_def_i.DistanceTo(P_def_j);

                        // Taking the absolute value ranks stretching and shortening the same. For
                        // example, L0 = 2 and L_def = 2.1 give 0.05, and L_def = 1.9 gives 0.05 as
                        // well.
                        double generalizedStrain = Math.Abs(L_def - L0) / L0;

                        Line rawLine;
                        // This choice only changes which geometry is drawn; the strain is the same
                        // either way.
                        if (useUndeformed)
                        {
                            rawLine = new Line(combinedP[i], combinedP[j]);
                        }
                        else
                        {
                            rawLine = new Line(P_def_i, P_def_j);
                        }

                        potentialPairs.Add(new LineData(rawLine, generalizedStrain, i, j));
                    });
                });
            }
            // The tree is disposed only after every vector set has finished searching.
            tree.Dispose();

            var filteredPairs = new ConcurrentBag<LineData>();
            // A line is rejected when a block mesh hit lies inside it. Because the ray direction
            // is a unit vector, t is a distance along the line. For example, on a line of length
            // 5, a hit at t = 2 rejects it, while hits within tol of either end are allowed. A
            // miss returns a negative t, which also keeps the line.
            Parallel.ForEach(potentialPairs, item =>
            {
                if (blockMeshes != null && blockMeshes.Count > 0)
                {
                    bool isInvalid = false;
                    foreach (var m in blockMeshes)
                    {
                        if (m == null) continue;

                        Ray3d ray = new Ray3d(item.Line.From, item.Line.UnitTangent);
                        double t = Rhino.Geometry.Intersect.Intersection.MeshRay(m, ray);

                        if (t > tol && t < item.Line.Length - tol)
                        {
                            isInvalid = true;
                            break;
                        }
                    }
                    if (isInvalid) return;
                }

                filteredPairs.Add(item);
            });

            // 连线去重：按点索引对分组，保留应变最大的那根
            var distinctPairs = filteredPairs
                .GroupBy(x => new { A = x.IdA, B = x.IdB })
                .Select(g => g.OrderByDescending(x => x.Strain).First())
                .ToList();

            // The final outputs are ordered from highest to lowest strain.
            var sortedResults = distinctPairs.OrderByDescending(x => x.Strain).ToList();

            DA.SetDataList(0, sortedResults.Select(x => x.Line).ToList());
            DA.SetDataList(1, sortedResults.Select(x => x.Strain).ToList());
            DA.SetData(2, sortedResults.Count);

            checkInfo.Add("--- 输出统计 ---");
            // This counts candidates before block filtering and merging, so in mirror mode it is
            // up to twice the number of distinct pairs.
            checkInfo.Add($"总检测配对 (含重复/镜像): {potentialPairs.Count}");
            checkInfo.Add($"最终输出配对: {sortedResults.Count}");

            DA.SetDataList(3, checkInfo);
        }

        /// <summary>
        /// Places the component in the secondary section of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Resonance;

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it has to
        /// stay the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("f7b14014-e1aa-4652-8c00-b58a47c0410b");
    }

    /// <summary>
    /// One candidate sensor line, carrying its strain and the combinedP indices of its two
    /// endpoints.
    /// </summary>
    public struct LineData
    {
        public Line Line;
        public double Strain;
        public int IdA;
        public int IdB;
        public LineData(Line l, double s, int i, int j)
        {
            Line = l;
            Strain = s;
            // The indices are stored as (smaller, larger), so the pair (7,3) and the pair (3,7)
            // share the grouping key used for merging.
            IdA = Math.Min(i, j);
            IdB = Math.Max(i, j);
        }
    }
}
