/*
 * Each frame, advances physics manually by the clamped game delta when simulation is script-driven
 * and time is running; otherwise it logs an error.
 */
using UnityEngine;

public class PhysicsForceUpdate : MonoBehaviour
{
	private void Update()
	{
		if (Physics.simulationMode == SimulationMode.Script && Time.deltaTime > 0f && Time.timeScale > 0f)
		{
			Physics.Simulate(Mathf.Clamp(GameHandler.DELTA_TIME, 0.0001f, 0.033f));
		}
		else if (Physics.simulationMode != SimulationMode.Script)
		{
			ADVRLogger.LogError("Physics auto simulation is enabled! This is wrong!");
		}
	}
}
