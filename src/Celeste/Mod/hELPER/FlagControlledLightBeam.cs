/*
 * Makes a light beam whose strips switch between full and partial length as a cutoff sweeps across
 * its width whenever a session flag changes. The constructor reads settings and places the cutoff
 * at the start of a sweep. Awake records the flag and starts a coroutine that launches a tween on
 * each change. The DrawTexture hook reads the cutoff to pick each strip's length.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.hELPER
{
    [CustomEntity("hELPER/FlagControlledLightBeam")]
    internal class FlagControlledLightBeam : LightBeam
    {
        // LightBeam params
        public int PartialLength;

        // new params
        private readonly string watchedFlag;
        private readonly float easingDuration;
        private Ease.Easer easer;
        private bool flipped;
        private bool reversed;
        private bool previousFlagState;
        private float cutoff;

        public FlagControlledLightBeam(EntityData data, Vector2 offset) : base(data, offset)
        {
            PartialLength = data.Int("partialLength");

            watchedFlag = data.Attr("watchedFlag");
            easingDuration = data.Float("easingDuration");
            // The easing attribute must name a public static field of Ease holding an Easer;
            // otherwise GetField returns null and GetValue throws.
            easer = (Ease.Easer) typeof(Ease).GetField(data.Attr("easing"),
                                                       System.Reflection.BindingFlags.Public | 
                                                       System.Reflection.BindingFlags.Static).GetValue(null);
            flipped = data.Bool("flipped");

            // Start of the sweep: with LightWidth 32 and not flipped, cutoff is -16.
            cutoff = cutoffFromNormalisedValue(0);
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);

            // Taking the flag's current value here keeps a flag already set on load from starting
            // a sweep.
            previousFlagState = SceneAs<Level>().Session.GetFlag(watchedFlag);

            Add(new Coroutine(Listen()));
        }

        /// <summary>
        /// Gives -1 when exactly one of flipped and reversed is set, which mirrors the sweep.
        /// </summary>
        private float direction => (flipped ^ reversed) ? -1 : 1;

        private float cutoffFromNormalisedValue(float t)
            => direction * (t - 0.5f) * LightWidth;

        public static void DrawTextureHook(On.Celeste.LightBeam.orig_DrawTexture orig,
                                            LightBeam self, float offset, 
                                            float width, float length, float alpha)
        {
            if (self is FlagControlledLightBeam fself)
            {
                // With flipped and reversed both false, direction is 1 and a strip gets
                // PartialLength when its left edge, offset minus half its width, lies below
                // cutoff.
                if (((offset - fself.direction * width / 2) < fself.cutoff) == (fself.flipped == fself.reversed))
                    length = fself.PartialLength;
            }

            orig(self, offset, width, length, alpha);
        }

        private IEnumerator<float?> Listen()
        {
            Tween tween = null;

            while (Active)
            {
                while (SceneAs<Level>().Session.GetFlag(watchedFlag) == previousFlagState)
                    yield return null;
                yield return 0.7f; // delay like in celeste

                // Toggles instead of re-reading the flag, so it matches the change seen before the
                // delay.
                previousFlagState = !previousFlagState;

                // kill already running tween
                if (tween != null)
                {
                    // Stopping and removing the old tween keeps two tweens from writing cutoff at
                    // once. One cut short still completes its step, so the next sweep goes back.
                    if (tween.Active)
                        tween.OnComplete(tween);
                    tween.Stop();
                    Remove(tween);
                }

                tween = Tween.Create(Tween.TweenMode.Oneshot, easer, easingDuration, true);

                // As Eased runs from 0 to 1, cutoff moves from -direction times half the width to
                // +direction times half.
                tween.OnUpdate = (Tween t) => { this.cutoff = this.cutoffFromNormalisedValue(t.Eased); };
                tween.OnComplete = (Tween t) => {
                    // we are (at least) 1 step further down the cycle
                    this.easer = Ease.Invert(this.easer);

                    // After a full sweep, negating keeps cutoff at the sweep's end value under the
                    // direction that flipping reversed gives.
                    this.cutoff *= -1;

                    this.reversed = !this.reversed;
                };

                Add(tween);
            }
        }
    }
}
