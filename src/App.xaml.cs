using System.Windows;

namespace MuseV3Viewer
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Public field of type App; starts null, since this class never assigns it.
        /// </summary>
        public App rootPage;
    }
}
