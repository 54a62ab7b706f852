using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Core.Net
{
    /// <summary>
    /// Límite de velocidad compartido por todas las descargas de un <see cref="HttpDownloader"/>:
    /// cada tramo leído reserva su tiempo en una sola línea temporal, así que el conjunto se queda
    /// cerca de <see cref="BytesPerSecond"/> por muchas descargas que haya en paralelo.
    /// </summary>
    public sealed class RateLimiter
    {
        private readonly object _gate = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _freeAt;

        public RateLimiter(long bytesPerSecond)
        {
            if (bytesPerSecond <= 0) throw new ArgumentOutOfRangeException(nameof(bytesPerSecond));
            BytesPerSecond = bytesPerSecond;
        }

        public long BytesPerSecond { get; }

        /// <summary>Espera lo que toque para que <paramref name="bytes"/> ya leídos no pasen del límite.</summary>
        public Task WaitAsync(int bytes, CancellationToken ct)
        {
            double wait;
            lock (_gate)
            {
                double now = _clock.Elapsed.TotalSeconds;
                if (_freeAt < now) _freeAt = now;
                _freeAt += (double)bytes / BytesPerSecond;
                wait = _freeAt - now;
            }
            return wait > 0.001 ? Task.Delay(TimeSpan.FromSeconds(wait), ct) : Task.CompletedTask;
        }
    }
}
