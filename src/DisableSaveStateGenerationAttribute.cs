using System;

/// <summary>
/// Marks a field that must not become part of a behaviour's generated save state.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class DisableSaveStateGenerationAttribute : Attribute
{
}
