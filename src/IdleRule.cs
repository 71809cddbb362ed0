namespace WindowRecess
{
    // When an absence starts a play: once per absence, after the wait, with
    // the gate open. Times are seconds on the tray's clock.
    sealed class IdleRule
    {
        // Play now: 3 s without input are enough, for a minute at most.
        const double PreviewWait = 3, PreviewLapse = 60;

        public double Wait = 300;

        bool armed = true;
        double previewUntil = double.NegativeInfinity;
        double arrivedAt = double.NegativeInfinity;
        double resumeAt = double.NegativeInfinity;

        public bool Previewing(double now) { return now < previewUntil; }

        public void Preview(double now) { previewUntil = now + PreviewLapse; armed = true; }

        public double WaitNow(double now) { return Previewing(now) ? PreviewWait : Wait; }

        // idle counts from the last input; an arrival (wake, unlock, display on) counts as input too.
        public bool ShouldStart(double now, double idle, Gate gate)
        {
            double away = System.Math.Min(idle, now - arrivedAt);
            // The user is here: the next absence may play.
            if (away < WaitNow(now)) { armed = true; return false; }
            return armed && now >= resumeAt && gate == Gate.Open;
        }

        public void Started(double now) { armed = false; previewUntil = double.NegativeInfinity; }

        public void Ended(double now, EndReason reason)
        {
            // The user came back, or the play ran its course: wait for the user to be active again.
            if (reason == EndReason.Input || reason == EndReason.Early || reason == EndReason.Tired) return;
            // The play was cut off by something else: the same absence may play again after a pause.
            armed = true;
            resumeAt = now + System.Math.Min(Wait, 60);
        }

        public void Arrived(double now) { arrivedAt = now; armed = true; }
    }
}
