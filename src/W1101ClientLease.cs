/*
 * Decides locally whether a verified authorization may still be used, allowing one hour of use
 * from the last verified connection, measured on a tick clock. MarkVerifiedConnection sets that
 * reference time and clears revocation, MarkDisconnected only drops the connected flag, and Revoke
 * blocks all access until the next verified connection.
 */
using System;
using System.Diagnostics;

namespace ZenneRia
{
    // Local client-lease model. A temporary loss may use the verified
    // authorization for one hour. Revocation is immediate and cannot be overridden by the timer.
    internal sealed class W1101ClientLease
    {
        private readonly Func<long> readClock;
        private readonly long frequency;
        private long lastVerified;
        private bool everVerified;
        private bool connected;
        private bool revoked;

        internal W1101ClientLease() : this(() => Stopwatch.GetTimestamp(), Stopwatch.Frequency) { }

        /// <summary>
        /// Accepts any tick source together with its ticks per second; a null source or a rate of
        /// zero or less throws ArgumentException.
        /// </summary>
        internal W1101ClientLease(Func<long> clock, long ticksPerSecond)
        {
            if (clock == null || ticksPerSecond <= 0)
            {
                throw new ArgumentException("Ungültige Netzwerkzeitquelle.");
            }
            readClock = clock;
            frequency = ticksPerSecond;
        }

        internal bool Revoked { get { return revoked; } }
        internal bool WritesAllowed { get { return connected && !revoked; } }
        internal bool AuthorizationAvailable { get { return !revoked && everVerified && (connected || GraceRemaining > TimeSpan.Zero); } }
        internal TimeSpan GraceRemaining
        {
            get
            {
                if (!everVerified || revoked)
                {
                    return TimeSpan.Zero;
                }
                if (connected)
                {
                    return TimeSpan.FromHours(1);
                }
                // Seconds are counted from the last MarkVerifiedConnection, not from the
                // disconnect, and are clamped at zero if the clock reads earlier. With 1000 ticks
                // per second and 900000 ticks elapsed, this gives 900 seconds, leaving 2700
                // seconds.
                decimal elapsed = Math.Max(0, ((decimal)readClock() - (decimal)lastVerified) / (decimal)frequency);
                return TimeSpan.FromSeconds((double)Math.Max(0, (decimal)TimeSpan.FromHours(1).TotalSeconds - elapsed));
            }
        }

        internal void MarkVerifiedConnection()
        {
            lastVerified = readClock();
            everVerified = true;
            connected = true;
            revoked = false;
        }

        internal void MarkDisconnected()
        {
            connected = false;
        }

        internal void Revoke()
        {
            revoked = true;
            connected = false;
        }
    }
}
