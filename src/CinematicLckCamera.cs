/*
 * Wraps a Camera as an ILckCamera that registers with LckMediator under a random GUID. It sends
 * output to one of three places: an active capture texture, an optional preview texture, or
 * nothing. An active capture takes precedence, so while _sourceTarget is set, preview calls only
 * record the preview for later. When ActivateCamera receives a separate recorder texture, the
 * class subscribes to both URP's endCameraRendering and the built-in Camera.onPostRender. After
 * each render of this camera it blits the source into the recorder. RenderStill does a one-off
 * render into a given texture and then restores the camera's previous state.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Liv.Lck;

[RequireComponent(typeof(Camera))]
public class CinematicLckCamera : MonoBehaviour, ILckCamera
{
    private Camera _camera;
    private string _cameraId;
    private RenderTexture _sourceTarget;
    private RenderTexture _recorderTarget;
    private RenderTexture _previewTarget;
    /// <summary>
    /// Guards against subscribing to the static render events twice.
    /// </summary>
    private bool _copyCallbacksRegistered;
    /// <summary>
    /// Gates PerformHdrCopy; it is true only between EnableHdrCopy and DisableHdrCopy.
    /// </summary>
    private bool _usingHdrCopy;

    public string CameraId => _cameraId;
    /// <summary>
    /// Returns the active capture texture while capturing, otherwise the preview texture, which may
    /// be null.
    /// </summary>
    public RenderTexture PreviewTexture => _sourceTarget != null ? _sourceTarget : _previewTarget;

    private void Awake()
    {
        _camera = GetComponent<Camera>();
        _cameraId = System.Guid.NewGuid().ToString();

        // Starts disabled, so the camera renders nothing until ActivateCamera or SetPreviewTarget
        // gives it a target.
        _camera.enabled = false;
        _camera.targetDisplay = 0;
        ConfigureUrpCamera();

        LckMediator.RegisterCamera(this);
    }

    private void OnDestroy()
    {
        // The render callbacks are static events, so they must be removed here or they would keep
        // calling into a destroyed object.
        DisableHdrCopy();
        LckMediator.UnregisterCamera(this);
    }

    public void ConfigureFromPlayerCamera(Camera sourceCamera, LayerMask cullingMask)
    {
        // Fetches the Camera here if Awake has not cached it yet.
        if (!_camera)
        {
            _camera = GetComponent<Camera>();
        }

        if (sourceCamera)
        {
            _camera.clearFlags = sourceCamera.clearFlags;
            _camera.backgroundColor = sourceCamera.backgroundColor;
            _camera.nearClipPlane = sourceCamera.nearClipPlane;
            _camera.farClipPlane = sourceCamera.farClipPlane;
            _camera.allowHDR = sourceCamera.allowHDR;
            _camera.allowMSAA = sourceCamera.allowMSAA;
        }

        // The culling mask is applied even when sourceCamera is null; only the copied settings
        // depend on it.
        _camera.cullingMask = cullingMask.value;
        _camera.targetDisplay = 0;

        ConfigureUrpCamera();
    }

    public void SetFieldOfView(float fieldOfView)
    {
        _camera.fieldOfView = fieldOfView;
    }

    public void SetKeyBackground(Color backgroundColor, float farClipPlane)
    {
        if (!_camera)
        {
            return;
        }
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = backgroundColor;
        // Keeps the far plane at least 0.01 beyond the near plane; for example, near 0.3 with a
        // requested far of 0.1 gives 0.31.
        _camera.farClipPlane = Mathf.Max(_camera.nearClipPlane + 0.01f, farClipPlane);
    }

    public void RenderStill(RenderTexture renderTexture)
    {
        if (!_camera || renderTexture == null)
        {
            return;
        }

        RenderTexture previousTarget = _camera.targetTexture;
        bool wasEnabled = _camera.enabled;
        float previousAspect = _camera.aspect;
        try
        {
            _camera.targetTexture = renderTexture;
            // Matches the aspect to the texture; for example, 1920x1080 gives about 1.778.
            _camera.aspect = (float)renderTexture.width / (float)renderTexture.height;
            _camera.Render();
        }
        finally
        {
            // The finally block restores the target and aspect even if Render throws.
            _camera.targetTexture = previousTarget;
            _camera.aspect = previousAspect;
            _camera.enabled = wasEnabled;
        }
    }

    public void ActivateCamera(RenderTexture renderTexture, RenderTexture recorderTarget = null)
    {
        // A null texture only logs a warning and leaves the current targets unchanged.
        if (renderTexture == null)
        {
            Debug.LogWarning($"Cinematic LCK camera '{_cameraId}' received a null render texture.");
            return;
        }

        _sourceTarget = renderTexture;
        _recorderTarget = recorderTarget;
        _camera.targetTexture = renderTexture;
        _camera.aspect = (float)renderTexture.width / (float)renderTexture.height;
        _camera.enabled = true;

        // A copy is needed only when the recorder is a different texture; if it is the same or
        // null, the camera already renders straight into it.
        if (recorderTarget != null && recorderTarget != renderTexture)
        {
            EnableHdrCopy();
        }
        else
        {
            DisableHdrCopy();
        }
    }

    public void DeactivateCamera()
    {
        if (!_camera)
        {
            return;
        }

        _sourceTarget = null;
        _recorderTarget = null;
        DisableHdrCopy();

        // After a capture ends, the camera goes back to rendering the preview if one is set,
        // otherwise it is switched off.
        if (_previewTarget)
        {
            _camera.targetTexture = _previewTarget;
            _camera.aspect = (float)_previewTarget.width / (float)_previewTarget.height;
            _camera.enabled = true;
        }
        else
        {
            _camera.enabled = false;
            _camera.targetTexture = null;
        }
    }

    public Camera GetCameraComponent()
    {
        return _camera;
    }

    public void SetPreviewTarget(RenderTexture renderTexture)
    {
        _previewTarget = renderTexture;

        // During an active capture, the preview is only stored, and DeactivateCamera applies it
        // later.
        if (!_camera || _sourceTarget)
        {
            return;
        }

        _camera.targetTexture = renderTexture;
        if (renderTexture != null)
        {
            _camera.aspect = (float)renderTexture.width / (float)renderTexture.height;
        }
        _camera.enabled = renderTexture != null;
    }

    public void ClearPreviewTarget(RenderTexture renderTexture)
    {
        if (renderTexture == null)
        {
            return;
        }

        // Ignores a clear for any texture other than the current preview, so a stale clear cannot
        // remove a newer preview.
        if (_previewTarget != renderTexture)
        {
            return;
        }

        _previewTarget = null;

        if (!_camera || _sourceTarget)
        {
            return;
        }

        // Nulls the target only if the camera is still rendering into that texture.
        if (_camera.targetTexture == renderTexture)
        {
            _camera.targetTexture = null;
        }
        _camera.enabled = false;
    }

    private void ConfigureUrpCamera()
    {
        // Adds URP camera data if it is missing, then sets this as a non-XR camera with
        // post-processing and medium FXAA.
        if (!_camera.TryGetComponent<UniversalAdditionalCameraData>(out var urpData))
        {
            urpData = _camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }

        urpData.allowXRRendering = false;
        urpData.renderPostProcessing = true;
        urpData.antialiasing = AntialiasingMode.FastApproximateAntialiasing;
        urpData.antialiasingQuality = AntialiasingQuality.Medium;
    }

    private void EnableHdrCopy()
    {
        if (_usingHdrCopy)
        {
            return;
        }

        RegisterCopyCallbacks();
        _usingHdrCopy = true;
    }

    private void DisableHdrCopy()
    {
        UnregisterCopyCallbacks();
        _usingHdrCopy = false;
    }

    private void RegisterCopyCallbacks()
    {
        if (_copyCallbacksRegistered)
        {
            return;
        }

        // Subscribes to both the URP and the built-in pipeline events; each handler filters for
        // this camera, so whichever pipeline is running triggers the copy.
        RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        Camera.onPostRender += OnCameraPostRender;
        _copyCallbacksRegistered = true;
    }

    private void UnregisterCopyCallbacks()
    {
        if (!_copyCallbacksRegistered)
        {
            return;
        }

        RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
        Camera.onPostRender -= OnCameraPostRender;
        _copyCallbacksRegistered = false;
    }

    private void OnEndCameraRendering(ScriptableRenderContext context, Camera renderedCamera)
    {
        if (renderedCamera == _camera)
        {
            PerformHdrCopy();
        }
    }

    private void OnCameraPostRender(Camera renderedCamera)
    {
        if (renderedCamera == _camera)
        {
            PerformHdrCopy();
        }
    }

    private void PerformHdrCopy()
    {
        // Skips the copy unless copying is on and both textures are set, so a late callback after
        // deactivation does nothing.
        if (!_usingHdrCopy || _sourceTarget == null || _recorderTarget == null)
        {
            return;
        }

        Graphics.Blit(_sourceTarget, _recorderTarget);
    }
}
