/*
 * Drives a set of AnimationElement objects from one timer: each tick is passed on to every
 * registered element, and the timer stops once no element reports Active. Elements are added and
 * removed under a lock on the shared list, and every pass over the elements works on a snapshot
 * copy. Callers invoke UpdateRunning after changing an element's state so the timer starts when
 * something becomes active and stops when nothing is. Dispose marks the timer disposed and swaps
 * in an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Windows;

namespace RenvaVex.Common.Skinning
{
    public class AnimationTimer : ThreadBasedTimer
    {
        #region const
        public const bool AllowPriorityChange = false;
        #endregion

        #region variables
        /// <summary>
        /// Shared list, locked on the list instance itself; an element appears at most once because
        /// AddAnimation checks Contains first.
        /// </summary>
        List<AnimationElement> Animations = new List<AnimationElement>();
        private bool _Disposed = false;
        #endregion

        #region constructors and properties
        public AnimationTimer()
            : base()
        {
            // Both constructors hook OnTick to Tick, so each tick of the base timer reaches the
            // registered elements.
            Tick += new EventHandler(OnTick);
        }

        public AnimationTimer(int Interval)
        {
            Tick += new EventHandler(OnTick);

            this.Interval = Interval;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while animations are
        /// added or removed elsewhere, including by the elements themselves during a tick.
        /// </summary>
        private List<AnimationElement> AnimationsCopy
        {
            get
            {
                bool lockedTaken = false;
                List<AnimationElement> DoesNotReallyMatterInCaseAnExceptionOccurs = null;

                try
                {
                    // The ref flag is set only if the lock was actually taken, so the finally
                    // block never exits a monitor it did not enter; the local holds the exact
                    // object locked, so Exit releases that same object.
                    System.Threading.Monitor.Enter(DoesNotReallyMatterInCaseAnExceptionOccurs = Animations, ref lockedTaken);

                    return new List<AnimationElement>(Animations);
                   
                }
                finally
                {
                    if (lockedTaken)
                        System.Threading.Monitor.Exit(DoesNotReallyMatterInCaseAnExceptionOccurs);
                }
                 
            }
        }
        
        public void AddAnimation(AnimationElement Animation)
        {
            bool lockedTaken = false;
            List<AnimationElement> DoesNotReallyMatterInCaseAnExceptionOccurs = null;

            try
            {
                System.Threading.Monitor.Enter(DoesNotReallyMatterInCaseAnExceptionOccurs = Animations, ref lockedTaken);
                   
                // Adding an element already present is ignored.
                if (!Animations.Contains(Animation))
                    Animations.Add(Animation);                  
                
            }
            finally
            {
                if (lockedTaken)
                    System.Threading.Monitor.Exit(DoesNotReallyMatterInCaseAnExceptionOccurs);
            }
         
        }

        public void RemoveAnimation(AnimationElement Animation)
        {
            bool lockedTaken = false;
            List<AnimationElement> DoesNotReallyMatterInCaseAnExceptionOccurs = null;

            try
            {
                System.Threading.Monitor.Enter(DoesNotReallyMatterInCaseAnExceptionOccurs = Animations, ref lockedTaken);
     
                // Removing an element that is not present does nothing.
                if (Animations.Contains(Animation))
                    Animations.Remove(Animation);
            }
            finally
            {
                if (lockedTaken)
                    System.Threading.Monitor.Exit(DoesNotReallyMatterInCaseAnExceptionOccurs);
            }
        }

        public bool AnyActive
        {
            get
            {
                // a disposed timer never reports active animations
                if (_Disposed)
                    return false;

                bool AnyActive = false;

                // ORs Active across a snapshot; an empty list gives false, while elements with
                // Active false, true, false give true.
                foreach (AnimationElement element in AnimationsCopy)
                    AnyActive |= element.Active;

                return AnyActive;
            }
        }

        public bool Disposed
        {
            get { return _Disposed; }
            private set { _Disposed = value; }
        }

        #endregion

        #region Methods

        public override void Dispose()
        {
          
            // Setting the flag first makes AnyActive return false at once, so a later
            // UpdateRunning stops the timer instead of restarting it.
            _Disposed = true;
            Animations = new List<AnimationElement>();
            base.Dispose();
        }

        public void UpdateRunning()
        {
            // Read once so the start and stop checks use the same value.
            bool AnyActive = this.AnyActive;

            // Changes state only on a mismatch: active with the timer stopped starts it, nothing
            // active with it running stops it.
            if (AnyActive && !Enabled)
                Start();
            else if (!AnyActive && Enabled)
                Stop();

            UpdatePriority();
        }
        #endregion


        #region event handler
        private void OnTick(object sender, EventArgs e)
        {          
            // Iterating a copy lets an element remove itself from inside its own OnTick.
            foreach (AnimationElement element in AnimationsCopy)
                element.OnTick(sender, e);
                        
            // Checked after the elements tick, so an animation that finishes on this tick stops
            // the timer right away.
            if(!AnyActive)
                Stop();

            UpdatePriority();  
        }
        #endregion

        #region internal methods
        void UpdatePriority()
        {
        }
        #endregion


    }
}
