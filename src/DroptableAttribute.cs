using UnityEngine;

/// <summary>
/// Marks a string field that holds the name of a drop table (the inspector offers the drop tables to pick from).
/// </summary>
public class DroptableAttribute : PropertyAttribute
{
}
