/*
 * A flow layout panel lets chosen controls be shifted down by a fixed physical distance after each
 * layout pass. It does this without disturbing the flow. It enlarges each control's bottom margin
 * by that distance so the flow reserves the space, then moves the control down into it. Small row
 * and choice classes hold per-shooter figures and wrap packages and campaigns so that their
 * ToString gives list display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
namespace ZenneRia
{
    public partial class MainForm : Form
    {
        private sealed partial class W10StationaryFlowLayoutPanel : FlowLayoutPanel
        {
            /// <summary>
            /// HashSet keeps each control once, so registering it again is ignored.
            /// </summary>
            private readonly HashSet<Control> stationaryControls = new HashSet<Control>();
            /// <summary>
            /// Bottom margin as first registered; compensation is added to this base each pass, so
            /// repeated layouts never accumulate extra margin.
            /// </summary>
            private readonly Dictionary<Control, int> stationaryBaseBottomMargins = new Dictionary<Control, int>();

            internal W10StationaryFlowLayoutPanel(double compensationMillimetres)
            {
                // Negative distances are clamped, e.g. -2 becomes 0.
                this.compensationMillimetres = Math.Max(0, compensationMillimetres);
            }

            /// <summary>
            /// Only the first registration records the base margin, because Add returns false for a
            /// control already in the set.
            /// </summary>
            internal void KeepAtOriginalVerticalPosition(params Control[] controls)
            {
                if (controls == null) return;
                foreach (var control in controls)
                    if (control != null && stationaryControls.Add(control))
                        stationaryBaseBottomMargins[control] = control.Margin.Bottom;
            }

            protected override void OnLayout(LayoutEventArgs levent)
            {
                int compensationPixels = MainForm.W2309LogicalMillimetres(this, compensationMillimetres);
                foreach (var control in stationaryControls)
                {
                    // Disposed controls, or controls now parented elsewhere, are skipped but stay
                    // registered.
                    if (control == null || control.IsDisposed || !Object.ReferenceEquals(control.Parent, this)) continue;
                    int baseBottom;
                    if (!stationaryBaseBottomMargins.TryGetValue(control, out baseBottom)) baseBottom = control.Margin.Bottom;
                    Padding next = control.Margin;
                    // With base 3 and 4 compensation pixels, the margin becomes 7; it is assigned
                    // only when different, since a margin change requests another layout.
                    int desired = baseBottom + compensationPixels;
                    if (next.Bottom != desired) control.Margin = new Padding(next.Left, next.Top, next.Right, desired);
                }
                base.OnLayout(levent);
                // SetBounds below can re-enter OnLayout; the flag stops the shift from being
                // applied twice.
                if (applyingStationaryBounds || stationaryControls.Count == 0) return;
                applyingStationaryBounds = true;
                this.SuspendLayout();
                try
                {
                    foreach (var control in stationaryControls)
                    {
                        if (control == null || control.IsDisposed || !Object.ReferenceEquals(control.Parent, this)) continue;
                        Rectangle bounds = control.Bounds;
                        // Only Y changes: Y 20 with 4 pixels becomes 24, landing inside the space
                        // the enlarged margin reserved.
                        control.SetBounds(bounds.X, bounds.Y + compensationPixels, bounds.Width, bounds.Height, BoundsSpecified.Y);
                    }
                }
                finally
                {
                    this.ResumeLayout(false);
                    // Cleared in finally so an exception cannot block later passes.
                    applyingStationaryBounds = false;
                }
            }
        }
        // ------------------------------------------------------------------
        // Hilfsklassen für W1800-UI
        // ------------------------------------------------------------------
        private sealed class W1800PerformanceRow
        {
            public string Key, MemberId, Shooter, Discipline;
            public int SessionCount;
            public decimal CurrentAverage, PreviousAverage, Delta, DeltaPercent, Best;
            public string Trend;
        }
        private sealed class W1800PackageChoice
        {
            public W1800StarterPackage Package;
            public W1800PackageChoice(W1800StarterPackage package) { Package = package; }
            public override string ToString()
            {
                if (Package == null) return "";
                // Text is the date as dd.MM.yyyy, name, host club and "R" plus revision, joined by
                // " - ".
                return Package.CompetitionDate.ToString("dd.MM.yyyy") + " - " + Package.CompetitionName + " - " + Package.HostClubName + " - R" + Package.Revision;
            }
        }
        private sealed class W2007CampaignChoice
        {
            public InvitationCampaignRecord Campaign;
            public W2007CampaignChoice(InvitationCampaignRecord campaign) { Campaign = campaign; }
            public override string ToString()
            {
                // A null campaign shows as empty text.
                return Campaign == null ? "" : Campaign.ToString();
            }
        }
    }
}
