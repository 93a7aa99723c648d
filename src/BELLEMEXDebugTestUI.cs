/*
 * Builds an in-world debug panel that lists the live values of the fields and properties of the
 * behaviours in behavioursToMonitor, read by reflection. Update notices any monitored behaviour it
 * has not yet seen, clears the entry list and rebuilds it through AddBehaviourSpecificUIElements.
 * That method collects one UIEntry per readable member, sorts the entries by type name, inserts
 * blank spacer rows between type groups and gives each entry a new text row. After the first
 * build, each frame every UIEntry re-reads its member and rewrites its row, briefly bolding values
 * that changed. When objectToFollow is set, the panel also moves to it and turns toward the player
 * headset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BELLEMEXDebugTestUI : MonoBehaviour
{
#region fields

    /// <summary>
    /// Instantiated once per entry under listParent; its TextMeshProUGUI component becomes that
    /// entry's row text.
    /// </summary>
    public GameObject debugScreenEntryPrefab;

    public List<UIEntry> uiEntries = new();

    public Transform listParent;
    /// <summary>
    /// Compared each frame against _currentlyWatchingBehaviours, so adding a behaviour here at run
    /// time triggers a full rebuild.
    /// </summary>
    public MonoBehaviour[] behavioursToMonitor;

    public Transform objectToFollow;

    /// <summary>
    /// One displayed row: either a reflected member read from instanceToRef, or, when labelOverride
    /// is non-empty, a fixed spacer label that is never read.
    /// </summary>
    public class UIEntry
    {
        public FieldInfo fieldInfo = null;
        public PropertyInfo propertyInfo = null;
        public string labelOverride = "";
        public TextMeshProUGUI textToUpdate;

        public object instanceToRef;

        private string _previousValue;

        /// <summary>
        /// Seconds of change highlight left; it drops by Time.deltaTime on every UpdateEntry call,
        /// so it goes negative while idle.
        /// </summary>
        private float _changeVisualTimer = 0;

        public void UpdateEntry()
        {
            try
            {
                _changeVisualTimer -= Time.deltaTime;

                if (labelOverride.Length > 0)
                {
                    textToUpdate.text = labelOverride;
                    return;
                }

                string valueText = GetValue();

                string text = ProcessString(GetName()) + "    " + valueText;

                // The first call always highlights, since _previousValue starts null. The timer is
                // armed only once it has expired, so a value that keeps changing does not extend
                // it; e.g. a change at timer -2 sets 0.1, and at 60 fps about six more frames stay
                // bold.
                if (valueText != _previousValue || _changeVisualTimer > 0)
                {
                    textToUpdate.text = "<b><u>" + text;
                    _previousValue = valueText;
                    if (_changeVisualTimer < 0) _changeVisualTimer = .1f;
                }
                else
                {
                    textToUpdate.text = text;
                }
            }

            catch
            {
                // Any exception from reading the member or writing the row lands here; a missing
                // text row is reported apart from a member that failed to read.
                if (textToUpdate == null)
                {
                    ADVRLogger.Log("UPDATE TEXT NOT SET!");
                }
                else
                {
                    ADVRLogger.Log("Could not update: " +
                                   (fieldInfo != null ? fieldInfo.Name : "") +
                                   (propertyInfo != null ? propertyInfo.Name : ""));
                }
            }
        }

        /// <summary>
        /// Full type name such as System.Int32, used for the Boolean check, the sort order and
        /// spacer grouping; spacer rows give an empty string.
        /// </summary>
        public string GetTypeString()
        {
            if (fieldInfo != null)
            {
                return fieldInfo.FieldType.ToString();
            }

            if (propertyInfo != null)
            {
                return propertyInfo.PropertyType.ToString();
            }

            return "";
        }

        private string GetName()
        {
            if (fieldInfo != null)
            {
                return fieldInfo.Name;
            }

            if (propertyInfo != null)
            {
                return propertyInfo.Name;
            }

            return "";
        }

        private string GetValue()
        {
            string GetValueRaw()
            {
                if (fieldInfo != null)
                {
                    return fieldInfo.GetValue(instanceToRef)?.ToString() ?? "null";
                }

                if (propertyInfo != null)
                {
                    return propertyInfo.GetValue(instanceToRef)?.ToString() ?? "null";
                }

                return "";
            }


            string rawValue = GetValueRaw();

            // Matches any type name containing Boolean; every raw value other than True, null
            // included, is shown as red False.
            if (GetTypeString().Contains("Boolean"))
            {
                if (rawValue == "True")
                    return "<color=green>True";
                return "<color=red>False";
            }

            if (rawValue == "null")
                return "<color=grey>null";


            return rawValue;
        }

        /// <summary>
        /// Fixes the name column width: speed becomes speed plus 20 spaces, and a 30-character name
        /// is cut to its first 25 characters.
        /// </summary>
        private string ProcessString(string input, int desiredLength = 25)
        {
            if (input.Length > desiredLength)
            {
                return input.Substring(0, desiredLength);
            }

            return input.PadRight(desiredLength, ' ');
        }
    }

    
    
    /// <summary>
    /// Members whose name equals one of these exactly, case included, are skipped when entries are
    /// collected.
    /// </summary>
    [Header("Excluded names are not shown on the debug screens")]
    private string[] _excludedNames = {
        "rigidbody",
        "RpcCache",
        "DynamicCallbacks",
        "Prev",
        "Next",
        "Runner",
        "Object",
        "DynamicWordCount",
        "rigidbody2D",
        "camera",
        "light",
        "animation",
        "constantForce",
        "renderer",
        "audio",
        "networkView",
        "collider",
        "collider2D",
        "hingeJoint",
        "particleSystem",
        "timeBetweenStateAuthoritySwitch",
        "Ptr",
        "ObjectIndex",
        "InvokeRpc",
        "RpcCache",
        "WordOffset",
        "WordCount",
        "_interpolationDataSource",
        "DynamicCallbacks",
        "Flags",
        "GI",
        "GameHandler",
        "WordInfo",
        "InvokeOnChangedForInitialNonZeroValues",
        "CanReceiveCallback",
        "useGUILayout",
        "runInEditMode",
        "allowPrefabModeInPlayMode",
        "transform",
        "gameObject",
        "hideFlags",
        "name",
        "tag",
        "networkObject",
        "IsProxy", "livingBase", "HasInputAuthority"
    };
    
    /// <summary>
    /// Consulted only when placing spacers: a type group gets a spacer row if its type name
    /// contains one of these words; entries of other types still get rows.
    /// </summary>
    [Header("Only Types with these forming words will be displayed")]
    private string[] _allowedCategoryFormings = {
        "Int",
        "Single",
        "Boolean",
        "String"
    };

    /// <summary>
    /// Behaviours already built into the list; filled after each rebuild.
    /// </summary>
    private List<MonoBehaviour> _currentlyWatchingBehaviours = new();
    #endregion

    /// <summary>
    /// Stays false until the first build, so no entry is updated before it has a text row.
    /// </summary>
    private bool _initialized = false;
    
    private void InitializeTestUI()
    {
        foreach (var behaviour in behavioursToMonitor)
        {
            AddBehaviourSpecificUIElements(behaviour);
        }
    }

    private void Update()
    {
        bool hasNewElement = false;

        foreach (var monoBehaviour in behavioursToMonitor)
        {
            if (!_currentlyWatchingBehaviours.Contains(monoBehaviour))
            {
                hasNewElement = true;
            }
        }


        if (hasNewElement)
        {
            // The whole list is rebuilt for every monitored behaviour, not just the new one.
            uiEntries.Clear();
            InitializeTestUI();
            foreach (var monoBehaviour in behavioursToMonitor)
            {
                _currentlyWatchingBehaviours.Add(monoBehaviour);
            }
        }
        
        if (_initialized)
        {
            foreach (UIEntry entry in uiEntries)
            {
                entry.UpdateEntry();
            }
        }

        if (objectToFollow != null)
        {
            transform.position = objectToFollow.transform.position;
            transform.LookAt(GameHandler.INSTANCE.playerHeadset, Vector3.up);
        }
    }
    

    private void AddBehaviourSpecificUIElements(MonoBehaviour pBehaviour)
    {
        {
            // Non-public instance fields include the generated backing fields of auto-properties,
            // so those show up as well.
            FieldInfo[] fields = pBehaviour.GetType().GetFields(BindingFlags.Public |
                                                                BindingFlags.NonPublic |
                                                                BindingFlags.Instance);


            foreach (var field in fields)
            {
                bool isExcluded = _excludedNames.Contains(field.Name);
                
                if (isExcluded) continue;
                
                try
                {
                    // Reading the value here also tests it: a member whose read throws is logged
                    // as an error and gets no entry.
                    ADVRLogger.Log(field.FieldType + " " + field.Name + " " + field.GetValue(pBehaviour));
                    UIEntry newEntry = new UIEntry
                    {
                        fieldInfo = field,
                        instanceToRef = pBehaviour,
                    };
                    uiEntries.Add(newEntry);
                }
                catch
                {
                    ADVRLogger.LogError("Could not read field " + field.Name);
                }
            }
        }

        {
            // Indexed properties throw when read without arguments and so end up in the catch
            // below with no entry.
            PropertyInfo[] fields = pBehaviour.GetType().GetProperties(BindingFlags.Public |
                                                                       BindingFlags.NonPublic |
                                                                       BindingFlags.Instance);

            foreach (var propertyInfo in fields)
            {
                bool isExcluded = _excludedNames.Contains(propertyInfo.Name);
                
                if (isExcluded) continue;
                
                try
                {
                    ADVRLogger.Log(propertyInfo.PropertyType + " " + propertyInfo.Name + " " + propertyInfo.GetValue(pBehaviour));
                    UIEntry newEntry = new UIEntry
                    {
                        propertyInfo = propertyInfo,
                        instanceToRef = pBehaviour,
                    };
                    uiEntries.Add(newEntry);
                }
                catch
                {
                    ADVRLogger.LogError("Could not read property " + propertyInfo.Name);
                }
            }
        }

     

        // Rows and spacers from an earlier behaviour are removed so that the list below is built
        // once for all entries.
        foreach (UIEntry entry in uiEntries)
        {
            if (entry.textToUpdate != null) Destroy(entry.textToUpdate.gameObject);
        }
        // Spacers are recognised by their non-empty label and dropped so they can be re-inserted
        // after sorting.
        uiEntries.RemoveAll(x => x.labelOverride.Length > 0);

        // Sorting by full type name keeps, for example, System.Int32 and System.Int64 entries next
        // to each other.
        uiEntries = uiEntries.OrderBy(x => x.GetTypeString()).ToList();


        string currentCategory = "";


        for (int i = 0; i < uiEntries.Count; i++)
        {
            if (uiEntries[i].GetTypeString() == currentCategory) continue;
            // All Int types form one group: after System.Int32 rows, a System.Int64 row gets no
            // spacer of its own. currentCategory changes only for allowed types.
            if (uiEntries[i].GetTypeString().Contains("Int") && currentCategory.Contains("Int")) continue;
            bool allowedType = false;
            allowedType = _allowedCategoryFormings.Any(x => uiEntries[i].GetTypeString().Contains(x));

            if (!allowedType) continue;

            currentCategory = uiEntries[i].GetTypeString();

            // Inserting at i pushes the current entry to i+1, where the next pass finds its type
            // equal to currentCategory and moves on; e.g. Boolean, Boolean, Single becomes spacer,
            // Boolean, Boolean, spacer, Single.
            uiEntries.Insert(i, new UIEntry()
            {
                labelOverride = "    ",
            });
        }

        for (int i = 0; i < uiEntries.Count; i++)
        {
            // Rows are created in list order, one per entry including spacers, so the panel shows
            // the sorted, grouped order.
            TextMeshProUGUI textMesh = Instantiate(debugScreenEntryPrefab, listParent).GetComponent<TextMeshProUGUI>();
            uiEntries[i].textToUpdate = textMesh;
        }

        // Set only after every entry has a text row, which lets Update start refreshing them.
        _initialized = true;
    }
}
