/*
 * Attribute usable on any code element that attaches one free-text annotation string.
 */
using System;

[AttributeUsage(AttributeTargets.All)]
public class ModdingClassAttribute : Attribute
{
    public string annotation;

    public ModdingClassAttribute(string annotation)
    {
        this.annotation = annotation;
    }
}
