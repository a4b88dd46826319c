/*
 * This BepInEx plugin lets prefabs carrying MultipleGroupIDAttachment join Modular Workshop part
 * groups beyond their own, which are listed in AdditionalGroupIDs. On startup and on every scene
 * load it runs a coroutine that rescans repeatedly for about twenty seconds. Each scan gathers
 * candidate prefabs from loaded assets and from the prefab lists of existing groups, then passes
 * each one to InjectPrefabIntoGroups. That method adds the prefab to every listed group, building
 * a new group definition when none exists. m_registeredPairs records prefab/group pairs already
 * handled, so later scans skip them.
 */
using BepInEx;
using ModularWorkshop;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

[BepInPlugin("com.custom.multiplegroupidattachment", "MultipleGroupIDAttachment", "1.0.0")]
public class MultipleGroupIDPlugin : BaseUnityPlugin
{
    private static MultipleGroupIDPlugin s_instance;
    public static MultipleGroupIDPlugin Instance => s_instance;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Keys are formed as instance ID, a colon, then group ID, for example "12345:Stocks".
    /// </summary>
    private HashSet<string> m_registeredPairs = new HashSet<string>();
    /// <summary>
    /// Only one registration coroutine runs at a time. A scene load during a run does not restart
    /// its timer.
    /// </summary>
    private bool m_isRunning = false;

    public void Awake()
    {
        s_instance = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
        TriggerScan();
    }

    public void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        TriggerScan();
    }

    public void TriggerScan()
    {
        if (!m_isRunning)
        {
            StartCoroutine(RegistrationRoutine());
        }
    }

    private IEnumerator RegistrationRoutine()
    {
        m_isRunning = true;
        float timeElapsed = 0f;
        // Scans happen at elapsed 0, 1.5 and so on up to 19.5, which is 14 passes. The final call
        // after the loop makes 15, spread over about 21 seconds.
        while (timeElapsed < 20f)
        {
            ProcessRegistrations();
            yield return new WaitForSeconds(1.5f);
            timeElapsed += 1.5f;
        }
        ProcessRegistrations();
        m_isRunning = false;
    }

    private void ProcessRegistrations()
    {
        // If the groups dictionary does not exist yet, the pass does nothing and the next pass
        // retries.
        if (ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary == null) return;

        MultipleGroupIDAttachment[] attachments = Resources.FindObjectsOfTypeAll<MultipleGroupIDAttachment>();
        if (attachments != null && attachments.Length > 0)
        {
            for (int i = 0; i < attachments.Length; i++)
            {
                MultipleGroupIDAttachment attachment = attachments[i];
                if (attachment == null || attachment.gameObject == null) continue;
                // A copy spawned in a scene is not a prefab and goes when the scene does.
                if (attachment.gameObject.scene.IsValid()) continue;
                if (attachment.AdditionalGroupIDs == null || attachment.AdditionalGroupIDs.Length == 0) continue;

                InjectPrefabIntoGroups(attachment.gameObject, attachment.AdditionalGroupIDs);
            }
        }

        if (ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.Count > 0)
        {
            // The values are copied first because InjectPrefabIntoGroups can add new groups to the
            // dictionary while this loop walks it.
            List<ModularWorkshopPartsDefinition> definitionsSnapshot = new List<ModularWorkshopPartsDefinition>(ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.Values);
            for (int i = 0; i < definitionsSnapshot.Count; i++)
            {
                ModularWorkshopPartsDefinition definition = definitionsSnapshot[i];
                if (definition == null || definition.ModularPrefabs == null) continue;

                // The index loop re-reads Count each time, so a prefab appended to this same list
                // during the loop is visited too.
                for (int p = 0; p < definition.ModularPrefabs.Count; p++)
                {
                    GameObject prefab = definition.ModularPrefabs[p];
                    if (prefab == null) continue;

                    MultipleGroupIDAttachment component = prefab.GetComponent<MultipleGroupIDAttachment>();
                    if (component != null && component.AdditionalGroupIDs != null && component.AdditionalGroupIDs.Length > 0)
                    {
                        InjectPrefabIntoGroups(prefab, component.AdditionalGroupIDs);
                    }
                }
            }
        }
    }

    private void InjectPrefabIntoGroups(GameObject prefab, string[] targetGroupIDs)
    {
        ModularWeaponPart modPart = prefab.GetComponent<ModularWeaponPart>();
        // The part's Name is used when it has a ModularWeaponPart, otherwise the GameObject name.
        // The name is compared against parts already in the group.
        string partName = (modPart != null) ? modPart.Name : prefab.name;

        int prefabId = prefab.GetInstanceID();

        for (int i = 0; i < targetGroupIDs.Length; i++)
        {
            string groupID = targetGroupIDs[i];
            // Null or empty entries in AdditionalGroupIDs are ignored.
            if (string.IsNullOrEmpty(groupID)) continue;

            string injectionKey = prefabId.ToString() + ":" + groupID;
            if (m_registeredPairs.Contains(injectionKey)) continue;

            ModularWorkshopPartsDefinition existingDefinition;
            if (ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.TryGetValue(groupID, out existingDefinition))
            {
                // When the stored definition or its prefab list is null, nothing is recorded, so
                // the pair is tried again on a later pass.
                if (existingDefinition != null && existingDefinition.ModularPrefabs != null)
                {
                    // When another prefab in the group already has this part name, this prefab is
                    // not added. The pair is still marked as done.
                    if (IsPartNameAlreadyInGroup(existingDefinition, partName))
                    {
                        m_registeredPairs.Add(injectionKey);
                        continue;
                    }

                    if (!existingDefinition.ModularPrefabs.Contains(prefab))
                    {
                        existingDefinition.ModularPrefabs.Add(prefab);
                        m_registeredPairs.Add(injectionKey);
                        
                        if (EnableDebugLogging)
                        {
                            Debug.Log("[MultipleGroupIDAttachment] Injected prefab '" + prefab.name + "' into existing group: " + groupID);
                        }
                    }
                    else
                    {
                        // The prefab is already in the list, so the pair is only recorded.
                        m_registeredPairs.Add(injectionKey);
                    }
                }
            }
            else
            {
                // A missing group gets a definition built at runtime, holding just this prefab and
                // using the group ID as its display name.
                ModularWorkshopPartsDefinition newDefinition = ScriptableObject.CreateInstance<ModularWorkshopPartsDefinition>();
                newDefinition.name = groupID + "_DynamicDefinition";
                newDefinition.ModularPartsGroupID = groupID;
                newDefinition.DisplayName = groupID;
                newDefinition.ModularPrefabs = new List<GameObject>();
                
                newDefinition.ModularPrefabs.Add(prefab);
                ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.Add(groupID, newDefinition);
                m_registeredPairs.Add(injectionKey);

                if (EnableDebugLogging)
                {
                    Debug.Log("[MultipleGroupIDAttachment] Created dynamic group '" + groupID + "' and registered prefab: " + prefab.name);
                }
            }
        }
    }

    private bool IsPartNameAlreadyInGroup(ModularWorkshopPartsDefinition def, string targetPartName)
    {
        // Only prefabs with a ModularWeaponPart are compared, and matching ignores case. A part
        // name taken from a GameObject name therefore matches only a ModularWeaponPart carrying
        // that same name.
        if (def == null || def.ModularPrefabs == null) return false;

        for (int i = 0; i < def.ModularPrefabs.Count; i++)
        {
            GameObject prefab = def.ModularPrefabs[i];
            if (prefab == null) continue;

            ModularWeaponPart mod = prefab.GetComponent<ModularWeaponPart>();
            if (mod != null)
            {
                if (string.Equals(mod.Name, targetPartName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
