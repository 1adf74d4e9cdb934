using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    // Motion over frames. Each tween lives on its target's object, so it stops
    // when the target goes; Kill stops it sooner.
    public sealed class Tween : MonoBehaviour
    {
        sealed class Job
        {
            public float delay, duration, time;
            public Action<float> step;
            public Ease ease;
            public Action done;
            public bool unscaled = true, loop;
        }

        readonly List<Job> jobs = new List<Job>();

        static Job Run(Component target, float duration, Action<float> step, Ease ease = Ease.Linear, float delay = 0f, Action done = null)
        {
            var runner = target.GetComponent<Tween>();
            if (runner == null) runner = target.gameObject.AddComponent<Tween>();
            var job = new Job { duration = duration, step = step, ease = ease, delay = delay, done = done };
            runner.jobs.Add(job);
            return job;
        }

        // Runs step with the eased progress 0..1 over the duration, after the delay.
        public static void To(Component target, float duration, Action<float> step, Ease ease = Ease.Linear, float delay = 0f,
            Action done = null, bool unscaled = true)
        {
            Run(target, duration, step, ease, delay, done).unscaled = unscaled;
        }

        // Stops what runs on the target, where it stands.
        public static void Kill(Component target)
        {
            var runner = target != null ? target.GetComponent<Tween>() : null;
            if (runner != null) runner.jobs.Clear();
        }

        // Grows in from a smaller size with a little overshoot.
        public static void PopIn(RectTransform rt, float duration = 0.38f, float delay = 0f, float from = 0.82f)
        {
            rt.localScale = Vector3.one * from;
            Run(rt, duration, k => rt.localScale = Vector3.one * Mathf.LerpUnclamped(from, 1f, k), Ease.OutBack, delay);
        }

        // Shrinks and fades away, then done.
        public static void PopOut(RectTransform rt, Action done, float duration = 0.16f)
        {
            var group = Group(rt);
            Vector3 scale = rt.localScale;
            float alpha = group.alpha;
            Run(rt, duration, k =>
            {
                rt.localScale = scale * Mathf.Lerp(1f, 0.82f, k);
                group.alpha = Mathf.Lerp(alpha, 0f, k);
            }, Ease.InCubic, 0f, done);
        }

        // To an alpha; fading in, it starts from nothing (hidden through the delay).
        public static void Fade(Component target, float to, float duration, float delay = 0f, Action done = null)
        {
            var group = Group(target);
            float from = to > 0f && group.alpha >= to ? 0f : group.alpha;
            group.alpha = from;
            Run(target, duration, k => group.alpha = Mathf.Lerp(from, to, k), Ease.OutCubic, delay, done);
        }

        // Springs up from a size short by amount.
        public static void Bounce(RectTransform rt, float amount = 0.4f, float delay = 0f)
        {
            Vector3 scale = rt.localScale;
            rt.localScale = scale * (1f - amount);
            Run(rt, 0.5f, k => rt.localScale = scale * Mathf.LerpUnclamped(1f - amount, 1f, k), Ease.OutElastic, delay);
        }

        // Moves in from offset away to where it stands.
        public static void SlideIn(RectTransform rt, Vector2 offset, float duration = 0.35f, float delay = 0f)
        {
            Vector2 home = rt.anchoredPosition;
            rt.anchoredPosition = home + offset;
            Run(rt, duration, k => rt.anchoredPosition = home + offset * (1f - k), Ease.OutCubic, delay);
        }

        // Swells and settles by amount, once.
        public static void Punch(RectTransform rt, float amount, float duration = 0.4f, float delay = 0f)
        {
            Vector3 scale = rt.localScale;
            Run(rt, duration, k => rt.localScale = scale * (1f + amount * Mathf.Sin(k * Mathf.PI) * (1f - k)), Ease.Linear, delay,
                () => rt.localScale = scale);
        }

        // Breathes by amount, one breath a period, for as long as it lives.
        public static void Pulse(RectTransform rt, float amount, float period)
        {
            Vector3 scale = rt.localScale;
            Run(rt, period, k => rt.localScale = scale * (1f + amount * Mathf.Sin(k * 2f * Mathf.PI))).loop = true;
        }

        // The group's alpha swings between low and high, for as long as it lives.
        public static void Glow(CanvasGroup group, float low, float high, float period)
        {
            Run(group, period, k => group.alpha = Mathf.Lerp(low, high, 0.5f - 0.5f * Mathf.Cos(k * 2f * Mathf.PI))).loop = true;
        }

        // A bar's value up (or down) to a point.
        public static void Fill(Slider slider, float to, float duration, float delay = 0f, Action done = null)
        {
            float from = slider.value;
            Run(slider, duration, k => slider.value = Mathf.Lerp(from, to, k), Ease.OutCubic, delay, done);
        }

        // A number counting up from 0, written each step as format says.
        public static void CountUp(TMP_Text text, int to, Func<int, string> format, float duration, float delay = 0f)
        {
            text.text = format(0);
            Run(text, duration, k => text.text = format(Mathf.RoundToInt(to * k)), Ease.OutCubic, delay);
        }

        static CanvasGroup Group(Component target)
        {
            var group = target.GetComponent<CanvasGroup>();
            return group != null ? group : target.gameObject.AddComponent<CanvasGroup>();
        }

        static float Eased(Ease ease, float k)
        {
            switch (ease)
            {
                case Ease.OutCubic: return 1f - (1f - k) * (1f - k) * (1f - k);
                case Ease.InCubic: return k * k * k;
                case Ease.InOutSine: return 0.5f - 0.5f * Mathf.Cos(k * Mathf.PI);
                case Ease.OutBack:
                    const float back = 1.70158f;
                    return 1f + (back + 1f) * Mathf.Pow(k - 1f, 3) + back * Mathf.Pow(k - 1f, 2);
                case Ease.OutElastic:
                    return k <= 0f ? 0f : k >= 1f ? 1f : Mathf.Pow(2f, -10f * k) * Mathf.Sin((k * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
                default: return k;
            }
        }

        void Update()
        {
            foreach (var job in jobs.ToArray())
            {
                if (!jobs.Contains(job)) continue;
                float dt = job.unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                if (job.delay > 0f) { job.delay -= dt; continue; }
                job.time += dt;
                bool over = job.time >= job.duration;
                if (over && job.loop) { job.time %= Mathf.Max(job.duration, 1e-4f); over = false; }
                float k = over || job.duration <= 0f ? 1f : job.time / job.duration;
                try
                {
                    job.step(Eased(job.ease, k));
                    if (!over) continue;
                    jobs.Remove(job);
                    job.done?.Invoke();
                }
                catch (Exception e)
                {
                    jobs.Remove(job);
                    Debug.LogException(e);
                }
            }
        }
    }
}
