using System;
using System.Collections.Generic;

namespace WindowRecess
{
    // The one window that gives the play away, and how.
    public sealed class EvidencePlan
    {
        public int Actor;
        public EvidenceKind Kind;
        public double Angle, Dx, Dy; // a tilt's degrees; an offside's offset in pixels
    }

    public static class Evidence
    {
        // Every window is home by then; the evidence shows after it.
        const double Land = 0.20;
        // Below this share of it seen, an actor is no good witness.
        const double WellSeen = 0.5;

        public static EvidencePlan Pick(Body[] bodies, List<double> shares, List<bool> clears, StageInfo info,
            Random rng, EvidenceKind? kind)
        {
            var plan = new EvidencePlan { Kind = kind ?? (EvidenceKind)rng.Next(4) };
            // A tilt's picture is drawn topmost, so a tilt goes to an actor with nothing over it.
            bool clear = plan.Kind == EvidenceKind.Tilt;
            var good = new List<int>();
            int best = 0;
            for (int i = 0; i < bodies.Length; i++)
            {
                if (shares[i] >= WellSeen && (!clear || clears[i])) good.Add(i);
                if (shares[i] > shares[best]) best = i;
            }
            plan.Actor = good.Count > 0 ? good[rng.Next(good.Count)] : best;
            if (kind == null && clear && !clears[plan.Actor]) plan.Kind = (EvidenceKind)(1 + rng.Next(3));
            plan.Angle = Math.Round((rng.Next(2) == 0 ? -1 : 1) * (2 + rng.NextDouble() * 3), 1);
            plan.Dx = (rng.NextDouble() * 2 - 1) * 24 * info.Unit;
            plan.Dy = (rng.NextDouble() * 2 - 1) * 12 * info.Unit;
            return plan;
        }

        // Fits the plan to where the actor stood when the user came back.
        public static void Settle(EvidencePlan plan, Body body, Pose home, double unit)
        {
            double dx = home.X - body.HomeX, dy = home.Y - body.HomeY, far = Math.Sqrt(dx * dx + dy * dy);
            // Already home, nothing would look late: it twitches instead.
            if (plan.Kind == EvidenceKind.Late && far < 1 && Math.Abs(home.Sx - 1) < 0.01) plan.Kind = EvidenceKind.Twitch;
            if (far < 1) return;
            // An offside actor stops short on the side it came from.
            double off = Math.Sqrt(plan.Dx * plan.Dx + plan.Dy * plan.Dy);
            if (plan.Kind == EvidenceKind.Offside) { plan.Dx = dx / far * off; plan.Dy = dy / far * off; }
            // A tilt leans the way it was going: home, from where it stood.
            if (plan.Kind == EvidenceKind.Tilt) plan.Angle = Math.Abs(plan.Angle) * (dx > 0 ? -1 : 1);
        }

        // The actor's pose t seconds into the freeze, from its pose at the freeze (home).
        public static Pose PoseAt(EvidencePlan plan, Body body, Pose home, double t, double unit)
        {
            double end = Length(plan.Kind), k;
            switch (plan.Kind)
            {
                case EvidenceKind.Offside:
                    // Home but off by (Dx, Dy), and then, late in the freeze, quietly into place.
                    var off = new Pose(body.HomeX + plan.Dx, body.HomeY + plan.Dy, 1, 1);
                    if (t < Land) return Pose.Lerp(home, off, Hurry(t / Land));
                    k = Math.Min(1, Math.Max(0, (t - (end - 0.4)) / 0.3));
                    return k >= 1 ? body.Home : Pose.Lerp(off, body.Home, Choreo.Ease(k));
                case EvidenceKind.Late:
                    // Still on the way when the others are home.
                    k = Math.Min(1, t / (end - 0.1));
                    return k >= 1 ? body.Home : Pose.Lerp(home, body.Home, Choreo.Ease(k));
                case EvidenceKind.Twitch:
                    // Home, then a short shake that dies down.
                    if (t < Land) return Pose.Lerp(home, body.Home, Hurry(t / Land));
                    k = Math.Max(0, 1 - (t - Land) / (end - 0.1 - Land));
                    return new Pose(body.HomeX + Math.Sin((t - Land) * 60) * 4 * unit * k, body.HomeY, 1, 1);
                default:
                    // A tilt is home in time for its picture to take over.
                    return t < Land ? Pose.Lerp(home, body.Home, Hurry(t / Land)) : body.Home;
            }
        }

        static double Hurry(double k) { k = 1 - k; return 1 - k * k * k; }

        // The picture's angle swing seconds after it landed: swinging back and forth less and
        // less, upright by 1.48 s, in tenths of a degree.
        public static double TiltAngle(EvidencePlan plan, double swing)
        {
            if (swing >= 1.48) return 0;
            double fade = 1 - swing / 1.48;
            return Math.Round(plan.Angle * Math.Cos(swing * 2 * Math.PI / 0.7) * fade * fade, 1);
        }

        // How long the freeze lasts for a kind.
        public static double Length(EvidenceKind kind)
        {
            switch (kind)
            {
                case EvidenceKind.Offside: return 1.3;
                case EvidenceKind.Late: return 1.0;
                case EvidenceKind.Twitch: return 0.8;
                default: return Land + 1.48;
            }
        }
    }
}
