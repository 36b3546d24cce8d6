/*
 * Builds a fixed 3D scene once in the constructor and turns its model as the view model's
 * orientation changes. The scene has a perspective camera, an ambient and a directional light, and
 * ViewModel.Model inside a rotate transform. A PropertyChanged handler copies each new Quaternion
 * into the shared rotation_, so the scene is never rebuilt.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MuseV3Viewer
{
    /// <summary>
    /// Shows the board model of its ThreeDViewModel, turned by the view model's Quaternion.
    /// </summary>
    public class ThreeDView : UserControl
    {
        public ThreeDViewModel ViewModel { get; } = new ThreeDViewModel();

        private readonly QuaternionRotation3D rotation_ = new QuaternionRotation3D();

        public ThreeDView()
        {
            Viewport3D viewport = new Viewport3D();
            // The camera sits at (0, -50, 50) and looks along (0, 50, -50), which points straight
            // at the origin, with Z as up.
            viewport.Camera = new PerspectiveCamera(new Point3D(0, -50, 50), new Vector3D(0, 50, -50), new Vector3D(0, 0, 1), 45);
            Model3DGroup lights = new Model3DGroup();
            lights.Children.Add(new AmbientLight(Color.FromRgb(0x60, 0x60, 0x60)));
            lights.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, 1, -1)));
            viewport.Children.Add(new ModelVisual3D() { Content = lights });
            viewport.Children.Add(new ModelVisual3D() { Content = ViewModel.Model, Transform = new RotateTransform3D(rotation_) });
            Content = viewport;

            // Changes to other properties are ignored; setting rotation_.Quaternion turns the
            // model because its transform holds that same rotation object.
            ViewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(ThreeDViewModel.Quaternion))
                    rotation_.Quaternion = ViewModel.Quaternion;
            };
        }
    }
}
