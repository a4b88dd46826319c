using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using FistVR;

public class G36CoupledMagazine : FVRFireArmMagazine
{

    [Header("Coupling Config")]
    [Tooltip("Enable this to print helpful log messages in the Unity console during coupling, uncoupling, and root-shifting events.")]
    public bool DebugMode = false;
    [Tooltip("The sound event played when this magazine couples onto another.")]
    public AudioEvent CoupleSound;
    [Tooltip("The sound event played when this magazine is uncoupled from another.")]
    public AudioEvent UncoupleSound;
    [Tooltip("The transform on the left side of the magazine where another magazine's right clip will connect.")]
    public Transform LeftAnchor;
    [Tooltip("The transform on the right side of the magazine where another magazine's left clip will connect.")]
    public Transform RightAnchor;

    [Header("Active Connections")]
    [Tooltip("Runtime status. Do not edit. Shows the magazine currently connected to our left anchor.")]
    public G36CoupledMagazine LeftConnected;
    [Tooltip("Runtime status. Do not edit. Shows the magazine currently connected to our right anchor.")]
    public G36CoupledMagazine RightConnected;

    [Tooltip("Runtime status. Do not edit. Shows the magazine we are currently parented to.")]
    public G36CoupledMagazine CurrentParent;
    [HideInInspector]
    public bool IsParentOnMyRight;

    private bool m_originalUsesVizInterp = false;
    private bool m_hasCachedUsesVizInterp = false;

    private FVRFireArmReloadTriggerMag[] m_reloadTriggers;
    private Collider[] m_reloadColliders;

    public override void Awake()
    {
        base.Awake();
        // Cache original standard interpolation rule on awake
        this.m_originalUsesVizInterp = this.UsesVizInterp;
        this.m_hasCachedUsesVizInterp = true;

        // Cache reload triggers
        this.m_reloadTriggers = GetComponentsInChildren<FVRFireArmReloadTriggerMag>(true);
        List<Collider> cols = new List<Collider>();
        foreach (var rt in m_reloadTriggers)
        {
            Collider c = rt.GetComponent<Collider>();
            if (c != null)
                cols.Add(c);
        }
        this.m_reloadColliders = cols.ToArray();

        // Disable palming gestures while keeping reloads fully active
        var palmField = typeof(FVRFireArmMagazine).GetField("m_canPalm", BindingFlags.NonPublic | BindingFlags.Instance);
        if (palmField != null)
        {
            palmField.SetValue(this, false);
        }
    }

    public override bool IsInteractable()
    {
        // If we have a parent, we are a sub-magazine and can always be grabbed off
        if (CurrentParent != null)
        {
            return true;
        }
        return base.IsInteractable();
    }

    public override void ForceBreakInteraction()
    {
        bool addedRigidbody = false;
        if (this.RootRigidbody == null)
        {
            RecoverRigidbody();
            addedRigidbody = true;
        }

        // Disable alt grip binding inside ForceBreakInteraction to prevent base FVRPhysicalObject from detecting detachment of awkward grip and re-initializing physics
        var oldAltGrip = this.AltGrip;
        this.AltGrip = null;
        base.ForceBreakInteraction();
        this.AltGrip = oldAltGrip;

        if (addedRigidbody)
        {
            if (RootRigidbody != null)
            {
                RootRigidbody.isKinematic = true;
                RootRigidbody.detectCollisions = false;
            }
            StoreAndDestroyRigidbody();
            RootRigidbody = null;
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // When mounted in a gun
        if (this.State == MagazineState.Locked)
        {
            // Enforce mechanical safeguard: Break interaction with any active sub-clips to prevent overlay spawning bugs
            if (LeftConnected != null && LeftConnected.IsHeld)
            {
                LeftConnected.ForceBreakInteraction();
            }
            if (RightConnected != null && RightConnected.IsHeld)
            {
                RightConnected.ForceBreakInteraction();
            }

            // If mounted in a gun and also has a parent, shift root physics
            if (FireArm != null && CurrentParent != null)
            {
                BecomeRoot();
            }
        }
    }

    public override void SetQuickBeltSlot(FVRQuickBeltSlot slot)
    {
        base.SetQuickBeltSlot(slot);
        string layerName = (slot != null && !IsHeld) ? "NoCol" : "Default";

        // Propagate layer changes to child boxmag clips
        if (LeftConnected != null) LeftConnected.SetAllCollidersToLayer(false, layerName);
        if (RightConnected != null) RightConnected.SetAllCollidersToLayer(false, layerName);
    }

    private void OnTriggerEnter(Collider other)
    {
        // Prevent coupling or ramming while holstered in the quick belt
        if (this.QuickbeltSlot != null)
        {
            return;
        }

        // Prevent coupling if we are mounted in a gun
        if (this.State == MagazineState.Locked)
        {
            return;
        }

        bool meAttached = this.IsHeld || State == MagazineState.Locked;
        if (!meAttached) return;

        G36CoupledMagazine otherMag = other.GetComponentInParent<G36CoupledMagazine>();
        if (otherMag == null || otherMag == this) return;

        // Prevent coupling if the other magazine is holstered in the quick belt
        if (otherMag.QuickbeltSlot != null)
        {
            return;
        }

        if (DebugMode)
            Debug.Log("G36Coupler: Trigger overlap detected between " + this.name + " and " + otherMag.name);

        bool otherIsLoose = !otherMag.IsHeld && otherMag.State == MagazineState.Free && otherMag.CurrentParent == null;
        if (!otherIsLoose) return;

        // Check if it belongs to the left or right anchor and that anchor is free
        if (other.transform == otherMag.LeftAnchor)
        {
            float distLeft = Vector3.Distance(this.LeftAnchor.position, other.transform.position);
            float distRight = Vector3.Distance(this.RightAnchor.position, other.transform.position);
            bool isTargetOnMyRight = distLeft < distRight;
            if (isTargetOnMyRight && LeftConnected != null) return; // Left anchor taken
            if (!isTargetOnMyRight && RightConnected != null) return; // Right anchor taken

            otherMag.CoupleTo(this, isTargetOnMyRight);
        }
        else if (other.transform == otherMag.RightAnchor)
        {
            float distLeft = Vector3.Distance(this.LeftAnchor.position, other.transform.position);
            float distRight = Vector3.Distance(this.RightAnchor.position, other.transform.position);
            bool isTargetOnMyRight = distLeft < distRight;
            if (isTargetOnMyRight && LeftConnected != null) return; // Left anchor taken
            if (!isTargetOnMyRight && RightConnected != null) return; // Right anchor taken

            otherMag.CoupleTo(this, isTargetOnMyRight);
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        // If this is a sub-clip, uncouple it first before normal pickup rules apply
        if (this.CurrentParent != null)
        {
            this.Uncouple();
        }

        base.BeginInteraction(hand);
    }

    public override GameObject DuplicateFromSpawnLock(FVRViveHand hand)
    {
        GameObject obj = base.DuplicateFromSpawnLock(hand);
        G36CoupledMagazine newHost = obj.GetComponent<G36CoupledMagazine>();
        if (newHost == null) return obj;

        // --- CLONE LEFT SUB-CLIP ---
        if (this.LeftConnected != null)
        {
            GameObject leftClipObj = UnityEngine.Object.Instantiate(this.LeftConnected.ObjectWrapper.GetGameObject());
            G36CoupledMagazine leftClone = leftClipObj.GetComponent<G36CoupledMagazine>();

            // Deep copy round count and LoadedRounds array
            leftClone.m_numRounds = this.LeftConnected.m_numRounds;
            if (leftClone.LoadedRounds == null || leftClone.LoadedRounds.Length < leftClone.m_capacity)
            {
                leftClone.LoadedRounds = new FVRLoadedRound[leftClone.m_capacity];
            }
            for (int i = 0; i < Mathf.Min(this.LeftConnected.LoadedRounds.Length, leftClone.LoadedRounds.Length); i++)
            {
                if (this.LeftConnected.LoadedRounds[i] != null)
                {
                    leftClone.LoadedRounds[i] = new FVRLoadedRound
                    {
                        LR_Class = this.LeftConnected.LoadedRounds[i].LR_Class,
                        LR_Mesh = this.LeftConnected.LoadedRounds[i].LR_Mesh,
                        LR_Material = this.LeftConnected.LoadedRounds[i].LR_Material,
                        LR_ObjectWrapper = this.LeftConnected.LoadedRounds[i].LR_ObjectWrapper
                    };
                }
            }

            leftClone.UpdateBulletDisplay();

            // Re-bond clone left clip directly to clone host
            leftClone.CoupleTo(newHost, true);
        }

        // --- CLONE RIGHT SUB-CLIP ---
        if (this.RightConnected != null)
        {
            GameObject rightClipObj = UnityEngine.Object.Instantiate(this.RightConnected.ObjectWrapper.GetGameObject());
            G36CoupledMagazine rightClone = rightClipObj.GetComponent<G36CoupledMagazine>();

            // Deep copy round count and LoadedRounds array
            rightClone.m_numRounds = this.RightConnected.m_numRounds;
            if (rightClone.LoadedRounds == null || rightClone.LoadedRounds.Length < rightClone.m_capacity)
            {
                rightClone.LoadedRounds = new FVRLoadedRound[rightClone.m_capacity];
            }
            for (int i = 0; i < Mathf.Min(this.RightConnected.LoadedRounds.Length, rightClone.LoadedRounds.Length); i++)
            {
                if (this.RightConnected.LoadedRounds[i] != null)
                {
                    rightClone.LoadedRounds[i] = new FVRLoadedRound
                    {
                        LR_Class = this.RightConnected.LoadedRounds[i].LR_Class,
                        LR_Mesh = this.RightConnected.LoadedRounds[i].LR_Mesh,
                        LR_Material = this.RightConnected.LoadedRounds[i].LR_Material,
                        LR_ObjectWrapper = this.RightConnected.LoadedRounds[i].LR_ObjectWrapper
                    };
                }
            }

            rightClone.UpdateBulletDisplay();

            // Re-bond clone right clip directly to clone host
            rightClone.CoupleTo(newHost, false);
        }

        return obj;
    }

    public void CoupleTo(G36CoupledMagazine targetParent, bool isTargetOnMyRight)
    {
        CurrentParent = targetParent;
        IsParentOnMyRight = isTargetOnMyRight;

        Transform targetAnchor = isTargetOnMyRight ? targetParent.LeftAnchor : targetParent.RightAnchor;

        if (isTargetOnMyRight)
        {
            targetParent.LeftConnected = this;
            this.RightConnected = targetParent;
        }
        else
        {
            targetParent.RightConnected = this;
            this.LeftConnected = targetParent;
        }

        // Diagnostic logging before parenting changes
        if (DebugMode)
        {
            Debug.Log("G36Coupler: Coupling " + this.name + " to parent " + targetParent.name);
            Debug.Log("G36Coupler Diagnostics (Pre-Parent): " + this.name + " World Position = " + this.transform.position.ToString("F4") + ", Rotation = " + this.transform.rotation.eulerAngles.ToString("F4"));
            Debug.Log("G36Coupler Diagnostics (Pre-Parent): Parent " + targetParent.name + " World Position = " + targetParent.transform.position.ToString("F4") + ", Rotation = " + targetParent.transform.rotation.eulerAngles.ToString("F4"));
            Debug.Log("G36Coupler Diagnostics: Target Anchor localPosition = " + targetAnchor.localPosition.ToString("F4") + ", localEulerAngles = " + targetAnchor.localEulerAngles.ToString("F4"));
        }

        if (CoupleSound != null)
        {
            SM.PlayCoreSound(FVRPooledAudioType.Generic, CoupleSound, this.transform.position);
        }

        // Force break any active interaction (prevent "ghost hand" duplicates)
        if (this.IsHeld)
        {
            this.ForceBreakInteraction();
        }

        // Neutralize physics states (set State to Free/0 to prevent base.FVRUpdate auto-drop).
        // Note: We do NOT call base.PlayAudioEvent here to prevent duplicate BeginMagazineDetachSequence calls on the host gun.
        this.State = FVRFireArmMagazine.MagazineState.Free;
        this.FireArm = null;

        // Disable standard visual interpolation because our magazine is parented down the kinematic chain.
        // Leaving it enabled corrupts weaponModel_QBV relative transformations and causes physical rotation blending bugs.
        this.UsesVizInterp = false;

        // Disable collision triggers to prevent suction-sticking
        Collider[] colliders = GetComponentsInChildren<Collider>(true);
        foreach (var col in colliders)
        {
            // Disable vanilla load triggers and grab triggers only (do not disable our custom left/right anchor triggers)
            bool isLoadOrGrabTrigger = col.isTrigger && col.transform != this.LeftAnchor && col.transform != this.RightAnchor;
            if (isLoadOrGrabTrigger)
            {
                col.enabled = false;
            }
            else if (!col.isTrigger)
            {
                // Keep solid physical colliders enabled for mechanical bridging against ignored sub-clips
                col.enabled = true;
            }
        }

        // Destroy rigidbody
        if (this.RootRigidbody != null)
        {
            this.RootRigidbody.isKinematic = true;
            this.RootRigidbody.detectCollisions = false;
            StoreAndDestroyRigidbody();
            this.RootRigidbody = null;
        }

        // Disable character controller collisions
        SetAllCollidersToLayer(false, "Default");

        SetCollisionsWith(targetParent, true);

        // Reset parenting to target anchor
        this.transform.SetParent(targetAnchor, false);
        this.transform.localPosition = Vector3.zero;
        this.transform.localRotation = Quaternion.Inverse(targetAnchor.localRotation);
        this.transform.localScale = Vector3.one;

        if (DebugMode)
        {
            Debug.Log("G36Coupler Diagnostics (Post-Parent): " + this.name + " Local Position relative to Anchor = " + this.transform.localPosition.ToString("F4") + ", Local Rotation = " + this.transform.localRotation.eulerAngles.ToString("F4"));
            Debug.Log("G36Coupler Diagnostics (Post-Parent): " + this.name + " World Position = " + this.transform.position.ToString("F4") + ", World Rotation = " + this.transform.rotation.eulerAngles.ToString("F4"));
        }
    }

    public void Uncouple(bool recoverPhysics = true)
    {
        // If we have a parent, sever parenting links
        if (CurrentParent != null)
        {
            if (DebugMode)
                Debug.Log("G36Coupler: Uncoupling " + this.name + " from parent " + CurrentParent.name);

            if (UncoupleSound != null)
            {
                SM.PlayCoreSound(FVRPooledAudioType.Generic, UncoupleSound, this.transform.position);
            }

            SetCollisionsWith(CurrentParent, false);

            if (CurrentParent.LeftConnected == this) CurrentParent.LeftConnected = null;
            if (CurrentParent.RightConnected == this) CurrentParent.RightConnected = null;
            if (LeftConnected == CurrentParent) LeftConnected = null;
            if (RightConnected == CurrentParent) RightConnected = null;

            CurrentParent = null;
        }

        // Neutralize physics states to prevent base.FVRUpdate auto-drop
        this.State = FVRFireArmMagazine.MagazineState.Free;
        this.FireArm = null;

        // Restore standard visual interpolation rule
        if (this.m_hasCachedUsesVizInterp)
        {
            this.UsesVizInterp = this.m_originalUsesVizInterp;
        }

        // Re-enable triggers
        Collider[] colliders = GetComponentsInChildren<Collider>(true);
        foreach (var col in colliders)
        {
            col.enabled = true;
        }

        SetMagParent(null);
        SetMagChild(null);
        this.transform.SetParent(null);

        if (recoverPhysics)
        {
            // Recover physics
            this.RecoverRigidbody();
            this.SetAllCollidersToLayer(false, "Default");
        }
    }

    public void BecomeRoot()
    {
        if (CurrentParent == null) return;

        G36CoupledMagazine oldParent = CurrentParent;
        if (DebugMode)
            Debug.Log("G36Coupler: Shifting physics root. " + this.name + " is now root (State: " + this.State + "). Demoting " + oldParent.name + " to child.");

        // Determine the relative offsets before unparenting
        bool wasParentOnMyRight = IsParentOnMyRight;

        // Unparent ourselves from the physical gun chain WITHOUT recovering physics (so we don't fall under gravity)
        CurrentParent = null;

        // Update gun's magazine reference immediately if mounted
        if (this.FireArm != null)
        {
            this.FireArm.Magazine = this;
        }

        // Uncouple the old parent from our left/right anchors and re-bond it as our child WITHOUT recovering physics
        oldParent.Uncouple(recoverPhysics: false);
        oldParent.CoupleTo(this, !wasParentOnMyRight);
    }

    private void SetCollisionsWith(G36CoupledMagazine other, bool ignore)
    {
        if (other == null) return;
        Collider[] myCols = GetComponentsInChildren<Collider>(true);
        Collider[] otherCols = other.GetComponentsInChildren<Collider>(true);
        foreach (var c1 in myCols)
        {
            foreach (var c2 in otherCols)
            {
                Physics.IgnoreCollision(c1, c2, ignore);
            }
        }
    }
}
