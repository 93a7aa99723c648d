/// <summary>
/// Network rigidbody synchronisation under its ADVR name: the same component as BELLEMEXNetworkRigidbody.
/// </summary>
public class ADVRNetworkRigidbody : BELLEMEXNetworkRigidbody
{
}
