using System;
using System.Net.Sockets;

namespace Dallavel.Core.Logic
{
    /// <summary>
    /// How a realtime caption engine's fault is handled.
    /// </summary>
    public enum CaptionErrorDisposition
    {
        /// <summary>Not a fault at all. Stopping, pausing, or cancellation.</summary>
        Ignore,

        /// <summary>Owns the caption status line.</summary>
        Status,
    }

    /// <summary>
    /// The shape of the exception an engine hit, as far as the receive loop can
    /// see it.
    /// </summary>
    public enum CaptionErrorKind
    {
        /// <summary>
        /// A <see cref="SocketException"/>; its <see cref="SocketException.SocketErrorCode"/>
        /// is passed along as the code.
        /// </summary>
        Socket,

        /// <summary>
        /// Cancellation.
        /// </summary>
        Cancellation,

        /// <summary>
        /// Neither a socket failure anywhere in the chain nor cancellation.
        /// </summary>
        Other,
    }

    /// <summary>
    /// Classifies a caption engine fault from its shape.
    /// </summary>
    public static class CaptionErrorPolicy
    {
        /// <summary>
        /// <paramref name="code"/> is the socket exception's reported
        /// error code, and only matters under
        /// <see cref="CaptionErrorKind.Socket"/>.
        ///
        /// Why the four codes:
        /// 10053 WSAECONNABORTED -- connection aborted.
        /// 10054 WSAECONNRESET -- server dropped connection.
        /// 10057 WSAENOTCONN -- socket not connected.
        /// 10058 WSAESHUTDOWN -- socket already shut down.
        /// </summary>
        public static CaptionErrorDisposition Classify(
            CaptionErrorKind kind, int code, bool isCancellation, bool isPaused, bool isStopping)
        {
            // The caller's state is checked first, so any fault while paused or stopping is
            // ignored, socket codes included.
            if (isPaused || isStopping || isCancellation)
            {
                return CaptionErrorDisposition.Ignore;
            }

            if (kind == CaptionErrorKind.Socket)
            {
                // These four codes mean the connection was already gone. Any other socket code,
                // such as a refused connection, reaches the status line.
                return code switch
                {
                    10053 => CaptionErrorDisposition.Ignore,
                    10054 => CaptionErrorDisposition.Ignore,
                    10057 => CaptionErrorDisposition.Ignore,
                    10058 => CaptionErrorDisposition.Ignore,
                    _ => CaptionErrorDisposition.Status,
                };
            }

            // Every fault that is neither socket nor cancellation reaches the status line.
            return CaptionErrorDisposition.Status;
        }

        /// <summary>
        /// The one place that looks at a live exception's shape.
        ///
        /// Walks the inner exception chain rather than trusting one layer, since a socket
        /// failure often arrives wrapped. <paramref name="isPaused"/> and
        /// <paramref name="isStopping"/> are the caller's own state.
        /// </summary>
        public static CaptionErrorDisposition Classify(Exception error, bool isPaused, bool isStopping)
        {
            var kind = CaptionErrorKind.Other;
            var code = 0;

            Exception? cursor = error;
            // The walk stops after 32 layers. A socket exception nested deeper than that is
            // classified Other.
            for (var depth = 0; cursor is not null && depth < 32; depth++, cursor = cursor.InnerException)
            {
                if (cursor is SocketException socket)
                {
                    kind = CaptionErrorKind.Socket;
                    code = (int)socket.SocketErrorCode;
                    // The outermost socket exception in the chain decides the code.
                    break;
                }
            }

            // Cancellation is judged on the outermost exception only. An
            // OperationCanceledException buried inside another exception counts as Other.
            // TaskCanceledException derives from it, so it counts as cancellation unless it wraps
            // a TimeoutException.
            return Classify(kind, code, IsCancellation(error), isPaused, isStopping);
        }

        /// <remarks>
        /// A timeout can surface as an `OperationCanceledException` wrapping a `TimeoutException`;
        /// that is a failure to reach somewhere and gets reported like one, while the caller's own
        /// cancellation says nothing went wrong.
        /// </remarks>
        static bool IsCancellation(Exception error) =>
            error is OperationCanceledException && error.InnerException is not TimeoutException;
    }
}
