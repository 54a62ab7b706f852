using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Launcher.UI.Hosting
{
    /// <summary>El icono de la ventana: el recurso app.ico del exe o, sin arte, un icono en blanco.</summary>
    public static class AppIcon
    {
        public const string ResourceName = "Launcher.UI.app.ico";

        public static Icon Load()
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            return new Icon(s ?? new MemoryStream(Blank(32)));
        }

        /// <summary>Un .ico de <paramref name="size"/>×<paramref name="size"/> a 32 bits, transparente.</summary>
        private static byte[] Blank(int size)
        {
            int pixels = size * size * 4, mask = ((size + 31) / 32) * 4 * size, image = 40 + pixels + mask;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((short)0); w.Write((short)1); w.Write((short)1);                        // ICONDIR
            w.Write((byte)size); w.Write((byte)size); w.Write((byte)0); w.Write((byte)0);    // ICONDIRENTRY
            w.Write((short)1); w.Write((short)32); w.Write(image); w.Write(6 + 16);
            w.Write(40); w.Write(size); w.Write(size * 2); w.Write((short)1); w.Write((short)32); // BITMAPINFOHEADER
            w.Write(0); w.Write(pixels + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            w.Write(new byte[pixels + mask]);
            return ms.ToArray();
        }
    }
}
