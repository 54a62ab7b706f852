using System.Collections.Generic;
using Launcher.Core.Net;
using Launcher.Core.Protocol;

namespace Launcher.Core.Update
{
    /// <summary>Opciones de una pasada de autoactualización.</summary>
    public sealed class SelfUpdateOptions
    {
        int attempts = SelfUpdateState.DefaultMaxAttempts;

        /// <summary>Ruta real del ejecutable instalado.</summary>
        public string ExePath { get; set; }
        /// <summary>Permitir el cutover del ejecutable del lanzador.</summary>
        public bool AllowExe { get; set; } = true;
        /// <summary>Permitir el cutover de WebView2Loader.dll.</summary>
        public bool AllowLoader { get; set; } = true;
        /// <summary>Sin re-armado tras el cutover.</summary>
        public bool NoReborn { get; set; }
        /// <summary>Capturar el relanzamiento sin ejecutarlo.</summary>
        public bool PrepareRelaunch { get; set; } = true;
        /// <summary>No tocar nada; solo decidir.</summary>
        public bool DryRun { get; set; }
        /// <summary>Intentos por <em>target CRC</em>.</summary>
        public int MaxAttempts { get { return attempts; } set { attempts = value; } }
        /// <summary>Argumentos originales del lanzador.</summary>
        public IReadOnlyList<string> OriginalArgs { get; set; } = new string[0];
    }

    /// <summary>Relanzamiento capturado, PERO NO EJECUTADO.</summary>
    public sealed class RelaunchInfo
    {
        /// <summary>Ruta del ejecutable a lanzar.</summary>
        public string ExePath { get; private set; }
        /// <summary>Argumentos del relanzamiento.</summary>
        public string Arguments { get; private set; }
        /// <summary>Directorio de trabajo.</summary>
        public string WorkingDirectory { get; private set; }
        /// <summary>PID del proceso que se va a reemplazar.</summary>
        public int ParentPid { get; private set; }

        /// <summary>Constructor.</summary>
        public RelaunchInfo(string exePath, string arguments, string workingDirectory, int parentPid)
        { ExePath = exePath; Arguments = arguments; WorkingDirectory = workingDirectory; ParentPid = parentPid; }

        /// <inheritdoc />
        public override string ToString() { return "\"" + ExePath + "\" " + Arguments + " (cwd=" + WorkingDirectory + ")"; }
    }

    /// <summary>Resultado de una pasada.</summary>
    public sealed class SelfUpdateOutcome
    {
        /// <summary>Lo que ha pasado en esta pasada.</summary>
        public SelfUpdateOutcomeKind Kind { get; set; }
        /// <summary>Texto legible.</summary>
        public string Message { get; set; }
        /// <summary>Motivo del error, si lo hay.</summary>
        public string Error { get; set; }
        /// <summary>Se actualizó el ejecutable.</summary>
        public bool ExeUpdated { get; set; }
        /// <summary>Se actualizó el loader.</summary>
        public bool LoaderUpdated { get; set; }
        /// <summary>Quedó el loader anterior en disco.</summary>
        public bool LoaderOldLeft { get; set; }
        /// <summary>Entrada del loader marcada, si la hay.</summary>
        public ManifestEntry LoaderEntry { get; set; }
        /// <summary>Entrada del ejecutable marcada, si la hay.</summary>
        public ManifestEntry ExeEntry { get; set; }
        /// <summary>Relanzamiento capturado.</summary>
        public RelaunchInfo Relaunch { get; set; }
        /// <summary>Número de intento.</summary>
        public int Attempt { get; set; }
        /// <summary>Hay que cerrar el lanzador paraguas para que el nuevo tome el relevo.</summary>
        public bool RestartRequired => Kind == SelfUpdateOutcomeKind.ExeApplied && Relaunch != null;

        /// <inheritdoc />
        public override string ToString() { return Kind + (Message != null ? ": " + Message : string.Empty) + (Error != null ? " error=" + Error : string.Empty); }
    }

}
