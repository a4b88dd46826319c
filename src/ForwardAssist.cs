/*
 * Plays an optional sound when poked and drives a 0-to-1 animation value toward 1 for ResetDelay
 * seconds, then back toward 0. Each frame, Update blends TargetTransform's local position and
 * Euler rotation between the start and end values by that amount.
 */
using FistVR;
using UnityEngine;

public class ForwardAssist : FVRInteractiveObject
{
    [Header("Animation Settings")]
    public Transform TargetTransform;
    public Vector3 StartPosition;
    public Vector3 EndPosition;
    public Vector3 StartRotation;
    public Vector3 EndRotation;

    [Header("Audio Settings")]
    public AudioEvent PokeAudioEvent;

    public float MoveSpeed = 10;
    public float ResetDelay = 0.2f;
    public FVRPooledAudioType AudioType = FVRPooledAudioType.Generic;

    private float m_animFloat = 0f;
    private bool m_isPoked = false;
    private float m_resetTimer = 0f;

    protected void Awake()
    {
        base.Awake();
        if (TargetTransform == null) TargetTransform = transform;
        // A zero start position or rotation is treated as unset and replaced by the transform's
        // current local pose.
        if (StartPosition == Vector3.zero) StartPosition = TargetTransform.localPosition;
        if (StartRotation == Vector3.zero) StartRotation = TargetTransform.localEulerAngles;
    }

    public override void Poke(FVRViveHand hand)
    {
        if (PokeAudioEvent != null)
        {
            SM.PlayCoreSound(AudioType, PokeAudioEvent, transform.position);
        }

        m_isPoked = true;
        // Poking again restarts the hold time, and the animation continues from wherever it
        // currently is.
        m_resetTimer = ResetDelay;
    }

    private void Update()
    {
        if (m_isPoked)
        {
            // With MoveSpeed 10 the value climbs from 0 to 1 in 0.1 s, so a ResetDelay of 0.2
            // holds it at 1 for about 0.1 s before it returns.
            m_animFloat = Mathf.MoveTowards(m_animFloat, 1f, Time.deltaTime * MoveSpeed);
            m_resetTimer -= Time.deltaTime;

            if (m_resetTimer <= 0f)
            {
                m_isPoked = false;
            }
        }
        else
        {
            m_animFloat = Mathf.MoveTowards(m_animFloat, 0f, Time.deltaTime * MoveSpeed);
        }

        if (TargetTransform != null)
        {
            TargetTransform.localPosition = Vector3.Lerp(StartPosition, EndPosition, m_animFloat);
            // Each Euler component is blended on its own, so going from 350 to 10 sweeps through
            // 180 rather than turning 20 degrees.
            TargetTransform.localEulerAngles = Vector3.Lerp(StartRotation, EndRotation, m_animFloat);
        }
    }
}
