/*
 * Gives selected body meshes shadow-only twins. Spawned builds one hidden child copy per entry of
 * objectsToCopy, indexed the same way. RefreshModels later re-syncs each copy's mesh and makes it
 * visible to shadow rendering.
 */
using Fusion;
using UnityEngine;
using UnityEngine.Rendering;

public class PlayerBodyShadowSupport : ADVRNetworkBehaviourSimple
{
    public GameObject[] objectsToCopy;

    GameObject[] _localCopies;

    public override void Spawned()
    {
        base.Spawned();

        // Indexes match objectsToCopy, and slots for null sources stay null.
        _localCopies = new GameObject[objectsToCopy.Length];

        for (int i = 0; i < objectsToCopy.Length; i++)
        {
            GameObject go = objectsToCopy[i];

            if (go == null)
                continue;

            var mf = go.GetComponent<MeshFilter>();
            var mr = go.GetComponent<MeshRenderer>();

            var copyGo = new GameObject("shadow support " + go.name);
            copyGo.transform.SetParent(go.transform, false);
            copyGo.transform.localPosition = Vector3.zero;
            copyGo.transform.localRotation = Quaternion.identity;
            copyGo.transform.localScale = Vector3.one;
            // The copy starts on the InvisibleToCamera layer and inactive, so it casts no shadow
            // until RefreshModels runs.
            copyGo.layer = LayerMask.NameToLayer("InvisibleToCamera");

            var shadowMf = copyGo.AddComponent<MeshFilter>();
            shadowMf.sharedMesh = mf.sharedMesh;
            var shadowMr = copyGo.AddComponent<MeshRenderer>();

            if (mr != null)
                shadowMr.sharedMaterials = mr.sharedMaterials;

            shadowMr.receiveShadows = false;
            // ShadowsOnly draws only the shadow and never the mesh itself.
            shadowMr.shadowCastingMode = ShadowCastingMode.ShadowsOnly;

            _localCopies[i] = copyGo;
            copyGo.gameObject.SetActive(false);
        }
    }

    public void RefreshModels()
    {
        // Skips the refresh if Spawned has not run yet or objectsToCopy changed length since,
        // because the indexes would no longer line up.
        if (_localCopies == null || _localCopies.Length == 0 ||  _localCopies.Length != objectsToCopy.Length)
            return;

        for (int i = 0; i < objectsToCopy.Length; i++)
        {
            var go = objectsToCopy[i];
            var shadowGo = _localCopies[i];

            if (go == null || shadowGo == null)
                continue;

            var shadowMf = shadowGo.GetComponent<MeshFilter>();

            if(shadowMf == null)
                continue;

            var mf = go.GetComponent<MeshFilter>();

            // Copies whatever mesh the source holds now, which may have been swapped since
            // Spawned. A missing MeshFilter clears the copy's mesh.
            shadowMf.sharedMesh = (mf != null) ? mf.sharedMesh : null;

            _localCopies[i].GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            // Moving to Default and activating turns the shadow caster on.
            _localCopies[i].layer = LayerMask.NameToLayer("Default");

            _localCopies[i].gameObject.SetActive(true);
        }
    }
}
