using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class CustomDataScale
{
    public float scaleX = 1;
    public float scaleY = 1;
    public float scaleZ = 1;
}

[System.Serializable]
public abstract class CustomDataDefaultHolder
{
    public string key;

    public abstract object GetDataValue();
}

[System.Serializable]
public class CustomData_String : CustomDataDefaultHolder
{
    public string dataValue;
    
    public override object GetDataValue()
    {
        return dataValue;
    }
}

public class CustomData : MonoBehaviour
{
    //CUTSOM DATA for POIS and other stuff, NORMAL DATA for normal enemies.
    //custom data is for custom objects, this is because we can access it much easier, saving tons of performance.
    //normal data is both used to detect certain interactions on collision, like dynamite.
    //and to determine where to spawn the vfx.

    public CustomData_String[] stringDefaults; //Defaults.
    
    
    /// <summary>
    /// Filled from the defaults in Awake, so reading it earlier returns nothing for those keys.
    /// </summary>
    public Dictionary<string, object> customData = new Dictionary<string, object>();

    private void Awake()
    {
        //Initialize defaults
        var everything = stringDefaults;
        
        InitializeDefaults(everything);
    }

    private void InitializeDefaults(CustomDataDefaultHolder[] values)
    {
        if (values == null)
        {
            return;
        }

        foreach (var val in values)
        {
            // Add throws on a duplicate key, so each default key must be unique; a null key throws
            // too.
            customData.Add(val.key, val.GetDataValue());
        }
    }
    
}
