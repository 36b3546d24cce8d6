// Stand-in for HelixToolkit.Wpf's model importer, which no package registry serves here.
// It reads STL files only (ASCII or binary), the one format the project loads, into a single
// GeometryModel3D painted with DefaultMaterial.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class ModelImporter
    {
        /// <summary>
        /// Material given to the loaded geometry; STL carries none of its own.
        /// </summary>
        public Material DefaultMaterial { get; set; } = new DiffuseMaterial(Brushes.Gray);

        public Model3D Load(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            MeshGeometry3D mesh = new MeshGeometry3D();
            // A binary file is 80 header bytes, a triangle count, then 50 bytes a triangle; an
            // ASCII file is anything else.
            if (bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length)
                ReadBinary(bytes, mesh);
            else
                ReadAscii(Encoding.ASCII.GetString(bytes), mesh);
            return new GeometryModel3D(mesh, DefaultMaterial) { BackMaterial = DefaultMaterial };
        }

        private static void ReadBinary(byte[] bytes, MeshGeometry3D mesh)
        {
            uint count = BitConverter.ToUInt32(bytes, 80);
            for (int t = 0; t < count; t++)
            {
                // Each triangle: normal (3 floats), three vertices (3 floats each), 2 spare bytes.
                int offset = 84 + t * 50 + 12;
                for (int v = 0; v < 3; v++, offset += 12)
                    AddVertex(mesh, BitConverter.ToSingle(bytes, offset), BitConverter.ToSingle(bytes, offset + 4), BitConverter.ToSingle(bytes, offset + 8));
            }
        }

        private static void ReadAscii(string text, MeshGeometry3D mesh)
        {
            string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 3 < words.Length; i++)
            {
                if (words[i].Equals("vertex", StringComparison.OrdinalIgnoreCase))
                {
                    AddVertex(mesh, Parse(words[i + 1]), Parse(words[i + 2]), Parse(words[i + 3]));
                    i += 3;
                }
            }
        }

        private static double Parse(string word)
        {
            return double.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static void AddVertex(MeshGeometry3D mesh, double x, double y, double z)
        {
            mesh.TriangleIndices.Add(mesh.Positions.Count);
            mesh.Positions.Add(new Point3D(x, y, z));
        }
    }
}
