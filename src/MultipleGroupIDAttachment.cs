using UnityEngine;

/// <summary>
/// Marks a modular part prefab that MultipleGroupIDPlugin also registers in each of
/// AdditionalGroupIDs.
/// </summary>
public class MultipleGroupIDAttachment : MonoBehaviour
{
    public string[] AdditionalGroupIDs;
}
