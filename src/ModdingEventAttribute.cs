/*
 * Attribute for single use on a field that records a callback name, a return description, a text
 * description and a list of parameter objects, all read-only after construction.
 */
using System;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class ModdingEventAttribute : Attribute
{
    public string Description { get; private set; }
    public object[] Parameters { get; private set; }
    public string Callback { get; private set; }
    
    public string Returns { get; private set; }

    /// <summary>
    /// Any arguments after description are collected into Parameters; with none, it is an empty
    /// array.
    /// </summary>
    public ModdingEventAttribute(string callback, string returns, string description, params object[] parameters)
    {
        Description = description;
        Parameters = parameters;
        Callback = callback;
        Returns = returns;
    }
}
