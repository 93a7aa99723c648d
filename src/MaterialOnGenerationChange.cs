/*
 * Once at Start, asks the world generator at this position to restyle this object: normally its
 * material, using the value GetTGAtRealPos returns for its position, or its particle material when
 * isParticleSystem is set.
 */
using UnityEngine;

public class MaterialOnGenerationChange : MonoBehaviour
{
    public bool isParticleSystem = false;
    // Start is called before the first frame update
    void Start()
    {
        WorldGeneratorEvolved _wge = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
        if(!isParticleSystem) {
            // If there is no generator at the position, the object is left untouched.
            if(_wge != null) {
                _wge.UpdateMat(gameObject, _wge.GetTGAtRealPos(gameObject.transform.position), false);
            }
        } else {
            if(_wge != null) {
                _wge.UpdateParticleMat(gameObject);
            }
        }
    }
}
