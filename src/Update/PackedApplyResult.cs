using System;
using System.Collections.Generic;
using System.Globalization;
using Launcher.Core.Lang;

namespace Launcher.Core.Update
{
    /// <summary>Resultado de aplicar la parte empaquetada de un plan.</summary>
    public sealed class PackedApplyResult
    {
        /// <summary>
        /// Counts and byte totals for the packed part of one plan.
        /// </summary>
        public int Downloaded { get; set; }
        public int Replaced { get; set; }
        public int Added { get; set; }
        /// <summary>
        /// Used only when Downloaded &gt; 0. Summary shows it as three digits, so 7 becomes pkg007.
        /// </summary>
        public int ContainerNumber { get; set; }
        public bool ContainerIsNew { get; set; }

        /// <summary>Bytes que se han metido de verdad dentro del contenedor.</summary>
        public long BytesAppended { get; set; }
        /// <summary>Bytes que engordan el paquete sin que nada los use.</summary>
        public long OrphanBytes { get; set; }
        public List<ApplyError> Errors { get; } = new List<ApplyError>();
        public long NetworkBytes { get; set; }
        public TimeSpan Elapsed { get; set; }
        public bool Cancelled { get; set; }

        /// <summary>Se ha negado a tocar el paquete. No cuenta como error.</summary>
        public bool Refused { get; set; }
        public string? RefusedReason { get; set; }
        public UiText? RefusedText { get; set; }

        /// <summary>
        /// A refusal does not count as an error but still means not successful. A run with no
        /// errors, not refused and not cancelled counts as successful.
        /// </summary>
        public bool Success { get { return !Cancelled && !Refused && Errors.Count == 0; } }

        /// <summary>Hay algún error por fichero en uso.</summary>
        public bool HasFileInUse
        {
            get
            {
                foreach (ApplyError e in Errors)
                    if (e.Kind == ApplyErrorKind.FileInUse)
                        return true;
                return false;
            }
        }

        public string Summary()
        {
            // A refused result shows only the reason, with "?" when none is set. The counters are
            // not shown.
            if (Refused) return "pkg: NO se toca el paquete — " + (RefusedReason ?? "?");
            return "pkg: bajados=" + Downloaded.ToString()
                + " sustituidos=" + Replaced.ToString()
                + " añadidos=" + Added.ToString()
                + (Downloaded > 0
                    ? " contenedor=pkg" + ContainerNumber.ToString("D3", CultureInfo.InvariantCulture)
                        + (ContainerIsNew ? " (nuevo)" : "")
                    : "")
                + " escrito=" + UpdatePlan.FormatBytes(BytesAppended)
                + " huérfano=" + UpdatePlan.FormatBytes(OrphanBytes)
                + " errores=" + Errors.Count.ToString()
                + (Cancelled ? " CANCELADO" : "")
                + " red=" + UpdatePlan.FormatBytes(NetworkBytes)
                + " en " + Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
        }
    }
}
