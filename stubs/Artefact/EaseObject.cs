// Stand-in for the Artefact animation library: one running ease, timed by a WPF animation clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;

namespace Artefact.Animation
{
    public class EaseObject
    {
        private readonly PercentHandler transition;
        private readonly double time;
        private readonly double delay;
        private AnimationClock clock;
        private bool started;
        private bool completed;
        private bool stopped;
        private EaseObjectHandler complete;
        private EaseObjectHandler update;
        private EaseObjectHandler stop;

        internal EaseObject(object target, IEnumerable<EaseProperty> properties, double time, PercentHandler transition, double delay)
        {
            Target = target;
            Properties = properties.ToList();
            this.time = Math.Max(0, time);
            this.delay = Math.Max(0, delay);
            this.transition = transition ?? AnimationTransitions.Linear;
        }

        public object Target { get; }

        public IList<EaseProperty> Properties { get; }

        /// <summary>Runs the handler when the ease finishes; at once if it has finished already.</summary>
        public EaseObject OnComplete(EaseObjectHandler handler)
        {
            if (completed)
            {
                handler?.Invoke(this, 1);
            }
            else
            {
                complete += handler;
            }
            return this;
        }

        public EaseObject OnUpdate(EaseObjectHandler handler)
        {
            update += handler;
            return this;
        }

        /// <summary>Runs the handler when the ease is stopped before it finishes.</summary>
        public EaseObject OnStopped(EaseObjectHandler handler)
        {
            stop += handler;
            return this;
        }

        public void Stop()
        {
            if (completed || stopped)
            {
                return;
            }
            stopped = true;
            DetachClock();
            ArtefactAnimator.Remove(this);
            stop?.Invoke(this, 0);
        }

        internal bool Eases(object target, object property)
        {
            return ReferenceEquals(Target, target) && (property == null || Properties.Any(p => Equals(p.Property, property)));
        }

        internal void Start()
        {
            if (time == 0 && delay == 0)
            {
                Apply(1);
                Complete();
                return;
            }
            var timeline = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(time)))
            {
                BeginTime = TimeSpan.FromSeconds(delay),
            };
            clock = timeline.CreateClock();
            clock.CurrentTimeInvalidated += OnClockTick;
            clock.Completed += OnClockCompleted;
        }

        private void OnClockTick(object sender, EventArgs e)
        {
            if (clock?.CurrentProgress is double progress && !completed && !stopped)
            {
                Apply(transition(progress));
            }
        }

        private void OnClockCompleted(object sender, EventArgs e)
        {
            if (completed || stopped)
            {
                return;
            }
            DetachClock();
            Apply(transition(1));
            Complete();
        }

        private void Apply(double percent)
        {
            if (!started)
            {
                started = true;
                foreach (var property in Properties)
                {
                    property.ValueStart = property.GetterSetter.Getter(Target, property);
                    if (property.ValueStart is IConvertible && property.ValueEnd is IConvertible && property.ValueStart.GetType() != property.ValueEnd.GetType())
                    {
                        property.ValueEnd = Convert.ChangeType(property.ValueEnd, property.ValueStart.GetType());
                    }
                }
            }
            foreach (var property in Properties)
            {
                property.GetterSetter.Setter(Target, property, percent);
            }
            update?.Invoke(this, percent);
        }

        private void Complete()
        {
            completed = true;
            ArtefactAnimator.Remove(this);
            complete?.Invoke(this, 1);
        }

        private void DetachClock()
        {
            if (clock == null)
            {
                return;
            }
            clock.CurrentTimeInvalidated -= OnClockTick;
            clock.Completed -= OnClockCompleted;
            clock.Controller?.Stop();
            clock = null;
        }
    }
}
