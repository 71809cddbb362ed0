using System;

namespace WindowRecess
{
    // The play on one stage: every actor's pose at any moment, through the
    // four scenes in turn, and the ways home.
    public sealed class Choreo
    {
        // Each scene's length, and the glide into it from the one before.
        const double SceneLength = 8, Glide = 2;
        // A freeze has everyone home by then.
        const double FreezeLength = 0.20;

        readonly StageInfo info;
        readonly Body[] bodies;
        readonly double phase; // where the round scenes start
        readonly int turn;     // which way they go round

        public Choreo(StageInfo info, Body[] bodies, int seed)
        {
            this.info = info;
            this.bodies = bodies;
            var rng = new Random(seed);
            phase = rng.NextDouble() * 2 * Math.PI;
            turn = rng.Next(2) == 0 ? 1 : -1;
        }

        // The walk home takes Walk; for the rest of LeaveLength they stand still at home, so
        // that the stage comes down on the desktop as it was.
        const double Walk = 2.0;
        public double LeaveLength { get { return Walk + 0.5; } }

        // Nothing moves before the play's first move.
        public static double Warp(double seconds) { return Math.Max(0, seconds - PlaySession.FirstMove); }

        public Scene SceneAt(double t) { return (Scene)((int)(t / SceneLength) % 4); }

        public Pose[] At(double t)
        {
            int k = (int)(t / SceneLength);
            double into = t - k * SceneLength;
            var poses = new Pose[bodies.Length];
            for (int i = 0; i < poses.Length; i++)
            {
                poses[i] = Place((Scene)(k % 4), i, t);
                // Glides in from where the scene before would have them now; the first from home,
                // so that at 0 the stage looks just like the desktop.
                if (into < Glide)
                    poses[i] = Pose.Lerp(k == 0 ? bodies[i].Home : Place((Scene)((k + 3) % 4), i, t), poses[i], Ease(into / Glide));
            }
            return poses;
        }

        // Body i's pose in a scene at time t, inside the stage.
        Pose Place(Scene scene, int i, double t)
        {
            double w = info.W, h = info.H, u = info.Unit, least = Math.Min(w, h), a, s, x, y;
            int n = Math.Max(1, bodies.Length);
            var b = bodies[i];
            switch (scene)
            {
                case Scene.Meeting:
                    // Round a table in the middle, a little smaller, nodding as they talk.
                    s = Fit(b, least * Math.Min(0.45, 1.6 / n), 0.7);
                    a = phase + 2 * Math.PI * i / n;
                    x = w / 2 + Math.Cos(a) * w * 0.28;
                    y = h / 2 + Math.Sin(a) * h * 0.28 + Math.Sin(t * 3 + i) * 6 * u;
                    break;
                case Scene.LineDance:
                    // In a row, all stepping to the side and hopping together.
                    s = Fit(b, Math.Min(w / n, h / 2) * 0.9, 0.7);
                    x = w * (i + 0.5) / n + Math.Sin(t * Math.PI) * 30 * u;
                    y = h / 2 - Math.Abs(Math.Sin(t * Math.PI * 2)) * 12 * u;
                    break;
                case Scene.Train:
                    // One close behind the other round a loop.
                    s = Fit(b, least * 0.22, 0.5);
                    a = phase + turn * (t * 0.6 - i * Math.Min(0.6, 2 * Math.PI / n));
                    x = w / 2 + Math.Cos(a) * w * 0.36;
                    y = h / 2 + Math.Sin(a) * h * 0.34 + Math.Sin(t * 8 + i) * 3 * u;
                    break;
                default:
                    // Evenly round a circle, turning the other way, breathing in and out.
                    s = Fit(b, least * Math.Min(0.3, 1.8 / n), 0.6) * (1 + 0.05 * Math.Sin(t * 2));
                    a = phase - turn * t * 0.4 + 2 * Math.PI * i / n;
                    x = w / 2 + Math.Cos(a) * least * 0.3;
                    y = h / 2 + Math.Sin(a) * least * 0.3;
                    break;
            }
            return new Pose(Within(x, b.W * s, w), Within(y, b.H * s, h), s, s);
        }

        // The scale that fits a body into a cell, and never above most.
        static double Fit(Body b, double cell, double most) { return Math.Min(most, cell / Math.Max(b.W, b.H)); }

        // A centre that keeps a size inside a length; the middle when it does not fit.
        static double Within(double c, double size, double length)
        {
            return size >= length ? length / 2 : Math.Max(size / 2, Math.Min(length - size / 2, c));
        }

        internal static double Ease(double k) { return k * k * (3 - 2 * k); }

        // The walk home after a tired play.
        public Pose[] Leave(Pose[] from, double t) { return Toward(from, Ease(Math.Min(1, t / Walk))); }

        // The hurry home when the user comes back: fast at first, home by 0.20 s.
        public Pose[] Freeze(Pose[] from, double t)
        {
            double k = 1 - Math.Min(1, t / FreezeLength);
            return Toward(from, 1 - k * k * k);
        }

        Pose[] Toward(Pose[] from, double k)
        {
            var poses = new Pose[bodies.Length];
            for (int i = 0; i < poses.Length; i++)
                poses[i] = k >= 1 ? bodies[i].Home : Pose.Lerp(from[i], bodies[i].Home, k);
            return poses;
        }
    }
}
