/*
 * Animates one double between two endpoints over a fixed number of integer frames and exposes the
 * in-between value through several easing curves. The element registers with the AnimationTimer on
 * construction. Each OnTick(sender, e) call moves CurrentFrame one step in Direction, raising Tick
 * and then Finished when the end is reached. TransitionTo chooses between jumping, reversing in
 * place and starting a new run from the current value, and each change of state calls the timer's
 * UpdateRunning. UnlinkEvents, which Dispose also runs, clears all subscribers and removes the
 * element from the timer.
 */
using System;
using System.Windows;
using RenvaVex.Common;

namespace RenvaVex.Common.Skinning
{
    public class AnimationElement : IDisposable
    {
        AnimationTimer Timer = null;
        /// <summary>
        /// Set by Reset, then cleared again at the end of the constructor, so the first
        /// TransitionTo after construction jumps straight to its value instead of animating from
        /// DefaultValue.
        /// </summary>
        bool PerformedInitalReset = false;
        /// <summary>
        /// Time of the last advanced frame in DateTime ticks; set back to 0 when a run finishes or
        /// a transition completes without animating.
        /// </summary>
        public long TicksLastFrame = 0;
        public AnimationElement(AnimationTimer Timer, double DefaultValue, int Frames)
        {
            this.Timer = Timer;
            this.Timer.AddAnimation(this);

            // SetFrames leaves CurrentFrame at LastFrame, so with Direction 1 the element starts
            // out inactive.
            this.SetFrames(Frames);
            this.Reset(DefaultValue);
            PerformedInitalReset = false;
        }

        /// <summary>
        /// Afterwards Reset and TransitionTo still change state, but no events are raised.
        /// </summary>
        public void UnlinkEvents()
        {
            Started = null;
            Finished = null;
            Tick = null;
            if (Timer != null) Timer.RemoveAnimation(this);
        }

        public void Dispose()
        {
            this.UnlinkEvents();
        }

        /// <summary>
        /// When From equals To, the progress properties return 0, or ProgressCurvedDouble is
        /// multiplied by zero, so every Value form equals From. Example: with From 0 and To 100, a
        /// quarter of the way through, ValueNoCurve is 25 and Value is about 14.6 on the cosine
        /// curve.
        /// </summary>
        public double Value { get { return From + (To - From) * ProgressCurved; } }
        public double ValueSinWave { get { return From + (To - From) * ProgressSinWave; } }
        public double ValueDoubleCurve { get { return From + (To - From) * ProgressCurvedDouble; } }
        public double ValueNoCurve { get { return From + (To - From) * Progress; } }
        public double MinValue { get { return Math.Min(From, To); } }
        public double MaxValue { get { return Math.Max(From, To); } }
        /// <summary>
        /// Example: From 100, To 50 and Progress 0.2 give ValueNoCurve 90, MinValue 50 and a range
        /// of 50, so the result is 0.8. Equal endpoints give 0.
        /// </summary>
        public double PercentOfMinToMax
        {
            get
            {
                double Range = MaxValue - MinValue;
                if (Range == 0) return 0;
                return (ValueNoCurve - MinValue) / Range;
            }
        }

        /// <summary>
        /// Forward runs count CurrentFrame up to LastFrame, and backward runs count it down to 0.
        /// </summary>
        public bool Active
        {
            get
            {
                if (Direction < 0) return CurrentFrame > 0;
                else return CurrentFrame < LastFrame;
            }
        }
        /// <summary>
        /// True while the element sits on the frame its direction starts from: 0 going forward,
        /// LastFrame going backward.
        /// </summary>
        public bool FirstFrame
        {
            get
            {
                if (Direction < 0) return CurrentFrame == LastFrame;
                else return CurrentFrame == 0;
            }
        }
        public void Reset()
        {
            Reset(To);
        }

        /// <summary>
        /// Jumps with no animation. Both endpoints collapse to Value, the frame moves to the
        /// forward end so Active becomes false, and Started, Tick and Finished fire in that order.
        /// </summary>
        public void Reset(double Value)
        {
            From = Value;
            To = Value;
            Direction = 1;
            CurrentFrame = LastFrame;
            PerformedInitalReset = true;
            if (Started != null) Started(this, new EventArgs());
            if (Tick != null) Tick(this, new EventArgs());
            if (Finished != null) Finished(this, new EventArgs());

            if (Timer != null) Timer.UpdateRunning();
        }

        /// <summary>
        /// Before the first Reset the value is applied at once. After it, -2 is passed to mean that
        /// no direction is required.
        /// </summary>
        public void TransitionTo(double NewValue)
        {
            if (!PerformedInitalReset)
            {
                Reset(NewValue);
            }
            else
            {
                TransitionTo(NewValue, -2);
                if (Timer != null) Timer.UpdateRunning();
            }
        }
        /// <summary>
        /// An ExpectedDirection of 1 or -1 forces the run to end up moving that way. -2 leaves the
        /// direction free.
        /// </summary>
        public void TransitionTo(double NewValue, int ExpectedDirection)
        {
            if (!PerformedInitalReset)
            {
                this.Reset(NewValue);
                return;
            }
            // Already resting at NewValue: only an inactive element raises the completion events
            // again, and a running one is left as it is.
            if (NewValue == From && NewValue == To)
            {
                if (!this.Active)
                {
                    if (Started != null) Started(this, new EventArgs());
                    if (Tick != null) Tick(this, new EventArgs());
                    if (Finished != null) Finished(this, new EventArgs());
                    TicksLastFrame = 0;
                    if (Timer != null) Timer.UpdateRunning();
                }
                return;
            }
            // Already heading to NewValue, so nothing changes.
            if (NewValue == To && Direction == 1)
                return;

            if (NewValue == From && Direction == -1)
                return;

            if (NewValue == From || NewValue == To)
            {
                if (NewValue == To && Direction == 1)
                    return;
                if (NewValue == From && Direction == -1)
                    return;
                // Still on the starting frame, the earlier returns leave only the endpoint already
                // shown: From when going forward, To when going backward. The element is therefore
                // finished there at once instead of running a full reversal.
                if (FirstFrame)
                {
                    if (NewValue == To)
                    {
                        Direction = 1;
                        CurrentFrame = LastFrame;
                    }
                    else
                    {
                        Direction = -1;
                        CurrentFrame = 0;
                    }
                    if (Finished != null) Finished(this, new EventArgs());
                    TicksLastFrame = 0;
                    if (Timer != null) Timer.UpdateRunning();
                    return;
                }

                // Mid-run reversal keeps CurrentFrame, so the value turns around from where it is.
                if (NewValue == To)
                    Direction = 1;
                else
                    Direction = -1;
            }
            else
            {
                // A new endpoint restarts the run from the current eased value, so replacing a
                // transition midway causes no jump.
                Direction = 1;
                From = Value;
                To = NewValue;
                CurrentFrame = 0;
            }

            // Mirrors the run so the requested direction is used. Example: with LastFrame 10,
            // frame 3 going forward with expected -1 becomes frame 7 going backward, with From and
            // To swapped. Because the cosine curve is symmetric, the shown value stays the same
            // and the run still ends on NewValue.
            if (ExpectedDirection != -2)
            {
                if (Direction != ExpectedDirection)
                {
                    Direction = ExpectedDirection;
                    Swap(ref _From, ref _To);
                    CurrentFrame = LastFrame - CurrentFrame;
                }
            }

            if (Started != null) Started(this, new EventArgs());
            if (Timer != null) Timer.UpdateRunning();
        }

        public void SetFrames(int TotalFrames)
        {
            SetFrames(TotalFrames, 0, TotalFrames);
        }
        /// <summary>
        /// The percentages are fractions of TotalFrames that bound the slice the easing runs over.
        /// Example: 10 frames with 0.5 and 1.0 give FrameLowRange 5 and FrameHighRange 10, so
        /// frames 0 to 5 show the start value and frames 5 to 10 carry the whole change.
        /// </summary>
        public void SetFrames(int TotalFrames, double StorylinePercentStart, double StorylinePercentEnd)
        {
            this.LastFrame = TotalFrames;
            this.CurrentFrame = LastFrame;
            this.FrameLowRange = (int)(TotalFrames * StorylinePercentStart);
            this.FrameHighRange = (int)(TotalFrames * StorylinePercentEnd);
        }
        public void SetFrames(int TotalFrames, int FrameFirstInStoryline, int FrameLastInStoryline)
        {
            this.LastFrame = TotalFrames;
            this.CurrentFrame = LastFrame;
            this.FrameLowRange = FrameFirstInStoryline;
            this.FrameHighRange = FrameLastInStoryline;
        }

        public event EventHandler Tick;
        public event EventHandler Started;
        public event EventHandler Finished;
        /// <summary>
        /// Once the end is reached, Finished fires once. Later calls return at the first check
        /// until a new transition makes the element active again.
        /// </summary>
        public void OnTick(object sender, EventArgs e)
        {
            if (!this.Active) return;
            CurrentFrame += Direction;
            TicksLastFrame = DateTime.Now.Ticks;
            if (Tick != null) Tick(this, e);
            if (!this.Active)
            {
                if (Finished != null) Finished(this, new EventArgs());
                TicksLastFrame = 0;
            }
        }

        /// <summary>
        /// Raises Tick without moving a frame, so listeners can redraw with the current value.
        /// </summary>
        public void OnTick()
        {
            if (Tick != null) Tick(this, new EventArgs());
        }
        double _From = 0;
        double _To = 0;
        private double From { get { return _From; } set { _From = value; } }
        private double To { get { return _To; } set { _To = value; } }

        public double Target
        {
            get
            {
                if (Direction == -1) return From;
                else return To;
            }
        }

        public int Frames { get { return LastFrame; } }

        int Direction = 1;
        int LastFrame = 1;
        int FrameHighRange = 1;
        int CurrentFrame = 1;
        int FrameLowRange = 0;

        private int LastFrameEffective
        {
            get
            {
                return Math.Min(FrameHighRange, FrameHighRange - FrameLowRange);
            }
        }
        /// <summary>
        /// Frames elapsed inside the slice, clamped to 0 before it and to its length after it.
        /// </summary>
        private int CurrentFrameEffective
        {
            get
            {
                return Math.Min(LastFrameEffective, Math.Max(CurrentFrame - FrameLowRange, 0));
            }
        }
        /// <summary>
        /// Cosine ease-in-out: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with zero slope at both ends.
        /// </summary>
        public static double SmoothCurve(double d)
        {
            return .5 - .5 * Math.Cos(Math.PI * d);
        }
        /// <summary>
        /// Maps 0 and 1 to 0.5, and 0.5 to 0. ValueSinWave therefore starts and ends at the
        /// midpoint of From and To and reaches From halfway.
        /// </summary>
        public static double SmoothSinWave(double d)
        {
            return .5 - .5 * Math.Sin(Math.PI * d);
        }
        public double Progress
        {
            get
            {
                if (From == To) return 0;
                return (double)CurrentFrameEffective / (double)LastFrameEffective;
            }
        }
        public double ProgressCurved
        {
            get
            {
                if (From == To) return 0;
                return SmoothCurve((double)CurrentFrameEffective / (double)LastFrameEffective);
            }
        }

        public double ProgressSinWave
        {
            get
            {
                if (From == To) return 0;
                return SmoothSinWave((double)CurrentFrameEffective / (double)LastFrameEffective);
            }
        }

        public double ProgressCurvedDouble
        {
            get
            {
                return SmoothCurve(SmoothCurve((double)CurrentFrameEffective / (double)LastFrameEffective));
            }
        }

        void Swap(ref double a, ref double b)
        {
            double tmp = a;
            a = b;
            b = tmp;
        }
    }
}
