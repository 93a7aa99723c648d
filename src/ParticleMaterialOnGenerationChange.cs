/*
 * Recolors or swaps the material of a particle system to match the dungeon floor it sits on. At
 * start it uses the home base entry when the game is on the home base, and otherwise the floor of
 * the world generator at its position. It returns to the home base entry whenever the game
 * reloads. The first entry matching the floor is used: its material, if set, replaces the
 * renderer's material, and otherwise the particles' start color is set.
 */
using System;
using UnityEngine;

public class ParticleMaterialOnGenerationChange : MonoBehaviour
{
    public ChangeEntry[] changeEntries;

    [Range(0f,1f)]
    public float colorVariation;

    private ParticleSystem _ps;
    private ParticleSystemRenderer _psr;
    private ParticleSystem.MainModule _psMain;

    private void Awake()
    {
        _ps = GetComponent<ParticleSystem>();
        _psr = GetComponent<ParticleSystemRenderer>();
        // MainModule writes through to the particle system, so assigning to this cached copy later
        // still takes effect.
        _psMain = _ps.main;
    }

    void Start()
    {
        GameHandler.INSTANCE.GameReloaded += OnGameReloaded;

        if(GameHandler.INSTANCE.currentFloor == DUNGEON_FLOOR.HOME_BASE)
        {
            UpdateMaterialColor(DUNGEON_FLOOR.HOME_BASE);
        }
        else
        {
            var _generator = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position);
            // With no generator at this position, the particles keep their current look.
            if(_generator != null)
            {
                UpdateMaterialColor(_generator.worldGeneratorFloor);
            }           
        }
    }

    private void OnDestroy()
    {
        GameHandler.INSTANCE.GameReloaded -= OnGameReloaded;
    }

    private void OnGameReloaded()
    {
        UpdateMaterialColor(DUNGEON_FLOOR.HOME_BASE);
    }

    public void UpdateMaterialColor(DUNGEON_FLOOR _floor)
    {
        ChangeEntry _ToChange = null;
        foreach (ChangeEntry _id in changeEntries)
        {
            if (_id.dFloor == _floor)
            {
                _ToChange = _id;
                break;
            }
        }

        if (_ToChange != null)
        {
            if(_ToChange.materialChange != null)
            {
                _psr.sharedMaterial = _ToChange.materialChange;
            }
            else
            {
                if(colorVariation == 0)
                {
                    _psMain.startColor = new ParticleSystem.MinMaxGradient(_ToChange.colorToChangeTo);
                }
                else
                {
                    // With a variation of 0.2 and a color of (1, 0.5, 0, 1), start colors fall
                    // randomly between (0.8, 0.4, 0, 0.8) and (1.2, 0.6, 0, 1.2), so alpha is
                    // scaled as well.
                    _psMain.startColor = new ParticleSystem.MinMaxGradient(_ToChange.colorToChangeTo*(1f-colorVariation), _ToChange.colorToChangeTo * (1f+colorVariation));
                }               
            }
        }
    }

    [Serializable]
    public class ChangeEntry
    {
        public DUNGEON_FLOOR dFloor;
        [ColorUsage(true,true)]
        public Color colorToChangeTo;
        public Material materialChange;
    }
}
