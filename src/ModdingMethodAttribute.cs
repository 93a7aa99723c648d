using System;

/// <summary>
/// Documents a method that Lua mods may call: what it does, what each parameter is and, where given, the Lua
/// type of each parameter.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ModdingMethodAttribute : Attribute
{
    public readonly string description;
    public readonly string[] parameterDescriptions;
    public string[] parameterLuaTypes;

    public ModdingMethodAttribute(string description, string[] parameterDescriptions)
    {
        this.description = description;
        this.parameterDescriptions = parameterDescriptions;
    }
}
