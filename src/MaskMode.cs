/// <summary>
/// Two mask modes, with None as the zero default value.
/// </summary>
public enum MaskMode
{
    None,
    Enclose,
}
