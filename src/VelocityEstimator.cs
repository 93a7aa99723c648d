using UnityEngine;

/// <summary>
/// Estimates the linear and angular velocity of this transform from its positions and rotations
/// over the last frames (one sample per Update). Weapons read it for hit strength and throws.
/// </summary>
public class VelocityEstimator : MonoBehaviour
{
    [Tooltip("How many frames to average over for computing velocity")]
    public int velocityAverageFrames = 5;

    [Tooltip("How many frames to average over for computing angular velocity")]
    public int angularVelocityAverageFrames = 11;

    public bool estimateOnAwake = true;

    private Vector3[] _positions;
    private Quaternion[] _rotations;
    private float[] _deltaTimes;
    private int _sampleCount;
    private int _next;
    private bool _estimating;

    private void Awake()
    {
        if (estimateOnAwake)
            BeginEstimatingVelocity();
    }

    /// <summary>
    /// Starts (or restarts) sampling from the current pose; earlier samples are dropped.
    /// </summary>
    public void BeginEstimatingVelocity()
    {
        ResetValues();
        _estimating = true;
    }

    /// <summary>
    /// Drops all samples, so the estimate is zero until two new frames are sampled.
    /// </summary>
    public void ResetValues()
    {
        // One slot more than the frames averaged: N velocities need N + 1 poses.
        var size = Mathf.Max(velocityAverageFrames, angularVelocityAverageFrames, 1) + 1;
        _positions = new Vector3[size];
        _rotations = new Quaternion[size];
        _deltaTimes = new float[size];
        _sampleCount = 0;
        _next = 0;
    }

    private void Update()
    {
        if (!_estimating)
            return;

        _positions[_next] = transform.position;
        _rotations[_next] = transform.rotation;
        _deltaTimes[_next] = Time.deltaTime;
        _next = (_next + 1) % _positions.Length;
        _sampleCount = Mathf.Min(_sampleCount + 1, _positions.Length);
    }

    // Index of the sample taken "back" frames before the newest one.
    private int Sample(int back)
    {
        return ((_next - 1 - back) % _positions.Length + _positions.Length) % _positions.Length;
    }

    /// <summary>
    /// Displacement over the last velocityAverageFrames frames divided by the time they took.
    /// </summary>
    public Vector3 GetVelocityEstimate()
    {
        if (_positions == null)
            return Vector3.zero;
        var frames = Mathf.Min(velocityAverageFrames, _sampleCount - 1);
        if (frames <= 0)
            return Vector3.zero;

        float time = 0f;
        for (var i = 0; i < frames; i++)
            time += _deltaTimes[Sample(i)];
        if (time <= 0f)
            return Vector3.zero;

        return (_positions[Sample(0)] - _positions[Sample(frames)]) / time;
    }

    /// <summary>
    /// Average rotation rate over the last angularVelocityAverageFrames frames, as axis * radians
    /// per second.
    /// </summary>
    public Vector3 GetAngularVelocityEstimate()
    {
        if (_rotations == null)
            return Vector3.zero;
        var frames = Mathf.Min(angularVelocityAverageFrames, _sampleCount - 1);
        if (frames <= 0)
            return Vector3.zero;

        var sum = Vector3.zero;
        float time = 0f;
        for (var i = 0; i < frames; i++)
        {
            var delta = _rotations[Sample(i)] * Quaternion.Inverse(_rotations[Sample(i + 1)]);
            delta.ToAngleAxis(out var angle, out var axis);
            // The shorter way round: 270 degrees one way is 90 degrees the other way.
            if (angle > 180f)
                angle -= 360f;
            if (!float.IsFinite(axis.x) || !float.IsFinite(axis.y) || !float.IsFinite(axis.z))
                continue;
            sum += axis * (angle * Mathf.Deg2Rad);
            time += _deltaTimes[Sample(i)];
        }

        return time > 0f ? sum / time : Vector3.zero;
    }
}
