// Stand-in for Runtime Level Design (RLD): the object selection, prefab library, focus camera and spawn helpers the
// room editor uses. Nothing is drawn and no input is read; selection changes, duplication, deletion and prefab spawns
// happen when code calls SetSelectedObjects/Duplicate/Delete/SpawnPrefab, and raise the same events RLD raises.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RLD
{
    public delegate void ObjectSelectionChangedHandler(ObjectSelectionChangedEventArgs args);
    public delegate void ObjectSelectionDuplicatedHandler(ObjectSelectionDuplicationResult result);
    public delegate void ObjectSelectionDeletedHandler();
    public delegate void PrefabSpawnedHandler(RTPrefab prefab, GameObject spawnedObject);

    public class ObjectSelectionChangedEventArgs
    {
        public List<GameObject> ObjectsWhichWereSelected { get; } = new List<GameObject>();
        public List<GameObject> ObjectsWhichWereDeselected { get; } = new List<GameObject>();
    }

    public class ObjectSelectionDuplicationResult
    {
        public List<GameObject> DuplicateParents { get; } = new List<GameObject>();
    }

    public class RTObjectSelection
    {
        static RTObjectSelection _get;
        public static RTObjectSelection Get => _get ??= new RTObjectSelection();

        readonly List<GameObject> _selected = new List<GameObject>();
        public bool IsEnabled { get; private set; } = true;
        public List<GameObject> SelectedObjects => _selected.Where(o => o != null).ToList();

        public event ObjectSelectionChangedHandler Changed;
        public event ObjectSelectionDuplicatedHandler Duplicated;
        public event ObjectSelectionDeletedHandler Deleted;

        public void SetEnabled(bool isEnabled) => IsEnabled = isEnabled;

        public void SetSelectedObjects(List<GameObject> objects)
        {
            var args = new ObjectSelectionChangedEventArgs();
            var next = (objects ?? new List<GameObject>()).Where(o => o != null).Distinct().ToList();
            args.ObjectsWhichWereDeselected.AddRange(SelectedObjects.Where(o => !next.Contains(o)));
            args.ObjectsWhichWereSelected.AddRange(next.Where(o => !_selected.Contains(o)));
            _selected.Clear();
            _selected.AddRange(next);
            if (args.ObjectsWhichWereSelected.Count + args.ObjectsWhichWereDeselected.Count > 0) Changed?.Invoke(args);
        }

        public void Duplicate()
        {
            var result = new ObjectSelectionDuplicationResult();
            foreach (var o in SelectedObjects)
                result.DuplicateParents.Add(Object.Instantiate(o, o.transform.position, o.transform.rotation, o.transform.parent));
            if (result.DuplicateParents.Count == 0) return;
            Duplicated?.Invoke(result);
            SetSelectedObjects(result.DuplicateParents);
        }

        public void Delete()
        {
            var doomed = SelectedObjects;
            if (doomed.Count == 0) return;
            SetSelectedObjects(null);
            foreach (var o in doomed) Object.Destroy(o);
            Deleted?.Invoke();
        }
    }

    public class RTPrefab
    {
        public GameObject UnityPrefab { get; set; }
    }

    public class RTPrefabLibDb
    {
        static RTPrefabLibDb _get;
        public static RTPrefabLibDb Get => _get ??= new RTPrefabLibDb();

        public event PrefabSpawnedHandler PrefabSpawned;

        public GameObject SpawnPrefab(RTPrefab prefab, Vector3 position)
        {
            var spawned = Object.Instantiate(prefab.UnityPrefab, position, prefab.UnityPrefab.transform.rotation);
            PrefabSpawned?.Invoke(prefab, spawned);
            return spawned;
        }
    }

    public class RTFocusCamera
    {
        static RTFocusCamera _get;
        public static RTFocusCamera Get => _get ??= new RTFocusCamera();

        Camera _targetCamera;
        public Camera TargetCamera => _targetCamera != null ? _targetCamera : Camera.main;
        public void SetTargetCamera(Camera camera) => _targetCamera = camera;
    }

    public static class RTInput
    {
        public static bool isEnabled = true;
    }

    public static class Vector3Ex
    {
        public static float Dot(Vector3 v1, Vector3 v2) => v1.x * v2.x + v1.y * v2.y + v1.z * v2.z;
    }

    public static class ObjectSpawnUtil
    {
        public class Config
        {
            public float ObjectToCamDistance = 5f;
        }

        public static Config DefaultConfig => new Config();

        /// <summary>Clones the object at the configured distance along the camera's view direction.</summary>
        public static GameObject SpawnInFrontOfCamera(GameObject sourceObject, Camera camera, Config config)
        {
            var position = camera != null ? camera.transform.position + camera.transform.forward * config.ObjectToCamDistance : Vector3.zero;
            return Object.Instantiate(sourceObject, position, sourceObject.transform.rotation);
        }
    }

    /// <summary>Records a spawn for RLD's undo stack; the stack is not kept here, so executing it changes nothing.</summary>
    public class PostObjectSpawnAction
    {
        readonly List<GameObject> _spawnedParents;

        public PostObjectSpawnAction(List<GameObject> spawnedParents) => _spawnedParents = spawnedParents;

        public void Execute() { }
    }
}
