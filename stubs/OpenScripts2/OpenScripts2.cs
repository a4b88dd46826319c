// Small working replacement for the OpenScripts2 mod, written from how the project's code uses it:
// a firearm heating effect (each shot of its firearm adds heat, Update cools it) and the universal
// magazine grab triggers' fields.
using FistVR;
using UnityEngine;

namespace OpenScripts2
{
    public class FirearmHeatingEffect : MonoBehaviour
    {
        public FVRFireArm FireArm;
        /// <summary>From 0 (cold) to 1 (hottest).</summary>
        public float Heat;
        public float HeatPerShot = 0.1f;
        public float CooldownPerSecond = 0.05f;

        public void Awake()
        {
            if (FireArm == null) FireArm = GetComponentInParent<FVRFireArm>();
            GM.CurrentSceneSettings.ShotFiredEvent += OnShotFired;
        }

        public void OnDestroy()
        {
            GM.CurrentSceneSettings.ShotFiredEvent -= OnShotFired;
        }

        private void OnShotFired(FVRFireArm firearm)
        {
            if (firearm == FireArm) Heat = Mathf.Clamp01(Heat + HeatPerShot);
        }

        public void Update()
        {
            Heat = Mathf.Clamp01(Heat - CooldownPerSecond * Time.deltaTime);
        }
    }

    public class UniversalMagGrabTrigger : MonoBehaviour
    {
        public FVRFireArm FireArm;
        public bool IsBeltBox;
    }

    public class UniversalAdvancedMagazineGrabTrigger : MonoBehaviour
    {
        public FVRFireArm FireArm;
        public bool IsBeltBoxGrabTrigger;
    }
}
