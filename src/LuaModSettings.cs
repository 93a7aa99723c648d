/*
 * Collects settings declared by a mod script into an ordered list of data records. Header sets the
 * current section name, and each later Slider or Buttons call stamps that name on its record.
 * Until a non-empty header is set, those calls log an error and add nothing. The records are kept
 * in call order and exposed through CreatedSettings.
 */
using UnityEngine;
using System.Collections.Generic;

public class LuaModSettings
{
    private List<LuaModSettingData> _createdSettings = new List<LuaModSettingData>();
    /// <summary>
    /// An empty or null value means no header is set, so calling Header("") blocks further settings
    /// again.
    /// </summary>
    private string _currentHeader = "";

    /// <summary>
    /// Returns the live list, not a copy, so changes made by callers affect the stored settings.
    /// </summary>
    public List<LuaModSettingData> CreatedSettings => _createdSettings;
    
    public void Header(string headerName)
    {
        _currentHeader = headerName;
    }

    public void Slider(string identifier, string callback, float min, float max, float defaultValue)
    {
        if (!IsValidOperation())
            return;
        
        _createdSettings.Add(new LuaSliderModSetting()
        {
            header = _currentHeader,
            identifier = identifier,
            callbackFunction = callback,
            min = min,
            max = max,
            defaultValue = defaultValue,
        });
    }

    /// <summary>
    /// Stores the given options array reference as is, together with the default index.
    /// </summary>
    public void Buttons(string identifier, string callback, int defaultIndex, string[] options)
    {
        if (!IsValidOperation())
            return;
        
        _createdSettings.Add(new LuaButtonsModSetting()
        {
            header = _currentHeader,
            identifier = identifier,
            callbackFunction = callback,
            defaultIndex = defaultIndex,
            options = options
        });
    }

    /// <summary>
    /// Shared guard for every setting-creating method: it reports the missing header once per
    /// rejected call.
    /// </summary>
    private bool IsValidOperation()
    {
        if (string.IsNullOrEmpty(_currentHeader))
        {
            ADVRLogger.LogError("[ADVRModding] You need to set a valid header first in order to create sliders, buttons etc!");
            return false;
        }
        
        return true;
    }
}

public class LuaModSettingData
{
    public string header;
    public string identifier;
    public string callbackFunction;
}

public class LuaSliderModSetting : LuaModSettingData
{
    public float min;
    public float max;
    public float defaultValue;
}

public class LuaButtonsModSetting : LuaModSettingData
{
    public int defaultIndex;
    public string[] options;
}
