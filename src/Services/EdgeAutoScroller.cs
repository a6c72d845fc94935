using System.Windows;
using System.Windows.Threading;

namespace IxdeLor.Services
{
    /// <summary>
    /// Drives viewport panning while the current mode handler is drawing near
    /// the edge of its canvas.
    /// </summary>
    /// <remarks>
    /// Canvas handlers capture the mouse for the whole drag, so panning cannot
    /// depend on further mouse events once the pointer sits near or beyond the
    /// edge. A <see cref="DispatcherTimer"/> ticking every 16 ms keeps panning
    /// with the last computed velocity, whose speed ramps linearly from 0 at the
    /// hot-zone boundary to <see cref="MaxSpeed"/> at the wall.
    ///
    /// The owning handler calls <see cref="Update"/> whenever the pointer or
    /// viewport changes, and calls <see cref="Stop"/> from every terminal
    /// transition (mouse up, cancel, mode switch) so the timer never outlives
    /// the drag.
    /// </remarks>
    internal sealed class EdgeAutoScroller
    {
        /// <summary>
        /// Width of the active edge band, in viewport pixels.
        /// </summary>
        private const double HotZone = 44.0;

        /// <summary>
        /// Peak speed in scroll pixels per timer tick, reached at the wall.
        /// </summary>
        private const double MaxSpeed = 26.0;

        private readonly DispatcherTimer _timer;
        private readonly Action<Vector> _pan;
        private Vector _velocity;

        public EdgeAutoScroller(Action<Vector> pan)
        {
            _pan = pan;
            // A 16 ms interval gives about 60 ticks per second. At MaxSpeed 26 that is roughly
            // 1600 px/s, since the speed is set per tick, not per unit of time.
            _timer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(16),
            };
            _timer.Tick += (_, __) =>
            {
                // A zero velocity stops the timer from inside, so a tick already queued after Stop
                // does no pan.
                if (_velocity.X == 0 && _velocity.Y == 0)
                {
                    _timer.Stop();
                    return;
                }
                _pan(_velocity);
            };
        }

        /// <summary>
        /// Recompute the pan velocity from the latest pointer/viewport state.
        /// Starts or stops the timer as needed.
        /// </summary>
        /// <param name="pointer">Pointer position in ScrollViewer local coords.</param>
        /// <param name="viewport">ScrollViewer's ViewportWidth/Height.</param>
        public void Update(Point pointer, Size viewport)
        {
            double vx = 0, vy = 0;

            // Guard against a degenerate viewport: a viewport that has not been
            // measured yet would put nearly every pointer position into the
            // far-edge band. Require the viewport to be strictly larger than
            // both hot zones stacked.
            if (viewport.Width > HotZone * 2)
            {
                // Example with width 800: the right band starts at 756, so pointer 778 gives depth
                // 22, half of 44, and 13 px per tick. A pointer past the wall clamps to 26.
                if (pointer.X < HotZone)
                    vx = -Ramp(HotZone - pointer.X);
                else if (pointer.X > viewport.Width - HotZone)
                    vx = Ramp(pointer.X - (viewport.Width - HotZone));
            }

            if (viewport.Height > HotZone * 2)
            {
                if (pointer.Y < HotZone)
                    vy = -Ramp(HotZone - pointer.Y);
                else if (pointer.Y > viewport.Height - HotZone)
                    vy = Ramp(pointer.Y - (viewport.Height - HotZone));
            }

            // Each update replaces the velocity, so leaving the band stops panning on the next
            // tick.
            _velocity = new Vector(vx, vy);

            if (vx != 0 || vy != 0)
            {
                // Starting only when idle leaves a running timer's schedule untouched by frequent
                // Update calls.
                if (!_timer.IsEnabled) _timer.Start();
            }
            else if (_timer.IsEnabled)
            {
                _timer.Stop();
            }
        }

        /// <summary>Stop the timer and clear residual velocity.</summary>
        public void Stop()
        {
            // The velocity is cleared as well as the timer stopped, so no stale speed is reused if
            // the timer restarts.
            _velocity = default;
            _timer.Stop();
        }

        /// <summary>
        /// Linear ramp from 0 at the hot-zone boundary to MaxSpeed at the wall.
        /// depth is the distance the pointer has travelled past the boundary;
        /// anything beyond HotZone is clamped to full speed.
        /// </summary>
        private static double Ramp(double depth)
        {
            // Depth 11 gives 0.25 and 6.5 px per tick. Depth 60, beyond the wall, clamps to 1.0
            // and 26.
            double frac = Math.Min(depth / HotZone, 1.0);
            return frac * MaxSpeed;
        }
    }
}
