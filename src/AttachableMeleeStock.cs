/*
 * When this interface is attached, it finds the firearm at the top of the mount chain. If the
 * attachment is an AttachableMeleeWeapon, it registers it with that firearm, and if Point_Stock is
 * set it makes that transform the firearm's shoulder stock. OnDetach finds the same firearm and
 * undoes both steps before calling base.OnDetach.
 */
using FistVR;
using UnityEngine;

public class AttachableMeleeStock : FVRFireArmAttachmentInterface
{
    public Transform Point_Stock;

    public override void OnAttach()
    {
        base.OnAttach();
        
        FVRFireArmAttachmentMount mount = Attachment != null ? Attachment.curMount : null;
        if (mount == null)
        {
            return;
        }

        FVRFireArmAttachmentMount rootMount = mount.GetRootMount();
        // The root mount's parent is preferred, so an interface on a mount nested inside another
        // attachment still reaches the firearm. The direct mount's parent is used when there is no
        // root.
        FVRFireArm fireArm = (rootMount != null ? rootMount.Parent : mount.Parent) as FVRFireArm;
        if (fireArm == null)
        {
            return;
        }

        AttachableMeleeWeapon meleeWeapon = Attachment as AttachableMeleeWeapon;
        if (meleeWeapon != null)
        {
            fireArm.RegisterAttachedMeleeWeapon(meleeWeapon);
        }

        if (Point_Stock != null)
        {
            fireArm.StockPos = Point_Stock;
            fireArm.HasActiveShoulderStock = true;
        }
    }

    public override void OnDetach()
    {
        // The firearm is looked up again from curMount, so this cleanup runs before base.OnDetach.
        FVRFireArmAttachmentMount mount = Attachment != null ? Attachment.curMount : null;
        if (mount != null)
        {
            FVRFireArmAttachmentMount rootMount = mount.GetRootMount();
            FVRFireArm fireArm = (rootMount != null ? rootMount.Parent : mount.Parent) as FVRFireArm;
            if (fireArm != null)
            {
                if (Attachment is AttachableMeleeWeapon)
                {
                    // Passing null clears the firearm's registered melee weapon. It only happens
                    // when this attachment is a melee weapon.
                    fireArm.RegisterAttachedMeleeWeapon(null);
                }

                if (Point_Stock != null)
                {
                    fireArm.StockPos = null;
                    fireArm.HasActiveShoulderStock = false;
                }
            }
        }

        base.OnDetach();
    }
}
