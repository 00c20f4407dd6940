/*
 * A WPF control that shows one mesh at a time in a Viewport3D with fixed lighting. Load replaces
 * the model with a two-sided grey mesh and places a perspective camera that looks from the +X+Y+Z
 * side toward the bounding-box center, with Z up. Clear removes only the model, so the lights and
 * the camera stay.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace SelreTra.Viewer3D
{
    /// <summary>3D 预览控件: 在 Viewport3D 中显示 StepMesh, 相机按包围盒取景。</summary>
    public class ViewerControl : ContentControl
    {
        private readonly Viewport3D _viewport = new Viewport3D();
        private readonly ModelVisual3D _model = new ModelVisual3D();

        public ViewerControl()
        {
            Background = Brushes.White;
            _viewport.Children.Add(new ModelVisual3D
            {
                Content = new Model3DGroup
                {
                    Children =
                    {
                        new AmbientLight(Color.FromRgb(80, 80, 80)),
                        new DirectionalLight(Colors.White, new Vector3D(-1, -1, -2))
                    }
                }
            });
            // The lights live in a separate visual, so emptying _model leaves them in place.
            _viewport.Children.Add(_model);
            Content = _viewport;
        }

        public void Load(StepMesh mesh)
        {
            Clear();
            if (mesh == null || mesh.Indices.Count == 0) return;
            var geo = new MeshGeometry3D();
            foreach (var p in mesh.Positions) geo.Positions.Add(new Point3D(p[0], p[1], p[2]));
            foreach (var i in mesh.Indices) geo.TriangleIndices.Add(i);
            var material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(160, 170, 185)));
            // BackMaterial makes faces visible from both sides, since fanned loops may wind either
            // way.
            _model.Content = new GeometryModel3D(geo, material) { BackMaterial = material };

            var b = geo.Bounds;
            var center = new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY / 2, b.Z + b.SizeZ / 2);
            // This is half the box diagonal, with a floor of 1e-6 so a single-point mesh still
            // gives a positive camera distance. Example: a 2x2x1 box gives radius 1.5.
            double radius = Math.Max(1e-6, Math.Sqrt(b.SizeX * b.SizeX + b.SizeY * b.SizeY + b.SizeZ * b.SizeZ) / 2);
            var look = new Vector3D(-1, -1, -1);
            look.Normalize();
            // Distance at which a sphere of this radius fills the 45 degree field of view.
            double dist = radius / Math.Sin(Math.PI / 8) * 1.1;
            // Near and far planes at a hundredth and ten times the distance keep the whole
            // bounding sphere inside the clipping range.
            _viewport.Camera = new PerspectiveCamera(center - look * dist, look, new Vector3D(0, 0, 1), 45)
            {
                NearPlaneDistance = dist / 100, FarPlaneDistance = dist * 10
            };
        }

        public void Clear()
        {
            _model.Content = null;
        }
    }
}
