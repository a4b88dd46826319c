using FistVR;
using UnityEngine;

/// <summary>
/// Keeps the handling sounds captured at Awake on whatever audio set the firearm has, so swapping
/// in a new set only changes the sounds not copied here.
/// </summary>
public class AudioConsistencyEnforcer : MonoBehaviour
{
    [Header("Audio Profiles")]
    public FVRFirearmAudioSet BaseHandlingAudioProfile;  // Stores core handling sounds (grab, chamber, etc.)
    private FVRFirearmAudioSet _lastAudioClipSet;        // Cache for comparison of audio profiles
    private FVRFireArm _firearm;

    void Awake()
    {
        _firearm = GetComponent<FVRFireArm>();
        if (_firearm != null && _firearm.AudioClipSet != null)
        {
            _lastAudioClipSet = _firearm.AudioClipSet;  // Store initial reference
            // Holds a private copy of the clip references so that later writes into the firearm's
            // live set cannot change the saved base.
            BaseHandlingAudioProfile = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();  // Create a new base profile
            SaveBaseHandlingAudio(_lastAudioClipSet);  // Save the core handling sounds
        }
    }

    /// <summary>
    /// Runs after every Update, so the base sounds are written back after any part that changed the
    /// audio set during this frame.
    /// </summary>
    void LateUpdate()  // Use LateUpdate to enforce audio consistency at the right time
    {
        // Nothing was captured at Awake without a set, so there is nothing to enforce.
        if (_firearm == null || BaseHandlingAudioProfile == null) return;

        FVRFirearmAudioSet currentProfile = _firearm.AudioClipSet;

        if (currentProfile == null)
        {
            return;  // Skip if no audio profile is assigned to the firearm
        }

        // A new set may be shared by other firearms, so this firearm gets its own copy to change.
        // The base sounds are then enforced every frame on that copy.
        if (currentProfile != _lastAudioClipSet)
        {
            currentProfile = Instantiate(currentProfile);
            _firearm.AudioClipSet = currentProfile;
            _lastAudioClipSet = currentProfile;  // Update the cached reference
        }

        // Enforce the handling sounds from our base profile
        EnforceHandlingSounds(currentProfile);
    }

    // Save the core handling sounds (grab, chamber, etc.) from the current profile
    private void SaveBaseHandlingAudio(FVRFirearmAudioSet source)
    {
        BaseHandlingAudioProfile.BoltRelease = source.BoltRelease;
        BaseHandlingAudioProfile.BoltSlideBack = source.BoltSlideBack;
        BaseHandlingAudioProfile.BoltSlideForward = source.BoltSlideForward;
        BaseHandlingAudioProfile.BoltSlideBackHeld = source.BoltSlideBackHeld;
        BaseHandlingAudioProfile.BoltSlideBackLocked = source.BoltSlideBackLocked;
        BaseHandlingAudioProfile.BreachOpen = source.BreachOpen;
        BaseHandlingAudioProfile.BreachClose = source.BreachClose;
        BaseHandlingAudioProfile.CatchOnSear = source.CatchOnSear;
        BaseHandlingAudioProfile.ChamberManual = source.ChamberManual;
        BaseHandlingAudioProfile.FireSelector = source.FireSelector;
        BaseHandlingAudioProfile.HammerHit = source.HammerHit;
        BaseHandlingAudioProfile.HandleBack = source.HandleBack;
        BaseHandlingAudioProfile.HandleBackEmpty = source.HandleBackEmpty;
        BaseHandlingAudioProfile.HandleForward = source.HandleForward;
        BaseHandlingAudioProfile.HandleForwardEmpty = source.HandleForwardEmpty;
        BaseHandlingAudioProfile.HandleUp = source.HandleUp;
        BaseHandlingAudioProfile.HandleDown = source.HandleDown;
        BaseHandlingAudioProfile.HandleGrab = source.HandleGrab;
        BaseHandlingAudioProfile.Prefire = source.Prefire;
        BaseHandlingAudioProfile.Safety = source.Safety;
        BaseHandlingAudioProfile.TriggerReset = source.TriggerReset;
        BaseHandlingAudioProfile.TopCoverRelease = source.TopCoverRelease;
        BaseHandlingAudioProfile.TopCoverUp = source.TopCoverUp;
        BaseHandlingAudioProfile.TopCoverDown = source.TopCoverDown;
        BaseHandlingAudioProfile.StockOpen = source.StockOpen;
        BaseHandlingAudioProfile.StockClosed = source.StockClosed;
        BaseHandlingAudioProfile.BipodOpen = source.BipodOpen;
        BaseHandlingAudioProfile.BipodClosed = source.BipodClosed;
        BaseHandlingAudioProfile.BeltGrab = source.BeltGrab;
        BaseHandlingAudioProfile.BeltRelease = source.BeltRelease;
        BaseHandlingAudioProfile.BeltSeat = source.BeltSeat;
        BaseHandlingAudioProfile.BeltSettle = source.BeltSettle;
    }

    // Enforce the base handling sounds on the current audio profile
    private void EnforceHandlingSounds(FVRFirearmAudioSet targetProfile)
    {
        targetProfile.BoltRelease = BaseHandlingAudioProfile.BoltRelease;
        targetProfile.BoltSlideBack = BaseHandlingAudioProfile.BoltSlideBack;
        targetProfile.BoltSlideForward = BaseHandlingAudioProfile.BoltSlideForward;
        targetProfile.BoltSlideBackHeld = BaseHandlingAudioProfile.BoltSlideBackHeld;
        targetProfile.BoltSlideBackLocked = BaseHandlingAudioProfile.BoltSlideBackLocked;
        targetProfile.BreachOpen = BaseHandlingAudioProfile.BreachOpen;
        targetProfile.BreachClose = BaseHandlingAudioProfile.BreachClose;
        targetProfile.CatchOnSear = BaseHandlingAudioProfile.CatchOnSear;
        targetProfile.ChamberManual = BaseHandlingAudioProfile.ChamberManual;
        targetProfile.FireSelector = BaseHandlingAudioProfile.FireSelector;
        targetProfile.HammerHit = BaseHandlingAudioProfile.HammerHit;
        targetProfile.HandleBack = BaseHandlingAudioProfile.HandleBack;
        targetProfile.HandleBackEmpty = BaseHandlingAudioProfile.HandleBackEmpty;
        targetProfile.HandleForward = BaseHandlingAudioProfile.HandleForward;
        targetProfile.HandleForwardEmpty = BaseHandlingAudioProfile.HandleForwardEmpty;
        targetProfile.HandleUp = BaseHandlingAudioProfile.HandleUp;
        targetProfile.HandleDown = BaseHandlingAudioProfile.HandleDown;
        targetProfile.HandleGrab = BaseHandlingAudioProfile.HandleGrab;
        targetProfile.Prefire = BaseHandlingAudioProfile.Prefire;
        targetProfile.Safety = BaseHandlingAudioProfile.Safety;
        targetProfile.TriggerReset = BaseHandlingAudioProfile.TriggerReset;
        targetProfile.TopCoverRelease = BaseHandlingAudioProfile.TopCoverRelease;
        targetProfile.TopCoverUp = BaseHandlingAudioProfile.TopCoverUp;
        targetProfile.TopCoverDown = BaseHandlingAudioProfile.TopCoverDown;
        targetProfile.StockOpen = BaseHandlingAudioProfile.StockOpen;
        targetProfile.StockClosed = BaseHandlingAudioProfile.StockClosed;
        targetProfile.BipodOpen = BaseHandlingAudioProfile.BipodOpen;
        targetProfile.BipodClosed = BaseHandlingAudioProfile.BipodClosed;
        targetProfile.BeltGrab = BaseHandlingAudioProfile.BeltGrab;
        targetProfile.BeltRelease = BaseHandlingAudioProfile.BeltRelease;
        targetProfile.BeltSeat = BaseHandlingAudioProfile.BeltSeat;
        targetProfile.BeltSettle = BaseHandlingAudioProfile.BeltSettle;
    }
}
