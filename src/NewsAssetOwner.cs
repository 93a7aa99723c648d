/*
 * Frees media attached to its host when the host is destroyed: it stops the video player and
 * unhooks its target texture first, then destroys the sprite, the texture and the released render
 * texture.
 */
using UnityEngine;
using UnityEngine.Video;

internal sealed class NewsAssetOwner : MonoBehaviour
{
    public Texture2D Texture;
    public Sprite Sprite;
    public RenderTexture RenderTexture;
    public VideoPlayer VideoPlayer;

    private void OnDestroy()
    {
        if (VideoPlayer != null)
        {
            VideoPlayer.Stop();
            VideoPlayer.targetTexture = null;
        }
        if (Sprite != null) Destroy(Sprite);
        if (Texture != null) Destroy(Texture);
        if (RenderTexture != null)
        {
            RenderTexture.Release();
            Destroy(RenderTexture);
        }
    }
}
