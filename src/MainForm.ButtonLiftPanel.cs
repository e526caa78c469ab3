/*
 * Provides a table layout panel that, once it has a parent and a positive lift, places its own top
 * edge higher by the lift and grows taller by the same amount, while registered child controls are
 * pushed back down so they keep their vertical place. SetBoundsCore applies the lift and remembers
 * both the requested and the applied bounds, so that a lifted value handed back to it is not
 * lifted twice. OnLayout then runs ApplyStationaryBounds over the children registered through
 * KeepAtOriginalVerticalPosition, which only count while this panel is their parent.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// The top edge moves up by the lift and the height grows by the same amount, so the bottom
        /// edge stays where the caller put it.
        /// </summary>
        private sealed class W10ButtonLiftTableLayoutPanel : TableLayoutPanel
        {
            /// <summary>
            /// The constructor clamps negative values to zero, and zero turns all lifting off.
            /// </summary>
            private readonly double liftMillimetres;
            private readonly HashSet<Control> stationaryControls = new HashSet<Control>();
            // Per child: the unshortened height (Key) and the height it was given after shortening (Value).
            private readonly Dictionary<Control, KeyValuePair<int, int>> stationaryHeights = new Dictionary<Control, KeyValuePair<int, int>>();
            /// <summary>
            /// Re-entry guard, because moving a child from inside OnLayout can raise layout again.
            /// </summary>
            private bool applyingStationaryBounds;
            /// <summary>
            /// Bounds in the caller's unlifted terms, kept so that a repeated call can be told
            /// apart from a new request.
            /// </summary>
            private Rectangle lastRequestedBounds;
            /// <summary>
            /// These fields are only compared while hasLastAppliedBounds is set and the DPI has not
            /// changed since the last lifted call.
            /// </summary>
            private Rectangle lastAppliedBounds;
            private bool hasLastAppliedBounds;
            private int lastAppliedDpi;

            internal W10ButtonLiftTableLayoutPanel(double liftMillimetres)
            {
                this.liftMillimetres = Math.Max(0d, liftMillimetres);
            }

            internal void KeepAtOriginalVerticalPosition(params Control[] controls)
            {
                if (controls == null) return;
                // Null entries are ignored, and the set keeps each control only once.
                foreach (Control control in controls) if (control != null) stationaryControls.Add(control);
            }

            protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
            {
                // Without a parent or a lift, the bounds pass through untouched and the history is
                // dropped, so a later lifted call starts fresh from Bounds.
                if (Parent == null || liftMillimetres <= 0d)
                {
                    base.SetBoundsCore(x, y, width, height, specified);
                    hasLastAppliedBounds = false;
                    return;
                }

                int dpi = W2309DeviceDpi(this);
                int lift = W2309LogicalMillimetres(this, liftMillimetres);
                // BoundsSpecified.None is treated as setting every component.
                bool bounds = specified == BoundsSpecified.None;
                bool moveY = bounds || (specified & BoundsSpecified.Y) != 0;
                bool resizeHeight = bounds || (specified & BoundsSpecified.Height) != 0;
                bool sameScaling = hasLastAppliedBounds && dpi == lastAppliedDpi;
                // A Y equal to the last applied, already lifted Y but not to the last request is
                // taken as the panel's own bounds handed back, so it is not lifted again; e.g. a
                // request of 100 with lift 12 gives 88, and a later call with 88 stays at 88.
                bool repeatedY = sameScaling && moveY && y == lastAppliedBounds.Y && y != lastRequestedBounds.Y;
                bool repeatedHeight = sameScaling && resizeHeight && height == lastAppliedBounds.Height && height != lastRequestedBounds.Height;
                int adjustedY = moveY && !repeatedY ? y - lift : y;
                // The height grows by the lift, e.g. 300 with lift 12 becomes 312, unless the same
                // repeated-value test applies.
                int adjustedHeight = resizeHeight && !repeatedHeight ? height + lift : height;
                // The stored request starts from the previous request, or from Bounds the first
                // time, and only the specified components are overwritten; a repeated lifted value
                // leaves the old request in place.
                Rectangle requested = hasLastAppliedBounds ? lastRequestedBounds : Bounds;
                if (bounds || (specified & BoundsSpecified.X) != 0) requested.X = x;
                if (moveY && !repeatedY) requested.Y = y;
                if (bounds || (specified & BoundsSpecified.Width) != 0) requested.Width = width;
                if (resizeHeight && !repeatedHeight) requested.Height = height;
                base.SetBoundsCore(x, adjustedY, width, adjustedHeight, specified);
                lastRequestedBounds = requested;
                // Bounds is read back after the base call, so any adjustment made there is what
                // later calls compare against.
                lastAppliedBounds = Bounds;
                hasLastAppliedBounds = true;
                lastAppliedDpi = dpi;
            }

            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                // Children are shifted after the base layout has placed them, because the base
                // pass would otherwise overwrite the shift.
                ApplyStationaryBounds();
            }

            private void ApplyStationaryBounds()
            {
                // Returns at once when re-entered from its own SetBounds calls or when nothing is
                // registered.
                if (applyingStationaryBounds || stationaryControls.Count == 0) return;
                applyingStationaryBounds = true;
                // Layout is resumed without an immediate pass, so the child moves do not cascade
                // into further layouts.
                SuspendLayout();
                try
                {
                    int lift = W2309LogicalMillimetres(this, liftMillimetres);
                    // Controls that are disposed or now belong to another parent are skipped but
                    // stay in the set.
                    foreach (Control control in stationaryControls)
                        if (control != null && !control.IsDisposed && ReferenceEquals(control.Parent, this))
                        {
                            Rectangle bounds = control.Bounds;
                            int height = bounds.Height;
                            KeyValuePair<int, int> last;
                            // If the child still has the height this method gave it last time, its
                            // unshortened height is restored first, so that repeated layouts do
                            // not keep shrinking it; e.g. 100 with lift 12 becomes 88, and on the
                            // next pass 88 is read as 100 again.
                            if (stationaryHeights.TryGetValue(control, out last) && last.Value == height) height = last.Key;
                            // Shifting down by the lift undoes the panel's upward move for this
                            // child, and the height is reduced by the same amount but kept at
                            // least 1.
                            control.SetBounds(bounds.X, bounds.Y + lift, bounds.Width, Math.Max(1, height - lift), BoundsSpecified.Y | BoundsSpecified.Height);
                            // Stores the unshortened height together with the height the control
                            // actually accepted.
                            stationaryHeights[control] = new KeyValuePair<int, int>(height, control.Height);
                        }
                }
                finally { ResumeLayout(false); applyingStationaryBounds = false; }
            }
        }

        private sealed partial class W10StationaryFlowLayoutPanel : FlowLayoutPanel
        {
            private readonly double compensationMillimetres;
            private bool applyingStationaryBounds;
        }
    }
}
