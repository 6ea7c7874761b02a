/*
 * Tilts a character's head look-at target up or down by a set pitch offset during Unity's IK pass.
 * Each pass reads the look direction, head transform and weights from m_event through HeadPitch's
 * static accessors. The first exception is logged once, and later ones are ignored.
 */
using System;
using UnityEngine;

namespace VanillaFix
{
    public sealed class HeadPitchLook : MonoBehaviour
    {
        internal Component m_event;
        private Animator m_animator;
        private bool m_reported;

        private void Awake()
        {
            m_animator = GetComponent<Animator>();
        }

        private void OnAnimatorIK(int layerIndex)
        {
            if (m_event == null || m_animator == null || HeadPitch.s_offset == null) return;
            float offset = HeadPitch.s_offset.Value;
            if (offset == 0f) return;
            try
            {
                object ev = m_event;
                if (!HeadPitch.s_headRotation(ev)) return;
                Transform head = HeadPitch.s_head(ev);
                if (head == null) return;
                Vector3 dir = HeadPitch.s_headLookDir(ev);
                if (dir == Vector3.zero) return;
                float flat = Mathf.Sqrt(dir.x * dir.x + dir.z * dir.z);
                // A nearly vertical look direction has no horizontal heading to rebuild the tilted
                // direction from.
                if (flat < 1e-4f) return;
                float weight = HeadPitch.s_lookWeight(ev) * HeadPitch.s_headLookWeight(ev);
                // The offset is divided by the combined look weight, with a floor of 0.1. For
                // example, a weight of 0.5 and an offset of 10 add 20 degrees, and the most an
                // offset can be scaled up is tenfold.
                float angle = Mathf.Atan2(dir.y, flat) * Mathf.Rad2Deg + offset / Mathf.Max(weight, 0.1f);
                if (angle > 85f) angle = 85f;
                else if (angle < -85f) angle = -85f;
                float rad = angle * Mathf.Deg2Rad;
                // Scaling x and z by cos(angle)/flat gives a horizontal length of cos(angle) and a
                // height of sin(angle), which is a unit direction with the new pitch.
                float scale = Mathf.Cos(rad) / flat;
                m_animator.SetLookAtPosition(head.position + new Vector3(dir.x * scale, Mathf.Sin(rad), dir.z * scale) * 10f);
            }
            catch (Exception e)
            {
                if (!m_reported)
                {
                    m_reported = true;
                    Plugin.Log.LogWarning("Head Pitch: " + e);
                }
            }
        }
    }
}
