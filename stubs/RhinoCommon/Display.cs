// Stand-in for the CAD host's RhinoCommon library (Rhino, Rhino.Display), which no registry serves.
// The viewport is the host's renderer: here it is a parallel view that records what it is asked to
// draw, so a host or a test can read it back.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
    }
}

namespace Rhino.Display
{
    /// <summary>One drawing call: the points of a line or polyline, or a text at its plane's origin.</summary>
    public class DrawnObject
    {
        public List<Point3d> Points { get; set; }
        public string Text { get; set; }
        public Color Color { get; set; }
        /// <summary>Thickness in pixels for wires; world height for text.</summary>
        public double Size { get; set; }
    }

    public class DisplayPipeline
    {
        public List<DrawnObject> Drawn { get; } = new List<DrawnObject>();

        public void DrawLine(Line line, Color color, int thickness) =>
            DrawPolyline(new[] { line.From, line.To }, color, thickness);

        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) =>
            Drawn.Add(new DrawnObject { Points = polyline.ToList(), Color = color, Size = thickness });

        public void Draw3dText(Text3d text, Color color) =>
            Drawn.Add(new DrawnObject { Points = new List<Point3d> { text.TextPlane.Origin }, Text = text.Text, Color = color, Size = text.Height });
    }

    public class RhinoViewport
    {
        public Plane CameraFrame { get; set; } = Plane.WorldXY;
        public double PixelsPerUnit { get; set; } = 10;

        public bool GetCameraFrame(out Plane frame)
        {
            frame = CameraFrame;
            return true;
        }

        /// <summary>A parallel view has one scale everywhere.</summary>
        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
        {
            pixelsPerUnit = PixelsPerUnit;
            return true;
        }
    }

    public class Text3d : IDisposable
    {
        public Text3d(string text, Plane plane, double height) { Text = text; TextPlane = plane; Height = height; }
        public string Text { get; }
        public Plane TextPlane { get; }
        public double Height { get; }
        public void Dispose() { }
    }
}
