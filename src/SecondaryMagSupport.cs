/*
 * A modular barrel part that, when enabled with ChangesSecondaryMagazine set, points the firearm's
 * first secondary magazine slot at custom mount and eject transforms and retypes the magazine in
 * it. EnablePart caches the slot's original values before applying the custom ones. DisablePart
 * writes the cached values back and clears the cache, so the next enable captures them again. Only
 * slot index 0 is touched.
 */
using ModularWorkshop;
using UnityEngine;
using FistVR;

public class SecondaryMagSupport : ModularBarrelExtension
{
    [Header("Secondary Magazine Configuration")]
    public bool ChangesSecondaryMagazine = false;
    public FireArmMagazineType SecondaryMagazineType;
    public Transform CustomSecondaryMagMountPoint;
    public Transform CustomSecondaryMagEjectPoint;

    private FVRFireArm _firearm;
    private Transform _origSecMagMountPos;
    private Transform _origSecMagEjectPos;
    private FireArmMagazineType _origSecondaryMagazineType;
    private FVRFireArmMagazine _retypedMagazine;
    private bool _hasCachedOriginals = false;

    public override void EnablePart()
    {
        base.EnablePart();

        // The left side runs first, so _firearm is set whenever a parent firearm exists, even when
        // ChangesSecondaryMagazine is false. Both failure cases log the same warning.
        if (transform.TryGetComponentInParent<FVRFireArm>(out _firearm) &&ChangesSecondaryMagazine)
        {
            CacheOriginalSecondaryMagSettings(_firearm);
            UpdateSecondaryMagazine(_firearm);
        }
        else
        {
            Debug.LogWarning("SecondaryMagSupport: Firearm not found or ChangesSecondaryMagazine is false!");
        }
    }

    public override void DisablePart()
    {
        base.DisablePart();
        // Restoring also requires ChangesSecondaryMagazine, so a part that never applied anything
        // restores nothing.
        if (_firearm != null && ChangesSecondaryMagazine)
        {
            ResetSecondaryMagazine(_firearm);
        }
    }

    private void CacheOriginalSecondaryMagSettings(FVRFireArm firearm)
    {
        // A second enable without a disable in between keeps the first originals instead of
        // capturing the custom values.
        if (_hasCachedOriginals || firearm.SecondaryMagazineSlots.Length == 0) return;

        _origSecMagMountPos = firearm.SecondaryMagazineSlots[0].MagazineMountPos;
        _origSecMagEjectPos = firearm.SecondaryMagazineSlots[0].MagazineEjectPos;
        // If the slot is empty, the original type keeps its default value and _retypedMagazine
        // ends up null.
        if (firearm.SecondaryMagazineSlots[0].Magazine != null)
            _origSecondaryMagazineType = firearm.SecondaryMagazineSlots[0].Magazine.MagazineType;
        // This is the same magazine that UpdateSecondaryMagazine retypes right after, so the reset
        // can find it even after it leaves the slot.
        _retypedMagazine = firearm.SecondaryMagazineSlots[0].Magazine;

        _hasCachedOriginals = true;
    }

    private void UpdateSecondaryMagazine(FVRFireArm firearm)
    {
        if (firearm.SecondaryMagazineSlots.Length == 0) return;

        // Null custom points are assigned as they are.
        firearm.SecondaryMagazineSlots[0].MagazineMountPos = CustomSecondaryMagMountPoint;
        firearm.SecondaryMagazineSlots[0].MagazineEjectPos = CustomSecondaryMagEjectPoint;

        if (firearm.SecondaryMagazineSlots[0].Magazine != null)
        {
            firearm.SecondaryMagazineSlots[0].Magazine.MagazineType = SecondaryMagazineType;
        }

        Debug.Log("SecondaryMagSupport: Secondary magazine settings updated.");
    }

    private void ResetSecondaryMagazine(FVRFireArm firearm)
    {
        // Without a cache, for example when the enable found no slots, nothing is restored.
        if (!_hasCachedOriginals || firearm.SecondaryMagazineSlots.Length == 0) return;

        firearm.SecondaryMagazineSlots[0].MagazineMountPos = _origSecMagMountPos;
        firearm.SecondaryMagazineSlots[0].MagazineEjectPos = _origSecMagEjectPos;

        if (_retypedMagazine != null)
        {
            // Only the magazine this part retyped gets its type back.
            _retypedMagazine.MagazineType = _origSecondaryMagazineType;
            _retypedMagazine = null;
        }
        // A later fit captures the originals afresh.
        _hasCachedOriginals = false;

        Debug.Log("SecondaryMagSupport: Secondary magazine settings reset.");
    }
}
