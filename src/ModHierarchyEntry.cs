using System.Collections.Generic;
using RLD;
using TMPro;
using UnityEngine;

/// <summary>
/// One line of the room editor's hierarchy: names an object placed in the room and selects it when clicked.
/// </summary>
public class ModHierarchyEntry : MonoBehaviour
{
    /// <summary>
    /// Every entry created; the room editor destroys them all and clears the list when it rebuilds the hierarchy.
    /// </summary>
    public static List<ModHierarchyEntry> MOD_HIERARCHY_ENTRIES = new List<ModHierarchyEntry>();

    public TextMeshProUGUI txtName;
    public GameObject objectToWatch;
    // Set for the entries of the enemy placing helper.
    public ExtraObject extraObject;

    private void Awake()
    {
        MOD_HIERARCHY_ENTRIES.Add(this);
    }

    private void Update()
    {
        // The entry goes away with the object it names.
        if (!objectToWatch)
        {
            Destroy(gameObject);
            return;
        }

        if (txtName)
            txtName.text = objectToWatch.name;
    }

    public void OnClick()
    {
        if (objectToWatch)
            RTObjectSelection.Get.SetSelectedObjects(new List<GameObject> { objectToWatch });
    }
}
