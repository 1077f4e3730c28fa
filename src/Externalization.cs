/*
 * Normalizes a window of sensor strains and previews their sensor lines as white lines whose
 * opacity and thickness grow with strain. SolveInstance picks the window from Start and Num,
 * min-max scales the strains inside it and squares the result. It stores each line, its values and
 * its colour in four parallel lists. DrawViewportWires reads those lists by shared index and
 * labels the strongest lines with their scaled value. The squared values are also the component's
 * output.
 */
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StructureFlow
{
    public class Externalization : GH_Component
    {
        // 将结果数据存储为类成员，以便在DrawViewportWires中使用
        private List<Line> _lines = new List<Line>();
        private List<double> _mappedValues = new List<double>();
        private List<double> _squaredValues = new List<double>();
        private List<System.Drawing.Color> _colors = new List<System.Drawing.Color>();
        /// <summary>
        /// Keeps the Width input for the preview, which multiplies it by each squared value.
        /// </summary>
        private double _widthFactor = 0;

        public Externalization()
            : base("Externalization", "Externalization",
              "显示结构广义柔度分布及路径，用于筛选判断结构调整方向。(Display the generalized flexibility distribution and paths of the structure, used for screening and determining the direction of structural adjustment.)",
              "StructureFlow", "Flow")
        {
        }

        #region Inputs and Outputs
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("SensorL", "SL", "感应线(Sensor Line)", GH_ParamAccess.list);
            pManager.AddNumberParameter("SensorS", "SS", "感应应变(Sensing Strain)", GH_ParamAccess.list);
            // Start counts windows, not lines, because it is multiplied by Num below.
            pManager.AddIntegerParameter("Start", "St", "可见线起始位(Visible Line Start Index)", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Num", "N", "可见线数量(Visible Line Number)", GH_ParamAccess.item, 100);
            pManager.AddNumberParameter("Width", "W", "线条宽度(Line Width)", GH_ParamAccess.item, 1.0);
            
            pManager[0].DataMapping = GH_DataMapping.Flatten;
            pManager[1].DataMapping = GH_DataMapping.Flatten;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("List", "L", "归一化处理的感应应变列表(Normalized Sensing Strain List)", GH_ParamAccess.list);
        }
        #endregion

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Line> sensorLines = new List<Line>();
            List<double> sensorStrains = new List<double>(); // 原始应变
            int start = 0;
            int num = 0;
            double width = 1.0;

            // 获取输入
            if (!DA.GetDataList(0, sensorLines)) return; // Line 使用 GetDataList
            if (!DA.GetDataList(1, sensorStrains)) return; // double 使用 GetDataList
            // These inputs have defaults, so their results are not checked.
            DA.GetData(2, ref start);
            DA.GetData(3, ref num);
            DA.GetData(4, ref width);

            // 重置显示缓存
            _lines.Clear();
            // Clearing happens before the early returns, so an empty or out-of-range input leaves
            // no stale preview.
            _mappedValues.Clear();
            _squaredValues.Clear();
            _colors.Clear();
            _widthFactor = width;

            if (sensorLines.Count == 0 || sensorStrains.Count == 0)
            {
                return;
            }

            int effectiveStart = Math.Max(0, start * num);
            if (effectiveStart >= sensorLines.Count)
            {
                return;
            }
            
            // The window also stops at the shorter of the two input lists. If that falls below
            // effectiveStart, the loops below run zero times and the output is empty.
            int actualEnd = Math.Min(effectiveStart + num, Math.Min(sensorLines.Count, sensorStrains.Count));

            // 2. 计算局部min-max（基于实际截取的应变值）
            double minStrain = double.MaxValue;
            double maxStrain = double.MinValue;
            
            for (int i = effectiveStart; i < actualEnd; i++)
            {
                minStrain = Math.Min(minStrain, sensorStrains[i]);
                maxStrain = Math.Max(maxStrain, sensorStrains[i]);
            }
            
            // Min and max include strains of invalid lines, even though those lines are skipped
            // later.
            double range = maxStrain - minStrain;
            // When all strains in the window are equal, range becomes 1, so every mapped value is
            // 0 and no division by zero occurs.
            if (range < 1e-7) range = 1.0;
            
            // 3. 计算并保存结果
            List<double> results = new List<double>();

            for (int i = effectiveStart; i < actualEnd; i++)
            {
                Line line = sensorLines[i];
                // Skipped lines add nothing to any list, so the output can be shorter than the
                // window.
                if (!line.IsValid) continue;
                
                // Example: window strains 2, 4 and 6 map to 0, 0.5 and 1, square to 0, 0.25 and 1,
                // and get alpha 0, 63 and 255.
                double mappedValue = (sensorStrains[i] - minStrain) / range;

                double squaredValue = Math.Pow(mappedValue, 2); // 取平方增强效果，重点突出大应变区。

                results.Add(squaredValue);

                // The clamp keeps alpha within the 0 to 255 range that FromArgb accepts.
                int alpha = (int)Math.Max(0, Math.Min(255, squaredValue * 255));
                System.Drawing.Color color = System.Drawing.Color.FromArgb(alpha, 255, 255, 255);

                // 将计算结果存入成员变量，供DrawViewportWires使用
                _lines.Add(line);
                _squaredValues.Add(squaredValue);
                _mappedValues.Add(mappedValue);
                _colors.Add(color);
            }

            // 4. 输出归一化处理后的应变值
            DA.SetDataList(0, results);

        }

        #region Visualization
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // 如果组件被锁定或没有数据，则不执行绘制
            if (this.Locked || _lines == null || _lines.Count == 0) return;
            
            // 获取视图相机平面用于文本定向
            Plane cameraPlane;
            args.Viewport.GetCameraFrame(out cameraPlane);

            for (int i = 0; i < _lines.Count; ++i)
            {
                var color = _colors[i];
                var value = _squaredValues[i];
                var mappedVal = _mappedValues[i];

                // 4. 渐变线条显示
                float lineWidth = (float)(_widthFactor * value * 5);
                // Thickness is Width times five times the squared value, with a minimum of 1 px. A
                // Width of 1 gives 5 px at the maximum and 1 px for weak lines.
                args.Display.DrawLine(_lines[i], color, (int)Math.Max(1f, lineWidth));

                // 5. 标记显示
                // 仅当值大于0.75时显示文本
                if (value > 0.75)
                {
                    // Labels appear only where the squared value exceeds 0.75, which means a
                    // scaled value above about 0.87. The label shows the unsquared value.
                    Point3d midPoint = _lines[i].PointAt(0.5);
                    // cameraPlane is a struct, so moving its origin for each line keeps the label
                    // facing the camera at that line's midpoint.
                    cameraPlane.Origin = midPoint;

                    args.Viewport.GetWorldToScreenScale(midPoint, out var worldToScreenScale);
                    // A non-positive scale is replaced by 1 so that it is never used as a divisor.
                    if (worldToScreenScale <= 0) worldToScreenScale = 1.0;
                    
                    // visualScale是期望的屏幕像素高度
                    double visualScale = 20.0;
                    // Converts 20 px into world units at the midpoint, so labels keep roughly the
                    // same on-screen height while zooming.
                    double sizeInWorldUnits = visualScale / worldToScreenScale;
                    
                    // Text3d is disposable, so each label is released right after drawing.
                    using (var text = new Text3d(mappedVal.ToString("F2"), cameraPlane, sizeInWorldUnits))
                    {
                        args.Display.Draw3dText(text, color);
                    }
                }
            }
        }
        #endregion

        #region Overrides
        public override BoundingBox ClippingBox
        {
            get
            {
                var box = base.ClippingBox;
                // Widens the preview bounds to include every cached line, so none is clipped.
                foreach (var line in _lines)
                    box.Union(line.BoundingBox);
                return box;
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Externalization;
        public override Guid ComponentGuid => new Guid("A89E2C4F-9278-4C6D-AAC6-48844A332A37");
        #endregion
    }
}
