using System.Drawing;
using System.Reflection;

namespace Launcher.UI.Hosting
{
    /// <summary>El icono de la ventana: el recurso app.ico del exe (en blanco mientras no haya arte).</summary>
    public static class AppIcon
    {
        public const string ResourceName = "Launcher.UI.app.ico";

        public static Icon Load()
        {
            return new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName));
        }
    }
}
