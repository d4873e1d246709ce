// Stand-in for the engine's tweens, easers and coroutines, stepped by Engine.DeltaTime.
using System;
using System.Collections;

namespace Monocle
{
    public static class Ease
    {
        public delegate float Easer(float t);

        public static readonly Easer Linear = t => t;
        public static readonly Easer SineIn = t => 1f - (float)Math.Cos(t * Math.PI / 2);
        public static readonly Easer SineOut = t => (float)Math.Sin(t * Math.PI / 2);
        public static readonly Easer SineInOut = t => (1f - (float)Math.Cos(t * Math.PI)) / 2;
        public static readonly Easer QuadIn = t => t * t;
        public static readonly Easer QuadOut = Invert(QuadIn);
        public static readonly Easer CubeIn = t => t * t * t;
        public static readonly Easer CubeOut = Invert(CubeIn);

        public static Easer Invert(Easer easer)
        {
            return t => 1f - easer(t);
        }
    }

    public class Tween : Component
    {
        public enum TweenMode { Oneshot }

        public Action<Tween> OnUpdate;
        public Action<Tween> OnComplete;
        public float Eased;
        private readonly Ease.Easer easer;
        private readonly float duration;
        private float elapsed;

        private Tween(Ease.Easer easer, float duration) : base(false, false)
        {
            this.easer = easer;
            this.duration = duration;
        }

        public static Tween Create(TweenMode mode, Ease.Easer easer, float duration, bool start = false)
        {
            return new Tween(easer, duration) { Active = start };
        }

        public void Stop()
        {
            Active = false;
        }

        public override void Update()
        {
            float percent = Math.Min(1f, (elapsed += Engine.DeltaTime) / duration);
            Eased = easer(percent);
            OnUpdate?.Invoke(this);
            if (percent >= 1f)
            {
                Stop();
                OnComplete?.Invoke(this);
                Entity.Remove(this);
            }
        }
    }

    /// <summary>Steps its enumerator once a frame: null waits a frame, a float that many seconds.</summary>
    public class Coroutine : Component
    {
        private readonly IEnumerator enumerator;
        private float wait;

        public Coroutine(IEnumerator enumerator) : base(true, false)
        {
            this.enumerator = enumerator;
        }

        public override void Update()
        {
            if ((wait -= Engine.DeltaTime) > 0)
            {
                return;
            }
            // A yielded IEnumerator is only a one-frame wait in this stub, and a finished
            // coroutine stays on its entity; the engine runs a yielded enumerator to its end first
            // and by default removes the finished coroutine.
            if (!enumerator.MoveNext())
            {
                Active = false;
            }
            else if (enumerator.Current is float seconds)
            {
                wait = seconds;
            }
        }
    }
}
