using System;

namespace Launcher.Core.Lang
{
    /// <summary>
    /// Un texto para el usuario: la clave de las tablas de la UI con sus valores (lo que la página
    /// y la ventana traducen) y el texto plano (lo que va al log y a los campos de texto).
    /// </summary>
    public sealed class UiText
    {
        public UiText(string key, string text, object[] args)
        {
            Key = key;
            Text = text ?? string.Empty;
            Args = args ?? new object[0];
        }

        /// <summary>Clave de las tablas, o null para un texto sin traducción.</summary>
        public string Key { get; }

        public string Text { get; }

        /// <summary>Los valores que muestra la cadena de la tabla, en orden.</summary>
        public object[] Args { get; }

        /// <summary>Texto plano, sin clave: se muestra tal cual en cualquier idioma.</summary>
        public static UiText Raw(string text)
        {
            return new UiText(null, text, null);
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
