using System;
using System.Collections.Generic;
using UnityEngine;
using FistVR;
using ModularWorkshop;
using OpenScripts2;

/// <summary>
/// Modular weapon part component that overrides the host firearm's feed-related settings while equipped
/// (detachable or internal magazines, stripper clips, top cover, caliber and belt feed)
/// and restores the receiver's original settings when the part is removed.
/// </summary>
[DefaultExecutionOrder(-200)] // Ensures our code runs before most vanilla receiver scripts
[RequireComponent(typeof(ModularWeaponPart))]
public class FirearmMagazineAddons : MonoBehaviour, IPartFireArmRequirement
{
    // ==========================================
    // INSPECTOR USER CONFIGURABLE SETTINGS
    // ==========================================

    [Header("Debug Settings")]
    [Tooltip("Enable detailed console logs to track component auto-detection and linking.")]
    public bool EnableDebugLogging = true;

    [Header("Detachable Magazine Settings")]
    [Tooltip("Does this part alter the firearm's detachable magazine parameters?")]
    public bool OverridesExternalMagazines = false;
    [Tooltip("The detachable magazine type accepted by this well.")]
    public FireArmMagazineType MagazineTypeOverride;
    [Tooltip("Local transform where the detachable magazine mounts on this part.")]
    public Transform MagazineMountPos;
    [Tooltip("Local transform where the detachable magazine ejects on this part.")]
    public Transform MagazineEjectPos;
    [Tooltip("Optional: The FVRFireArmReloadTriggerWell component on this part prefab.")]
    public FVRFireArmReloadTriggerWell MagazineWellTrigger;
    [Tooltip("Optional: The UniversalMagGrabTrigger component on this part prefab.")]
    public UniversalMagGrabTrigger MagGrabTrigger;
    [Tooltip("Optional: The UniversalAdvancedMagazineGrabTrigger component on this part prefab.")]
    public UniversalAdvancedMagazineGrabTrigger AdvancedMagGrabTrigger;
    [Tooltip("Optional: Manual AudioEvent to play when a magazine is inserted.")]
    public AudioEvent CustomMagazineInAudio;
    [Tooltip("Optional: Manual AudioEvent to play when a magazine is ejected.")]
    public AudioEvent CustomMagazineOutAudio;
    
    [Header("Integrated/Internal Magazine Settings")]
    [Tooltip("Does this part feature a built-in internal magazine (like a tube or fixed box)?")]
    public bool EnablesInternalMagazine = false;
    [Tooltip("The FVRFireArmMagazine component representing the internal feed system on this part.")]
    public FVRFireArmMagazine InternalMagazine;
    [Tooltip("Does this part override the base firearm's physical magazine release button behavior?")]
    public bool OverridesMagReleaseButton = false;
    [Tooltip("Should the physical magazine release button on the base receiver be enabled (true) or disabled (false)?")]
    public bool NewMagReleaseButtonState = true;

    [Header("Stripper Clip Settings")]
    [Tooltip("Does this part alter the firearm's stripper clip parameters?")]
    public bool OverridesStripperClips = false;
    [Tooltip("The stripper clip type accepted by this clip guide.")]
    public FireArmClipType ClipTypeOverride;
    [Tooltip("Local transform where the clip mounts on this part.")]
    public Transform ClipMountPos;
    [Tooltip("Local transform where the clip ejects on this part.")]
    public Transform ClipEjectPos;
    [Tooltip("Optional: The FVRFireArmClipTriggerWell component on this part prefab.")]
    public FVRFireArmClipTriggerWell ClipWellTrigger;
    [Tooltip("Optional: The clip trigger GameObject on this part.")]
    public GameObject ClipTrigger;

    [Header("Top Cover Settings")]
    [Tooltip("Does this part feature a functional top cover?")]
    public bool OverridesTopCover = false;
    [Tooltip("Optional: The FVRFireArmTopCover component on this part prefab.")]
    public FVRFireArmTopCover TopCoverScript;
    [Tooltip("Should the top cover start in the open (up) state when equipped?")]
    public bool StartTopCoverUp = false;

    [Header("Caliber Conversion Settings")]
    [Tooltip("Does this part perform a caliber conversion?")]
    public bool OverridesRoundType = false;
    [Tooltip("The round type accepted by the weapon with this part equipped.")]
    public FireArmRoundType RoundTypeOverride;

    [Header("Belt-Fed (LMG) Settings")]
    [Tooltip("Does this part convert the firearm to a belt-fed system?")]
    public bool OverridesBeltFed = false;
    [Tooltip("The Belt Display Data component on this part.")]
    public FVRFirearmBeltDisplayData BeltDisplayData;
    [Tooltip("Local transform where the belt box mounts on this part.")]
    public Transform BeltBoxMountPos;
    [Tooltip("Local transform where the belt box ejects on this part.")]
    public Transform BeltBoxEjectPos;
    [Tooltip("Optional: The FVRFireArmBeltRemovalTrigger component on this part prefab.")]
    public FVRFireArmBeltRemovalTrigger BeltRemovalTrigger;
    [Tooltip("Does the belt system require the bolt to be back to seat the belt?")]
    public bool RequiresBoltBackToSeatBelt = false;
    [Tooltip("Optional: The ParticleSystem that ejects links when firing.")]
    public ParticleSystem DelinkerSystemOverride;

    [Header("Advanced Visual & Mechanical Tuning")]
    [Tooltip("Optional: The GameObject prefab containing your pre-combined bullet + link models.")]
    public GameObject CustomProxyPrefab;

    [Tooltip("Where the ammo belt physically exits your part (used if no magazine is loaded).")]
    public Transform BeltExitPointOverride;
    [Tooltip("Where the ammo belt physically enters the gun's feed tray.")]
    public Transform FeedTrayEntPos;
    [Tooltip("How far down (in meters) the ammo belt sags between the box and the gun.")]
    public float BeltGravitySag = 0.15f;
    [Tooltip("Rotate the bullet model in the Inspector if it is facing the wrong direction.")]
    public Vector3 BulletRotationOffset = Vector3.zero;

    // Tracked main firearm
    private FVRFireArm _mainFireArm;

    // Belt tracking
    private FVRFireArmMagazine _lastMagazine;
    private Transform _currentGrabPointBox;
    private Transform _currentHiddenInBoxSpot;

    // Internal Magazine
    private Vector3 _internalMagLocalPos;
    private Quaternion _internalMagLocalRot;
    private Transform _internalMagOriginalParent;
    private bool _needsInternalMagRestore = false;

    // Native Underbarrel Grenade Attachment References
    private AttachableFirearm _underbarrelFirearm;
    private AttachableFirearmPhysicalObject _underbarrelPhysical;
    private AttachableFirearmInterface _underbarrelInterface;

    /// <summary>
    /// Awake binds the external logical and mechanical grenade components of the under-barrel launcher on this modular part.
    /// </summary>
    private void Awake()
    {
        // Passing true also finds components on inactive children, so a launcher that starts
        // hidden is still wired.
        _underbarrelFirearm = GetComponentInChildren<AttachableFirearm>(true);
        _underbarrelPhysical = GetComponentInChildren<AttachableFirearmPhysicalObject>(true);
        _underbarrelInterface = GetComponentInChildren<AttachableFirearmInterface>(true);

        if (_underbarrelFirearm != null)
        {
            // The launcher's firearm, physical object and interface are linked to each other. Each
            // link is made only from a component that exists, so a part without a launcher skips
            // all of this.
            _underbarrelFirearm.Attachment = _underbarrelPhysical;
            _underbarrelFirearm.Interface = _underbarrelInterface;
        }
        if (_underbarrelPhysical != null)
        {
            _underbarrelPhysical.AttachmentInterface = _underbarrelInterface;
        }
        if (_underbarrelInterface != null)
        {
            _underbarrelInterface.FA = _underbarrelFirearm;
            _underbarrelInterface.Attachment = _underbarrelPhysical;
        }
    }

    // ==========================================
    // PART ATTACHMENT / DETACHMENT DELEGATES
    // ==========================================

    /// <summary>
    /// Implements IPartFireArmRequirement. Assigned by ModularWeaponPart when this part is spawned/deleted.
    /// Executes our complete physical spec overrides directly onto the host weapon's layout core parameters.
    /// </summary>
    public FVRFireArm FireArm
    {
        get { return _mainFireArm; }
        set
        {
            if (value != null)
            {
                _mainFireArm = value;

                if (EnableDebugLogging)
                {
                    Debug.Log($"[FirearmMagazineAddons] Equipping - Main Firearm assigned: {value.name}");
                }

                // Retrieve or attach receiver state tracker to cache and track multiple active addons decentrally
                var tracker = value.GetComponent<FirearmMagazineAddonStateTracker>();
                // The tracker is created and filled with the receiver's baselines only by the
                // first addon fitted. Later addons find it already present and do not re-cache, so
                // restoration always goes back to the state from before any addon changed the gun.
                if (tracker == null)
                {
                    tracker = value.gameObject.AddComponent<FirearmMagazineAddonStateTracker>();
                    tracker.CacheReceiverOriginalStates(value);
                }

                // The magazine already in the gun is dealt with before any settings change. A
                // built-in one is set inactive for the tracker to restore, while a detachable one
                // or a belt box is ejected.
                if (value.Magazine != null)
                {
                    if (value.Magazine.IsIntegrated)
                    {
                        if (EnableDebugLogging)
                        {
                            Debug.Log($"[FirearmMagazineAddons] Equipping - Silently disabling internal magazine: {value.Magazine.name}");
                        }
                        FVRFireArmMagazine intMag = value.Magazine;
                        // The firearm's reference is cleared before the magazine object is
                        // disabled. Its parent and child links are also cut, so no chain keeps
                        // pointing at the stored magazine.
                        value.Magazine = null;
                        if (intMag != null)
                        {
                            intMag.SetMagChild(null);
                            intMag.SetMagParent(null);
                            intMag.gameObject.SetActive(false);
                        }
                    }
                    else
                    {
                        // Fall back to the firearm's own transform as ejection/mount points if none are assigned on the weapon
                        if (value.Magazine.IsBeltBox)
                        {
                            // Ejection needs mount and eject transforms. The firearm's own
                            // transform stands in for any that are unset, so the eject on the next
                            // line has a position to use.
                            if (value.BeltBoxEjectPos == null) value.BeltBoxEjectPos = value.transform;
                            if (value.BeltBoxMountPos == null) value.BeltBoxMountPos = value.transform;
                        }
                        else
                        {
                            if (value.MagazineEjectPos == null) value.MagazineEjectPos = value.transform;
                            if (value.MagazineMountPos == null) value.MagazineMountPos = value.transform;
                        }

                        if (EnableDebugLogging)
                        {
                            Debug.Log($"[FirearmMagazineAddons] Equipping - Ejecting and preserving currently loaded external magazine: {value.Magazine.name}");
                        }
                        value.EjectMag(true);
                    }
                }

                if (value.Clip != null)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[FirearmMagazineAddons] Equipping - Ejecting currently loaded stripper clip.");
                    }
                    value.EjectClip();
                }

                // Chambers are emptied before the calibre changes, so no round of the previous
                // type stays chambered.
                if (OverridesRoundType)
                {
                    List<FVRFireArmChamber> chambers = value.GetChambers();
                    if (chambers != null)
                    {
                        for (int i = 0; i < chambers.Count; i++)
                        {
                            chambers[i].Unload();
                        }
                    }
                }

                // Wire detachable magazine well triggers to receive loading callbacks
                if (MagazineWellTrigger != null)
                {
                    MagazineWellTrigger.FireArm = value;
                    MagazineWellTrigger.gameObject.SetActive(true);
                    MagazineWellTrigger.enabled = true;
                    // The tag is set explicitly, so the well carries the expected tag whatever the
                    // prefab had.
                    MagazineWellTrigger.gameObject.tag = "FVRFireArmReloadTriggerWell";
                }

                // Wire stripper clip trigger wells to receive loading callbacks
                if (ClipWellTrigger != null)
                {
                    ClipWellTrigger.FireArm = value;
                    ClipWellTrigger.gameObject.SetActive(true);
                    ClipWellTrigger.enabled = true;
                    ClipWellTrigger.gameObject.tag = "FVRFireArmClipReloadTriggerWell";
                }

                // Wire top cover scripts to receive primary activation controls
                if (TopCoverScript != null)
                {
                    TopCoverScript.FireArm = value;
                    TopCoverScript.gameObject.SetActive(true);
                    TopCoverScript.enabled = true;
                }

                // Wire belt removal triggers to receive removal dispatch callbacks
                if (BeltRemovalTrigger != null)
                {
                    BeltRemovalTrigger.FireArm = value;
                    BeltRemovalTrigger.gameObject.SetActive(true);
                    BeltRemovalTrigger.enabled = true;
                }

                // Automatically detect and wire standard and advanced universal magazine grab triggers
                if (MagGrabTrigger == null)
                {
                    MagGrabTrigger = GetComponentInChildren<UniversalMagGrabTrigger>(true);
                }
                if (MagGrabTrigger != null)
                {
                    MagGrabTrigger.FireArm = value;
                    MagGrabTrigger.gameObject.SetActive(true);
                    MagGrabTrigger.enabled = true;
                    // Both grab triggers treat the magazine as a belt box exactly when this part
                    // converts the gun to belt feed.
                    MagGrabTrigger.IsBeltBox = OverridesBeltFed;
                }

                if (AdvancedMagGrabTrigger == null)
                {
                    AdvancedMagGrabTrigger = GetComponentInChildren<UniversalAdvancedMagazineGrabTrigger>(true);
                }
                if (AdvancedMagGrabTrigger != null)
                {
                    AdvancedMagGrabTrigger.FireArm = value;
                    AdvancedMagGrabTrigger.gameObject.SetActive(true);
                    AdvancedMagGrabTrigger.enabled = true;
                    AdvancedMagGrabTrigger.IsBeltBoxGrabTrigger = OverridesBeltFed;
                }

                // Each fitted addon adds one to the count, and CleanupAddon removes one. The
                // receiver is fully torn down only when the count reaches zero.
                tracker.ActiveAddonCount++;

                // Setup detachable magazines properties
                if (OverridesExternalMagazines)
                {
                    value.UsesMagazines = true;
                    value.MagazineType = MagazineTypeOverride;
                    // Mount and eject points are replaced only when this part provides them.
                    // Otherwise the receiver's own points stay in use.
                    if (MagazineMountPos != null) value.MagazineMountPos = MagazineMountPos;
                    if (MagazineEjectPos != null) value.MagazineEjectPos = MagazineEjectPos;
                }

                // Setup integrated/internal tube magazines properties
                if (EnablesInternalMagazine && InternalMagazine != null)
                {
                    value.UsesMagazines = true; // Inform base FVRFireArm that it is magazine-capable

                    // Set internal magazine as the active magazine on the firearm
                    if (value.MagazineMountPos == null)
                    {
                        value.MagazineMountPos = InternalMagazine.transform;
                    }
                    if (value.MagazineEjectPos == null)
                    {
                        value.MagazineEjectPos = InternalMagazine.transform;
                    }

                    // Save pristine local pose and parent
                    _internalMagLocalPos = InternalMagazine.transform.localPosition;
                    _internalMagLocalRot = InternalMagazine.transform.localRotation;
                    _internalMagOriginalParent = InternalMagazine.transform.parent;

                    // Load internal mag with correct parenting, loaded state, and snap to exact mount position
                    InternalMagazine.Load(value);

                    // Defer restoring local position and parent out of the receiver body to Update()
                    _needsInternalMagRestore = true;

                    // Wire reload triggers to load into our custom tube/internal magazine
                    FVRFireArmMagazineReloadTrigger[] reloadTriggers = GetComponentsInChildren<FVRFireArmMagazineReloadTrigger>(true);
                    for (int i = 0; i < reloadTriggers.Length; i++)
                    {
                        reloadTriggers[i].Magazine = InternalMagazine;
                        reloadTriggers[i].gameObject.SetActive(true);
                        reloadTriggers[i].enabled = true;
                        if (EnableDebugLogging)
                        {
                            Debug.Log($"[FirearmMagazineAddons] Equipping - Linked internal reload trigger: {reloadTriggers[i].gameObject.name}");
                        }
                    }

                    // Disable receiver's standard/advanced magazine grab triggers so players are forced to unload our integrated magazine
                    UniversalMagGrabTrigger[] standardGrabTriggers = value.GetComponentsInChildren<UniversalMagGrabTrigger>(true);
                    for (int i = 0; i < standardGrabTriggers.Length; i++)
                    {
                        // Triggers whose direct parent is this part are skipped, as are triggers
                        // that are already inactive. Only triggers this code actually switched off
                        // are recorded, so inactive ones are never switched on later.
                        if (standardGrabTriggers[i].transform.parent != transform && standardGrabTriggers[i].gameObject.activeSelf)
                        {
                            standardGrabTriggers[i].gameObject.SetActive(false);
                            tracker.DisabledReceiverGrabTriggers.Add(standardGrabTriggers[i].gameObject);
                        }
                    }
                    UniversalAdvancedMagazineGrabTrigger[] advancedGrabTriggers = value.GetComponentsInChildren<UniversalAdvancedMagazineGrabTrigger>(true);
                    for (int i = 0; i < advancedGrabTriggers.Length; i++)
                    {
                        if (advancedGrabTriggers[i].transform.parent != transform && advancedGrabTriggers[i].gameObject.activeSelf)
                        {
                            advancedGrabTriggers[i].gameObject.SetActive(false);
                            tracker.DisabledReceiverGrabTriggers.Add(advancedGrabTriggers[i].gameObject);
                        }
                    }
                }

                // Setup magazine release button overrides
                if (OverridesMagReleaseButton)
                {
                    // UsesMagazines is already set to true right above when either detachable or internal mags are enabled.
                    // Therefore, other classes can persist because the UsesMagazines boolean will still be true.
                    ModifyMagReleaseButton(value, NewMagReleaseButtonState, tracker);
                }

                // Setup stripper clip properties
                if (OverridesStripperClips)
                {
                    value.UsesClips = true;
                    value.ClipType = ClipTypeOverride;
                    if (ClipMountPos != null) value.ClipMountPos = ClipMountPos;
                    if (ClipEjectPos != null) value.ClipEjectPos = ClipEjectPos;
                    // The clip trigger is replaced only when this part provides one.
                    if (ClipTrigger != null) value.ClipTrigger = ClipTrigger;
                }

                // Setup top cover properties
                if (OverridesTopCover)
                {
                    value.UsesTopCover = true;
                    // The top cover's starting position is forced to the Inspector value each time
                    // the part is fitted.
                    value.IsTopCoverUp = StartTopCoverUp;
                }

                // Setup round type properties
                if (OverridesRoundType)
                {
                    // The firearm, every chamber and the object wrapper all receive the new round
                    // type. The chambers were already emptied further up.
                    value.RoundType = RoundTypeOverride;
                    List<FVRFireArmChamber> chambers = value.GetChambers();
                    if (chambers != null)
                    {
                        for (int i = 0; i < chambers.Count; i++)
                        {
                            chambers[i].RoundType = RoundTypeOverride;
                        }
                    }
                    // Assign directly to the firearm's physical object wrapper to ensure perfect ammo spawn bounds when ejecting
                    if (value.ObjectWrapper != null)
                    {
                        value.ObjectWrapper.RoundType = RoundTypeOverride;
                    }
                }

                // Override magazine audio events from the weapon's original AudioClipSet
                if (value.AudioClipSet != null)
                {
                    // Each magazine sound is replaced only when a custom one is assigned.
                    // Otherwise the gun keeps its own.
                    if (CustomMagazineInAudio != null)
                    {
                        value.AudioClipSet.MagazineIn = CustomMagazineInAudio;
                    }
                    if (CustomMagazineOutAudio != null)
                    {
                        value.AudioClipSet.MagazineOut = CustomMagazineOutAudio;
                    }
                }

                // Setup belt-fed weapon properties
                if (OverridesBeltFed)
                {
                    value.UsesBelts = true;
                    // The bolt-back requirement is always written when belt feed is overridden,
                    // even when it is false.
                    value.RequiresBoltBackToSeatBelt = RequiresBoltBackToSeatBelt;
                    if (BeltDisplayData != null)
                    {
                        value.BeltDD = BeltDisplayData;
                        // The display data is pointed back at this firearm, so the two reference
                        // each other.
                        BeltDisplayData.Firearm = value;
                        // --- AUTO-GENERATE PROXY ROUNDS FOR CURVED ARCS ---
                        if (value.BeltDD.ProxyRounds == null)
                        {
                            value.BeltDD.ProxyRounds = new List<Transform>();
                        }

                        // Proxies are generated only when the display has none. A display that
                        // already holds proxies, whether authored or left from an earlier fit,
                        // gets no new ones.
                        if (value.BeltDD.ProxyRounds.Count == 0 && CustomProxyPrefab != null)
                        {
                            // The start falls back to the display's box grab point and the end
                            // falls back to its gun grab point. If either is still missing, no
                            // proxies are generated.
                            Transform ampStart = BeltExitPointOverride != null ? BeltExitPointOverride : value.BeltDD.GrabPoint_Box;
                            Transform ampEnd = FeedTrayEntPos != null ? FeedTrayEntPos : value.BeltDD.GrabPoint_Gun;

                            if (ampStart != null && ampEnd != null)
                            {
                                Vector3 P0 = ampStart.position;
                                Vector3 P2 = ampEnd.position;
                                // The control point is the midpoint lowered by the sag, which
                                // forms a quadratic Bezier. At t = 0.5 the curve only reaches
                                // 0.25·P0 + 0.5·P1 + 0.25·P2, so the visible dip is half the sag.
                                // With the default 0.15 the belt hangs 0.075 m below the straight
                                // line.
                                Vector3 P1 = Vector3.Lerp(P0, P2, 0.5f) + (Vector3.down * BeltGravitySag);

                                // --- Measure with a fine-grained resolution for a perfectly snug fit ---
                                float arcLength = 0f;
                                Vector3 lastPoint = P0;
                                int segments = 10; // Evaluates the curve perfectly
                                // Arc length is approximated by summing 10 straight chords. A
                                // chord sum never exceeds the true curve length, so the estimate
                                // can be slightly short on strongly sagging belts.
                                for (int i = 1; i <= segments; i++)
                                {
                                    float t = (float)i / segments;
                                    Vector3 currentPoint = (1 - t) * (1 - t) * P0 + 2 * (1 - t) * t * P1 + t * t * P2;
                                    arcLength += Vector3.Distance(lastPoint, currentPoint);
                                    lastPoint = currentPoint;
                                }

                                float spacing = value.BeltDD.DistanceBetweenRounds;
                                // A zero or negative spacing on the display data would divide by
                                // zero or give a negative count. 0.03 m is used in its place.
                                if (spacing <= 0) spacing = 0.03f;

                                // The count is rounded up so the belt never falls short of the
                                // endpoints. For example, an arc of 0.45 m at 0.03 m spacing gives
                                // 15 proxies, while 0.46 m gives 16.
                                int calculatedCount = Mathf.CeilToInt(arcLength / spacing);

                                // Update capacity calculations so mags universally load matching capacities
                                value.BeltDD.BeltCapacity = calculatedCount;

                                // Safely spawn proxies already child-parented to the display container
                                for (int i = 0; i < calculatedCount; i++)
                                {
                                    GameObject proxyInstance = UnityEngine.Object.Instantiate(CustomProxyPrefab);
                                    proxyInstance.name = "ProxyRound_Procedural_" + i;
                                    // Passing false keeps the prefab's own local pose under the
                                    // display transform instead of preserving its world pose.
                                    proxyInstance.transform.SetParent(value.BeltDD.transform, false);
                                    value.BeltDD.ProxyRounds.Add(proxyInstance.transform);
                                }

                                // Refresh private renderer arrays to ensure hidden vanilla initialization bugs do not leave empty lists
                                System.Type beltType = value.BeltDD.GetType();
                                // These are private fields looked up by name. If either one is not
                                // found, the renderer and mesh lists are left untouched. If a
                                // field holds a different type, the casts below throw.
                                System.Reflection.FieldInfo rendsField = beltType.GetField("m_proxyRends", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                System.Reflection.FieldInfo meshesField = beltType.GetField("m_proxyMeshes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                                if (rendsField != null && meshesField != null)
                                {
                                    List<Renderer> rends = (List<Renderer>)rendsField.GetValue(value.BeltDD);
                                    List<MeshFilter> meshes = (List<MeshFilter>)meshesField.GetValue(value.BeltDD);
                                    rends.Clear();
                                    meshes.Clear();

                                    for (int i = 0; i < value.BeltDD.ProxyRounds.Count; i++)
                                    {
                                        // The lists are rebuilt in the same order as ProxyRounds,
                                        // so index i of each list refers to the same round. An
                                        // entry is null when a proxy has no Renderer or
                                        // MeshFilter.
                                        rends.Add(value.BeltDD.ProxyRounds[i].gameObject.GetComponentInChildren<Renderer>());
                                        meshes.Add(value.BeltDD.ProxyRounds[i].gameObject.GetComponentInChildren<MeshFilter>());
                                    }
                                }
                            }
                        }
                    }
                    // Belt box mount and eject points are replaced only when this part provides
                    // them.
                    if (BeltBoxMountPos != null) value.BeltBoxMountPos = BeltBoxMountPos;
                    if (BeltBoxEjectPos != null) value.BeltBoxEjectPos = BeltBoxEjectPos;
                    // The delinker is touched only when this part supplies its own particle
                    // system.
                    if (DelinkerSystemOverride != null)
                    {
                        ModifyDelinker(value, true, DelinkerSystemOverride, tracker);
                    }
                }

                // Force enable execution so our custom Update() running curve math operates natively
                this.enabled = true;
            }
            else
            {
                // A null assignment means the part was removed. Cleanup uses the firearm stored
                // from the last fit.
                CleanupAddon(_mainFireArm);
            }
        }
    }

    // Track the box currently in the gun to handle hot-swaps
    // Memory tracker to detect magazine changes
    private void Update()
    {
        // Restore internal magazine local position and parent out of receiver body safely on the next frame update
        // This executes after vanilla FVRFireArm.FVRUpdate() locks the tube, guaranteeing no stretching distortion
        if (_needsInternalMagRestore && _mainFireArm != null && InternalMagazine != null)
        {
            _needsInternalMagRestore = false;
            // Passing false keeps the local values, and the saved local pose is then applied
            // exactly.
            InternalMagazine.transform.SetParent(_internalMagOriginalParent, false);
            InternalMagazine.transform.localPosition = _internalMagLocalPos;
            InternalMagazine.transform.localRotation = _internalMagLocalRot;

            if (EnableDebugLogging)
            {
                Debug.Log("[FirearmMagazineAddons] Update - Deferred internal magazine position and parentage restoration executed.");
            }
        }

        // The belt curve runs only while fitted to a belt-fed conversion whose firearm has display
        // data.
        if (_mainFireArm == null || !OverridesBeltFed || _mainFireArm.BeltDD == null) return;

        // Detect if the user ejected/swapped the magazine to prevent dead link errors
        if (_mainFireArm.Magazine != _lastMagazine)
        {
            _lastMagazine = _mainFireArm.Magazine;

            if (_lastMagazine != null)
            {
                // Find only searches the magazine's direct children by exact name. A box without
                // these children leaves the display's current anchors in place.
                _currentGrabPointBox = _lastMagazine.transform.Find("GrabPoint_Box");
                _currentHiddenInBoxSpot = _lastMagazine.transform.Find("HiddenInBoxSpot");

                // Immediately point the container's native system to the new box's dynamic anchors
                if (_currentGrabPointBox != null) _mainFireArm.BeltDD.GrabPoint_Box = _currentGrabPointBox;
                if (_currentHiddenInBoxSpot != null) _mainFireArm.BeltDD.HiddenInBoxSpot = _currentHiddenInBoxSpot;

                // --- DYNAMIC AUDIO SWAP ---
                // Overrides the active AudioClipSet mag in/out sounds on the host firearm to play the audio profile of whichever custom magazine is loaded!
                if (_mainFireArm.AudioClipSet != null && _lastMagazine.Profile != null)
                {
                    // Only magazines with a profile replace the gun's in and out sounds. These
                    // replaced sounds stay after the magazine is removed.
                    _mainFireArm.AudioClipSet.MagazineIn = _lastMagazine.Profile.MagazineIn;
                    _mainFireArm.AudioClipSet.MagazineOut = _lastMagazine.Profile.MagazineOut;
                }
            }
            else
            {
                _currentGrabPointBox = null;
                _currentHiddenInBoxSpot = null;
            }
        }

        // Use the fetched box's points, or fall back to our manual Inspector override if no box is present
        Transform StartPoint = _currentGrabPointBox != null ? _currentGrabPointBox : BeltExitPointOverride;
        Transform EndPoint = FeedTrayEntPos != null ? FeedTrayEntPos : _mainFireArm.BeltDD.GrabPoint_Gun;

        if (StartPoint != null && EndPoint != null)
        {
            Vector3 P0 = StartPoint.position;
            Vector3 P2 = EndPoint.position;
            Vector3 P1 = Vector3.Lerp(P0, P2, 0.5f) + (Vector3.down * BeltGravitySag);

            // With no proxy rounds there is nothing to position, and the chain lists are left
            // alone.
            int proxyCount = _mainFireArm.BeltDD.ProxyRounds.Count;
            if (proxyCount > 0)
            {
                // Ensure chain path lists contain all segments including the extra feed-guide point required by Populate()
                int chainSegments = proxyCount + 1;
                // The chain lists must hold one more entry than there are proxy rounds, and
                // Chain_In, Chain_Out and ChainInterpolatedInOut are padded to that length. The
                // loops only ever add entries, so lists that are already longer are left as they
                // are.
                while (_mainFireArm.BeltDD.Chain_In.localPosList.Count < chainSegments)
                {
                    _mainFireArm.BeltDD.Chain_In.localPosList.Add(Vector3.zero);
                    _mainFireArm.BeltDD.Chain_In.localRotList.Add(Quaternion.identity);
                }
                while (_mainFireArm.BeltDD.Chain_Out.localPosList.Count < chainSegments)
                {
                    _mainFireArm.BeltDD.Chain_Out.localPosList.Add(Vector3.zero);
                    _mainFireArm.BeltDD.Chain_Out.localRotList.Add(Quaternion.identity);
                }
                while (_mainFireArm.BeltDD.ChainInterpolatedInOut.localPosList.Count < chainSegments)
                {
                    _mainFireArm.BeltDD.ChainInterpolatedInOut.localPosList.Add(Vector3.zero);
                    _mainFireArm.BeltDD.ChainInterpolatedInOut.localRotList.Add(Quaternion.identity);
                }
                // ChainInterpolated01 is padded to one entry per proxy, not proxyCount + 1.
                while (_mainFireArm.BeltDD.ChainInterpolated01.localPosList.Count < proxyCount)
                {
                    _mainFireArm.BeltDD.ChainInterpolated01.localPosList.Add(Vector3.zero);
                    _mainFireArm.BeltDD.ChainInterpolated01.localRotList.Add(Quaternion.identity);
                }

                // Pre-compute evenly-spaced natural world-space points for correct inter-round angle calculation
                // Vanilla Populate() expects localAimingPosList[i - 1] to be the PREDECESSOR round, not the successor
                for (int i = 0; i < chainSegments; i++)
                {
                    // t runs from 0 to 1 inclusive across chainSegments points. proxyCount is at
                    // least 1 here, so chainSegments is at least 2 and the divisor is never zero.
                    // For example, 3 proxies give 4 points at t = 0, 1/3, 2/3 and 1.
                    float t = (float)i / (chainSegments - 1);
                    Vector3 currentPoint = (1 - t) * (1 - t) * P0 + 2 * (1 - t) * t * P1 + t * t * P2;

                    // Tangent of quadratic Bezier curve: B'(t) = 2(1-t)(P1-P0) + 2t(P2-P1)
                    Vector3 tangent = 2 * (1 - t) * (P1 - P0) + 2 * t * (P2 - P1);
                    Vector3 forwardDir = tangent.normalized;
                    // A zero tangent happens only when P0, P1 and P2 coincide. The display's
                    // forward direction stands in, so LookRotation gets a valid direction.
                    if (forwardDir == Vector3.zero) forwardDir = _mainFireArm.BeltDD.transform.forward;

                    Vector3 upDir = _mainFireArm.BeltDD.transform.up;
                    // Guard against LookRotation failure when forward dir is collinear with up
                    if (Mathf.Abs(Vector3.Dot(forwardDir, upDir)) > 0.95f)
                    {
                        upDir = _mainFireArm.BeltDD.transform.forward;
                    }

                    // The Inspector offset is applied after the look rotation, so it turns the
                    // bullet model about its own axes.
                    Quaternion chainRot = Quaternion.LookRotation(forwardDir, upDir) * Quaternion.Euler(BulletRotationOffset);

                    // Positions and rotations are stored relative to the display transform, so the
                    // belt follows the gun as it moves.
                    Vector3 localChainPos = _mainFireArm.BeltDD.transform.InverseTransformPoint(currentPoint);
                    Quaternion localChainRot = Quaternion.Inverse(_mainFireArm.BeltDD.transform.rotation) * chainRot;

                    _mainFireArm.BeltDD.Chain_In.localPosList[i] = localChainPos;
                    _mainFireArm.BeltDD.Chain_In.localRotList[i] = localChainRot;
                    _mainFireArm.BeltDD.Chain_Out.localPosList[i] = localChainPos;
                    _mainFireArm.BeltDD.Chain_Out.localRotList[i] = localChainRot;
                }
            }
        }
    }

    /// <summary>
    /// Restores the host firearm's settings when this part is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        CleanupAddon(_mainFireArm);
    }
    
    // ==========================================
    // UNEQUIP CLEANUP AND STATE RESTORATION
    // ==========================================

    /// <summary>
    /// Cleanly & decentrally restores/synchronizes the host firearm's parameters back to perfect baselines.
    /// Calculates combined state strictly from remaining active addons on the host firearm.
    /// </summary>
    private void CleanupAddon(FVRFireArm firearm)
    {
        // A null firearm makes cleanup a no-op. The setter's null branch clears _mainFireArm, so a
        // later OnDestroy on the same part does nothing. Without this, the addon count would be
        // decremented twice.
        if (firearm == null) return;

        if (EnableDebugLogging)
        {
            Debug.Log("[FirearmMagazineAddons] Swapping away - Starting decentralized cleanup.");
        }

        // The deferred internal magazine restore is cancelled so that Update does not reparent the
        // magazine after the part has been removed.
        _needsInternalMagRestore = false;

        var tracker = firearm.GetComponent<FirearmMagazineAddonStateTracker>();
        if (tracker != null)
        {
            if (MagGrabTrigger != null)
            {
                MagGrabTrigger.gameObject.SetActive(false);
                MagGrabTrigger.FireArm = null;
            }
            if (AdvancedMagGrabTrigger != null)
            {
                AdvancedMagGrabTrigger.gameObject.SetActive(false);
                AdvancedMagGrabTrigger.FireArm = null;
            }

            // 1. Restore Detachable Magazine settings
            if (OverridesExternalMagazines)
            {
                // Values are restored from the tracker's cached baseline rather than from this
                // part's own fields.
                firearm.UsesMagazines = tracker.OriginalUsesMagazines;
                firearm.MagazineType = tracker.OriginalMagazineType;
                firearm.MagazineMountPos = tracker.OriginalMagazineMountPos;
                firearm.MagazineEjectPos = tracker.OriginalMagazineEjectPos;
                if (MagazineWellTrigger != null) MagazineWellTrigger.FireArm = null;
            }

            if (firearm.AudioClipSet != null)
            {
                // The mag sounds are restored by every part, which also undoes the swaps made in
                // Update.
                firearm.AudioClipSet.MagazineIn = tracker.OriginalMagazineInAudio;
                firearm.AudioClipSet.MagazineOut = tracker.OriginalMagazineOutAudio;
            }

            // 3. Restore internal magazine settings
            if (EnablesInternalMagazine && InternalMagazine != null)
            {
                // The part's internal magazine is destroyed, and the firearm's magazine reference
                // is cleared.
                UnityEngine.Object.Destroy(InternalMagazine.gameObject);
                firearm.UsesMagazines = tracker.OriginalUsesMagazines;
                firearm.Magazine = null;
            }

            // 4. Restore magazine release button behaviors
            if (OverridesMagReleaseButton)
            {
                RestoreMagReleaseButton(firearm, tracker);
            }

            // 5. Restore stripper clip settings
            if (OverridesStripperClips)
            {
                firearm.UsesClips = tracker.OriginalUsesClips;
                firearm.ClipType = tracker.OriginalClipType;
                firearm.ClipMountPos = tracker.OriginalClipMountPos;
                firearm.ClipEjectPos = tracker.OriginalClipEjectPos;
                firearm.ClipTrigger = tracker.OriginalClipTrigger;
                if (ClipWellTrigger != null) ClipWellTrigger.FireArm = null;
            }

            // 6. Restore top cover settings
            if (OverridesTopCover)
            {
                firearm.UsesTopCover = tracker.OriginalUsesTopCover;
                firearm.IsTopCoverUp = tracker.OriginalIsTopCoverUp;
                if (TopCoverScript != null) TopCoverScript.FireArm = null;
            }

            // 7. Restore caliber conversion settings
            if (OverridesRoundType)
            {
                firearm.RoundType = tracker.OriginalRoundType;
                List<FVRFireArmChamber> chambers = firearm.GetChambers();
                if (chambers != null)
                {
                    for (int i = 0; i < chambers.Count; i++)
                    {
                        if (OverridesRoundType)
                        {
                            // Chambers are emptied before they revert, so no round of the
                            // converted calibre stays chambered.
                            chambers[i].Unload();
                        }
                        chambers[i].RoundType = tracker.OriginalRoundType;
                    }
                }
                // Restore physical firearm anchor wrapper roundtype baseline
                if (firearm.ObjectWrapper != null)
                {
                    firearm.ObjectWrapper.RoundType = tracker.OriginalRoundType;
                }
            }

            // 8. Restore belt-fed settings & Delinker settings
            if (OverridesBeltFed)
            {
                if (firearm.UsesBelts && firearm.BeltDD != null)
                {
                    // The belt is released and emptied on the current display before the
                    // receiver's original display data is put back.
                    firearm.BeltDD.ForceRelease();
                    firearm.BeltDD.BeltRounds.Clear();
                    firearm.BeltDD.UpdateProxyRounds(0);
                }
                firearm.UsesBelts = tracker.OriginalUsesBelts;
                firearm.BeltDD = tracker.OriginalBeltDD;
                firearm.BeltBoxMountPos = tracker.OriginalBeltBoxMountPos;
                firearm.BeltBoxEjectPos = tracker.OriginalBeltBoxEjectPos;
                firearm.RequiresBoltBackToSeatBelt = tracker.OriginalRequiresBoltBack;
                // The delinker is restored only by a part that changed it.
                if (DelinkerSystemOverride != null) RestoreDelinker(firearm, tracker);
                if (BeltRemovalTrigger != null) BeltRemovalTrigger.FireArm = null;
            }

            // DECENTRALIZED TEARDOWN: Decrement active counter and perform complete teardown ONLY when count hits 0
            tracker.ActiveAddonCount--;
            // The receiver's grab triggers and original magazine are restored only when the last
            // addon leaves.
            if (tracker.ActiveAddonCount <= 0)
            {
                // Re-enable receiver's original grab triggers
                for (int i = 0; i < tracker.DisabledReceiverGrabTriggers.Count; i++)
                {
                    // Null entries are skipped, because a recorded trigger may have been destroyed
                    // while the part was fitted.
                    if (tracker.DisabledReceiverGrabTriggers[i] != null)
                    {
                        tracker.DisabledReceiverGrabTriggers[i].SetActive(true);
                    }
                }
                tracker.DisabledReceiverGrabTriggers.Clear();

                // Restore native receiver's original loaded magazine and re-enable native reload triggers
                if (tracker.OriginalReceiverMagazine != null)
                {
                    tracker.OriginalReceiverMagazine.gameObject.SetActive(true);
                    firearm.Magazine = tracker.OriginalReceiverMagazine;

                    FVRFireArmMagazineReloadTrigger[] baseReloadTriggers = firearm.GetComponentsInChildren<FVRFireArmMagazineReloadTrigger>(true);
                    for (int i = 0; i < baseReloadTriggers.Length; i++)
                    {
                        baseReloadTriggers[i].Magazine = tracker.OriginalReceiverMagazine;
                        baseReloadTriggers[i].gameObject.SetActive(true);
                        baseReloadTriggers[i].enabled = true;
                    }
                    tracker.OriginalReceiverMagazine = null;
                }

                if (EnableDebugLogging)
                {
                    Debug.Log("[FirearmMagazineAddons] Cleanup - Restored all native receiver baselines. Destroying state tracker.");
                }

                // Destroy the tracker component completely now that all receiver states are perfectly restored
                UnityEngine.Object.Destroy(tracker);
            }
        }

        // This part's firearm and belt tracking state are always cleared, even when no tracker was
        // found.
        _mainFireArm = null;
        _lastMagazine = null;
        _currentGrabPointBox = null;
        _currentHiddenInBoxSpot = null;
    }

    /// <summary>
    /// Dynamically enables or disables the magazine release button on base firearms capable of using external magazines.
    /// </summary>
    private void ModifyMagReleaseButton(FVRFireArm firearm, bool enableButton, FirearmMagazineAddonStateTracker tracker)
    {
        // Only these four receiver types have a release button setting. For any other type nothing
        // is changed. The tracker stored the original when it was created.
        if (firearm is ClosedBoltWeapon closedBolt)
        {
            closedBolt.HasMagReleaseButton = enableButton;
        }
        else if (firearm is OpenBoltReceiver openBolt)
        {
            openBolt.HasMagReleaseButton = enableButton;
        }
        else if (firearm is Handgun handgun)
        {
            handgun.HasMagReleaseButton = enableButton;
        }
        else if (firearm is BoltActionRifle boltAction)
        {
            // Bolt-action rifles use a differently named flag, HasMagEjectionButton, for the same
            // purpose.
            boltAction.HasMagEjectionButton = enableButton;
        }
    }

    /// <summary>
    /// Restores the native magazine release button settings on the base firearm.
    /// </summary>
    private void RestoreMagReleaseButton(FVRFireArm firearm, FirearmMagazineAddonStateTracker tracker)
    {
        if (firearm is ClosedBoltWeapon closedBolt)
        {
            closedBolt.HasMagReleaseButton = tracker.OrigMagReleaseState;
        }
        else if (firearm is OpenBoltReceiver openBolt)
        {
            openBolt.HasMagReleaseButton = tracker.OrigMagReleaseState;
        }
        else if (firearm is Handgun handgun)
        {
            handgun.HasMagReleaseButton = tracker.OrigMagReleaseState;
        }
        else if (firearm is BoltActionRifle boltAction)
        {
            boltAction.HasMagEjectionButton = tracker.OrigMagReleaseState;
        }
    }

    // --- HELPER METHODS TO DYNAMICALLY TOGGLE DELINKER ON SUPPORTED WEAPONS ---
    private void ModifyDelinker(FVRFireArm firearm, bool enableDelinker, ParticleSystem customSystem, FirearmMagazineAddonStateTracker tracker)
    {
        // Only closed-bolt and open-bolt receivers have a delinker. For other types nothing is
        // changed. The tracker stored the originals when it was created.
        if (firearm is ClosedBoltWeapon closedBolt)
        {
            closedBolt.UsesDelinker = enableDelinker;
            // Without a custom system, the receiver keeps its own particle system even though
            // UsesDelinker is changed.
            if (customSystem != null) closedBolt.DelinkerSystem = customSystem; // Replaces the firearm's own delinker particle system
        }
        else if (firearm is OpenBoltReceiver openBolt)
        {
            openBolt.UsesDelinker = enableDelinker;
            if (customSystem != null) openBolt.DelinkerSystem = customSystem;
        }
    }

    private void RestoreDelinker(FVRFireArm firearm, FirearmMagazineAddonStateTracker tracker)
    {
        if (firearm is ClosedBoltWeapon closedBolt)
        {
            closedBolt.UsesDelinker = tracker.OrigUsesDelinker;
            closedBolt.DelinkerSystem = tracker.OrigDelinkerSystem;
        }
        else if (firearm is OpenBoltReceiver openBolt)
        {
            openBolt.UsesDelinker = tracker.OrigUsesDelinker;
            openBolt.DelinkerSystem = tracker.OrigDelinkerSystem;
        }
    }

    // --- VISUAL EDITOR GIZMOS ---
    private void OnDrawGizmos()
    {
        // The gizmo draws only when all the belt inputs are assigned. Unlike runtime, it never
        // uses a loaded box's grab point.
        if (OverridesBeltFed && BeltExitPointOverride != null && FeedTrayEntPos != null && BeltDisplayData != null)
        {
            Mesh previewMesh = null;

            // 1. Resolve preview shape identically to vanilla by checking our assigned prefab or active live proxies
            if (CustomProxyPrefab != null)
            {
                var mf = CustomProxyPrefab.GetComponentInChildren<MeshFilter>(true);
                if (mf != null) previewMesh = mf.sharedMesh;
            }
            else if (BeltDisplayData.ProxyRounds != null && BeltDisplayData.ProxyRounds.Count > 0 && BeltDisplayData.ProxyRounds[0] != null)
            {
                var mfs = BeltDisplayData.ProxyRounds[0].GetComponentsInChildren<MeshFilter>(true);
                if (mfs.Length > 0) previewMesh = mfs[0].sharedMesh;
            }

            Vector3 P0 = BeltExitPointOverride.position;
            Vector3 P2 = FeedTrayEntPos.position;
            Vector3 P1 = Vector3.Lerp(P0, P2, 0.5f) + (Vector3.down * BeltGravitySag);

            // 2. Calculate true arc length to determine perfectly how many bullets would be generated
            float arcLength = 0f;
            Vector3 lastPoint = P0;
            int segments = 10;
            for (int i = 1; i <= segments; i++)
            {
                float t = (float)i / segments;
                Vector3 currentPoint = (1 - t) * (1 - t) * P0 + 2 * (1 - t) * t * P1 + t * t * P2;
                arcLength += Vector3.Distance(lastPoint, currentPoint);
                lastPoint = currentPoint;
            }

            float spacing = BeltDisplayData.DistanceBetweenRounds;
            if (spacing <= 0) spacing = 0.03f;
            // The count uses the same chord sum and spacing rules as the runtime generation, so
            // the preview shows the number of proxies that would be created.
            int calculatedCount = Mathf.CeilToInt(arcLength / spacing);

            // 3. Draw shape or placeholder vertex at every calculated interpolationpoint
            for (int i = 0; i < calculatedCount; i++)
            {
                // A single proxy sits at t = 0, which avoids dividing by zero. Unlike the runtime
                // curve, the preview spreads exactly calculatedCount points from end to end.
                float t = calculatedCount > 1 ? (float)i / (calculatedCount - 1) : 0f;
                Vector3 pos = (1 - t) * (1 - t) * P0 + 2 * (1 - t) * t * P1 + t * t * P2;

                // Tangent of quadratic Bezier curve: B'(t) = 2(1-t)(P1-P0) + 2t(P2-P1)
                Vector3 tangent = 2 * (1 - t) * (P1 - P0) + 2 * t * (P2 - P1);
                Vector3 rotDir = tangent.normalized;
                if (rotDir == Vector3.zero) rotDir = transform.forward;

                Vector3 upDir = transform.up;
                // Guard against LookRotation failure when forward dir is collinear with up
                if (Mathf.Abs(Vector3.Dot(rotDir, upDir)) > 0.95f)
                {
                    upDir = transform.forward;
                }

                Quaternion rot = Quaternion.LookRotation(rotDir, upDir) * Quaternion.Euler(BulletRotationOffset);

                if (previewMesh != null)
                {
                    Gizmos.color = Color.white;
                    Gizmos.DrawMesh(previewMesh, pos, rot, Vector3.one);
                }
                else
                {
                    Gizmos.color = Color.green;
                    // Without a mesh to preview, each position is marked with a green sphere of
                    // 0.012 m radius.
                    Gizmos.DrawSphere(pos, 0.012f);
                }
            }
        }
    }
}
