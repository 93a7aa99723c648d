/*
 * An empty marker attribute for tagging serialized fields.
 */
using UnityEngine;

public class SoundAttribute : PropertyAttribute
{
}
