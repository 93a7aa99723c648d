/*
 * Turns an object to face the player's headset, on the vertical axis only, while the player is
 * within a set distance. A coroutine refreshes that distance once per second, and Update applies
 * the turn every frame.
 */
using System.Collections;
using UnityEngine;

public class SmoothLookPlayer : MonoBehaviour
  {
    public float distToStartSmoothLook = 7f;
    public float smoothLookStrength;
    /// <summary>
    /// Starts far out of range, so nothing turns until the first measurement, one second in.
    /// </summary>
    private float _playerDistance = 99999f;

    private void Start() => StartCoroutine(UpdateDistance());

    private IEnumerator UpdateDistance()
    {
      for (;;)
      {
        yield return new WaitForSeconds(1f);
        if (GameHandler.INSTANCE != null && GameHandler.INSTANCE.playerLiving != null)
          _playerDistance = Vector3.Distance(GameHandler.INSTANCE.playerLiving.transform.position, transform.position);
      }
    }

    public void Update()
    {
      if (_playerDistance >= distToStartSmoothLook || !(GameHandler.INSTANCE.playerHeadset != null))
        return;
      this.SmoothLook(GameHandler.INSTANCE.playerHeadset.position - transform.position, smoothLookStrength);
      // Keeps only the yaw from the lerp, removing pitch and roll.
      transform.rotation = Quaternion.Euler(0.0f, transform.eulerAngles.y, 0.0f);
    }

    public void SmoothLook(Vector3 newDirection, float strength = 3f)
    {
      // The lerp factor is strength times frame time. For example, 3 × 0.0167 ≈ 0.05 covers about
      // 5% of the remaining angle per frame.
      transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(newDirection), strength * GameHandler.DELTA_TIME);
    }
  }
