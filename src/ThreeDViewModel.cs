/*
 * Loads a circuit-board STL mesh when constructed, rotates and shifts it, and exposes it through
 * Model for a 3D view. Quaternion, Radius, Theta and Phi are bindable values that raise
 * PropertyChanged only when an assigned value differs from the stored one, so repeated equal
 * updates cause no refresh. Model has a plain setter with no notification, so replacing it after a
 * binding has read it will not update that binding.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using System.Windows.Media;

namespace MuseV3Viewer
{
    public class ThreeDViewModel : INotifyPropertyChanged
    {
        public Model3D Model { get; set; }

        /// <summary>
        /// A relative path, so the mesh is looked up relative to the process's current directory.
        /// </summary>
        private string PCB_MODEL_PATH = @"museV3_v3.4.stl";

        public ThreeDViewModel()
        {
            ModelImporter import = new ModelImporter();

            //Assign a default material if the model does not have any material information.
            Material material = new DiffuseMaterial(new SolidColorBrush(Colors.Beige));
            import.DefaultMaterial = material;

            // The default material is set before Load so the importer can apply it to the mesh
            // while loading.
            Model3D model = import.Load(PCB_MODEL_PATH);

            // Rotate and translate the model to be aligned with body and origin at the center of the chip.
            Transform3DGroup transform = new Transform3DGroup();
            // Model Rotation
            var axisAngleRotation = new AxisAngleRotation3D(new Vector3D(0, 0, 1), -90);
            RotateTransform3D rotation = new RotateTransform3D(axisAngleRotation);
            //Model Translation
            TranslateTransform3D translation = new TranslateTransform3D(-12.5, 12.5, 0);
            //Add transforms to transform group
            transform.Children.Add(rotation);
            transform.Children.Add(translation);

            //Assign transforms to model
            model.Transform = transform;

            Model = model;
        }

        #region Update Quaternion and Sphere Angles
        private Quaternion quat_;
        public Quaternion Quaternion
        {
            get { return quat_; }
            set
            {
                // Quaternions compare component by component, so q and -q, which are the same
                // rotation, still count as a change.
                if (quat_ != value)
                {
                    quat_ = value;
                    OnPropertyChanged();
                }
            }
        }

        private double rValue_;
        public double Radius
        {
            get { return rValue_; }
            set
            {
                // The comparison is exact, so even a tiny floating-point difference raises a
                // notification.
                if (rValue_ != value)
                {
                    rValue_ = value;
                    OnPropertyChanged();
                }
            }
        }

        private double tValue_;
        public double Theta
        {
            get { return tValue_; }
            set
            {
                if (tValue_ != value)
                {
                    tValue_ = value;
                    OnPropertyChanged();
                }
            }
        }

        private double pValue_;
        public double Phi
        {
            get { return pValue_; }
            set
            {
                if (pValue_ != value)
                {
                    pValue_ = value;
                    OnPropertyChanged();
                }
            }
        }
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        protected virtual void OnPropertyChanged(
                        [CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
