using System;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixtera.View
{
    // Poses a captain figure: either by sampling three clips onto a rig or
    // by playing three states on an Animator.
    public sealed class CaptainActor : MonoBehaviour
    {
        GameObject sampleOn;
        AnimationClip[] clips;
        Animator anim;
        string[] states;
        float offset;

        // A humanoid captain posed by sampling its idle, walk and attack
        // clips; a missing walk or attack falls back to idle.
        public void Unit(GameObject on, AnimationClip idle, AnimationClip walk, AnimationClip attack)
        {
            sampleOn = on;
            // A missing walk or attack clip uses idle, so every pose has a clip.
            clips = new[] { idle, walk ? walk : idle, attack ? attack : idle };
            // A random start of up to 5 seconds into the loop keeps pieces out of step.
            offset = UnityEngine.Random.value * 5f;   // pieces must not march as one
        }

        // The named hero's own rig: looping idle and walk states and one
        // attack, all played on one Animator.
        static readonly float[] HeroLoop = { 2f, 1f, 1f };   // Idle/Walk cycle lengths; Attack is the caller's

        public void Hero(Animator animator, string attack)
        {
            anim = animator;
            states = new[] { "Idle_A", "Walking_A", attack };
            offset = UnityEngine.Random.value * 5f;
        }

        public enum Pose { Idle, Walk, Attack, Marching = Walk, Attacking = Attack }

        // phase is 0..1 through an attack
        public void Show(Pose pose, float phase = 0)
        {
            int p = (int)pose;
            if (anim != null)
            {
                float at = pose == Pose.Attack ? Mathf.Clamp01(phase)
                    : Mathf.Repeat((Time.time + offset) / HeroLoop[p], 1f);
                anim.Play(states[p], 0, at);
                // Without this the Animator shows the new state only on its next update.
                anim.Update(0f);   // settle the new pose this same frame
                return;
            }
            var clip = clips != null ? clips[p] : null;
            if (clip == null || sampleOn == null) return;
            float t = pose == Pose.Attack ? Mathf.Clamp01(phase) * clip.length
                : Mathf.Repeat(Time.time + offset, Mathf.Max(.05f, clip.length));
            clip.SampleAnimation(sampleOn, t);
        }
    }
}
