/*
 * Kicks the listed transforms to a set rotation or offset each time the parent firearm fires, then
 * eases them back to rest. Shots arrive through the scene's ShotFiredEvent, and only those from
 * the firearm found above this object in Start are used. Each part keeps a 0–1 CurrentLerp that a
 * shot raises and Update lowers. ApplyToPart maps that value onto the part's Range on one local
 * axis.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;

public class PartRecoilImpulse : MonoBehaviour
{
    public enum ImpulseMode { Rotation, Translation }
    public enum ImpulseAxis { X, Y, Z }

    [System.Serializable]
    public class RecoilPart
    {
        public Transform Piece;
        public ImpulseMode Mode = ImpulseMode.Rotation;
        public ImpulseAxis Axis = ImpulseAxis.X;
        public Vector2 Range = new Vector2(0f, 45f);
        public float ReturnSpeed = 5f;
        public float ImpulseStrength = 1.0f;
        [System.NonSerialized]
        public float CurrentLerp = 0f;
    }

    [Header("Parts")]
    public List<RecoilPart> Parts = new List<RecoilPart>();

    private FVRFireArm m_firearm;

    private void Awake()
    {
        GM.CurrentSceneSettings.ShotFiredEvent += OnShotFired;
    }

    private void OnDestroy()
    {
        // Skips unsubscribing when the scene settings are already gone.
        if (GM.CurrentSceneSettings != null)
            GM.CurrentSceneSettings.ShotFiredEvent -= OnShotFired;
    }

    private void Start()
    {
        // Get the FVRFireArm
        m_firearm = GetComponentInParent<FVRFireArm>();
        if (m_firearm == null)
            Debug.LogWarning("[PartRecoilImpulse] No FVRFireArm found in parent hierarchy.", this);

        // Init parts at rest
        for (int i = 0; i < Parts.Count; i++)
            ApplyToPart(Parts[i]);
    }

    private void OnShotFired(FVRFireArm firearm)
    {
        if (firearm != m_firearm) return;
        for (int i = 0; i < Parts.Count; i++)
        {
            // Strength is clamped to 0–1, so 1.5 gives 1, which is the full Range.y.
            Parts[i].CurrentLerp = Mathf.Clamp01(Parts[i].ImpulseStrength);
            ApplyToPart(Parts[i]);
        }
    }

    private void Update()
    {
        for (int i = 0; i < Parts.Count; i++)
        {
            RecoilPart part = Parts[i];
            if (part.CurrentLerp > 0f)
            {
                // Falls at ReturnSpeed per second, so with the default of 5 a full kick of 1
                // reaches rest in 0.2 s. Parts already at 0 are not rewritten.
                part.CurrentLerp = Mathf.MoveTowards(part.CurrentLerp, 0f, Time.deltaTime * part.ReturnSpeed);
                ApplyToPart(part);
            }
        }
    }

    private void ApplyToPart(RecoilPart part)
    {
        if (part.Piece == null) return;

        // With the default Range (0, 45), a CurrentLerp of 0.5 gives 22.5.
        float val = Mathf.Lerp(part.Range.x, part.Range.y, part.CurrentLerp);

        if (part.Mode == ImpulseMode.Rotation)
        {
            // Only the chosen axis is overwritten; the other two keep their current values.
            Vector3 euler = part.Piece.localEulerAngles;
            if (part.Axis == ImpulseAxis.X) euler.x = val;
            else if (part.Axis == ImpulseAxis.Y) euler.y = val;
            else euler.z = val;
            part.Piece.localEulerAngles = euler;
        }
        else
        {
            Vector3 pos = part.Piece.localPosition;
            if (part.Axis == ImpulseAxis.X) pos.x = val;
            else if (part.Axis == ImpulseAxis.Y) pos.y = val;
            else pos.z = val;
            part.Piece.localPosition = pos;
        }
    }
}
