/*
 * Editor component on each placed extra object that ties the GameObject to its ExtraObjectsInRoom
 * record in the loaded room file. Start caches child colliders, renderers, particle systems and
 * lights, adds a labelled sign when there is no mesh, and hides objects outside the group or
 * subgroup being edited. SetActive shows or hides the object by toggling those cached parts and
 * switching it between the clickable and raycast-ignored layers. DestroyObject removes the record
 * from the list that matches its group and subgroup, and Refresh copies the transform back into
 * it.
 */
using UnityEngine;
using TMPro;

public class ExtraObject : MonoBehaviour
{
    public RoomCreator.RoomFile.ExtraObjectsInRoom extraObject;
    public bool locked;

    private Collider[] _colliders;
    private MeshRenderer[] _renderers;
    private ParticleSystem[] _particleSystems;
    private Light[] _lights;

    public ModdingHandlerRooms MI
    {
        get
        {
            return ModdingHandlerRooms.INSTANCE;
        }
    }

    private void Start()
    {
        _colliders = GetComponentsInChildren<Collider>();
        _renderers = GetComponentsInChildren<MeshRenderer>();
        _particleSystems = GetComponentsInChildren<ParticleSystem>();
        _lights = GetComponentsInChildren<Light>();

        // Objects with no MeshRenderer get a small sign prefab showing the identifier so they can
        // be seen and clicked; the renderer cache is rebuilt afterwards to include the sign.
        if (GetComponentsInChildren<MeshRenderer>().Length <= 0)
        {
            ADVRLogger.Log("Extra Object " + extraObject.identifier + " does not have any mesh. Generating...");
            GameObject mySign = Instantiate(ModdingHandlerRooms.INSTANCE.noMeshfilterObj, transform);
            mySign.GetComponentInChildren<TextMeshPro>().text = extraObject.identifier;
            mySign.transform.parent = transform;
            mySign.transform.localRotation = Quaternion.identity;
            mySign.transform.localPosition = Vector3.zero;
            mySign.transform.localScale = Vector3.one * 0.33f;
            _renderers = GetComponentsInChildren<MeshRenderer>();
        }

        // groupID 0 is the base room and stays shown. A grouped object shows when its group is
        // current and either it has no subgroup (subgroupID below 0) or both its subgroup id and
        // index match the ones being edited.
        if (extraObject.groupID > 0)
        {
            bool isInSubGroup = extraObject.subgroupID >= 0;
            bool isActiveSubgroup = isInSubGroup && MI.currentSubgroupId == extraObject.subgroupID && MI.currentSubgroupIdIndex == extraObject.subgroupIDIndex;
            bool isInGroup = extraObject.groupID == MI.currentGroupId;
            bool showGroup = isInGroup && !isInSubGroup;
            bool showSubgroup = isInGroup && isActiveSubgroup;
            SetActive(showGroup || showSubgroup);
        }
    }

    public void SetClickable(bool pVal)
    {
        gameObject.layer = LayerMask.NameToLayer(pVal ? "RoomModderClickable" : "Ignore Raycast");
    }

    public void SetActive(bool a)
    {
        gameObject.layer = LayerMask.NameToLayer(a ? "RoomModderClickable" : "Ignore Raycast");
        // The truth checks skip parts destroyed since they were cached in Start.
        foreach (Collider col in _colliders)
            if (col)
                col.enabled = a;
        foreach (MeshRenderer rend in _renderers)
            if (rend)
                rend.enabled = a;
        foreach (ParticleSystem ps in _particleSystems)
            if (ps)
                if (a)
                {
                    ps.Play();
                }
                else
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
        foreach (Light l in _lights)
            if (l)
                l.enabled = a;
    }

    public void DestroyObject()
    {
        RoomCreator.RoomFile room = ModdingHandlerRooms.INSTANCE._loadedRoomFile;
        if (extraObject.groupID == 0)
        {
            // Records are matched with Equals, and the first equal record in the list is the one
            // removed.
            room.baseExtraObjects.RemoveAt(room.baseExtraObjects.FindIndex(x => x.Equals(extraObject)));
        }
        else
        {
            // Group ids count from 1, so group n sits at index n-1 of room.groups.
            int tInGroupIdx = extraObject.groupID - 1;
            if (extraObject.subgroupID >= 0)
            {
                var tObs = room.groups[tInGroupIdx].subgroups[extraObject.subgroupID].list[extraObject.subgroupIDIndex].subgroupExtraObjects;
                tObs.RemoveAt(tObs.FindIndex(x => x.Equals(extraObject)));
            }
            else
            {
                var tObs = room.groups[tInGroupIdx].groupExtraObjects;
                tObs.RemoveAt(tObs.FindIndex(x => x.Equals(extraObject)));
            }
        }
    }

    public void Refresh()
    {
        // World position and Euler angles are written back, so this must run after the object
        // moves for the room file to keep the change.
        extraObject.pos = transform.position;
        extraObject.rot = transform.eulerAngles;
    }
}
