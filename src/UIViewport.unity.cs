/*
 * Each late frame, both corner transforms are projected through the source camera. The result sets
 * this camera's normalized viewport rect and its orthographic size.
 */
using UnityEngine;

/// <summary>
/// Fits this camera's viewport to the screen area between two transforms
/// seen through the source camera.
/// </summary>
[AddComponentMenu("NGUI/UI/Viewport Camera"), ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class UIViewport : MonoBehaviour
{
    public Camera sourceCamera;
    public Transform topLeft, bottomRight;
    public float fullSize = 1f;

    Camera mCam;

    void Start()
    {
        mCam = camera;
        // If no source camera is assigned, it falls back to the main camera.
        if (sourceCamera == null) sourceCamera = Camera.main;
    }

    void LateUpdate()
    {
        if (topLeft != null && bottomRight != null)
        {
            var topLeftScreen = sourceCamera.WorldToScreenPoint(topLeft.position);
            var bottomRightScreen = sourceCamera.WorldToScreenPoint(bottomRight.position);
            
            var width = (bottomRightScreen.x - topLeftScreen.x) / Screen.width;
            // Screen y grows upward, so the top-left corner has the larger y. For corners at (100,
            // 500) and (300, 200) on an 800x600 screen, the rect is x 0.125, y 0.333, width 0.25
            // and height 0.5.
            var height = (topLeftScreen.y - bottomRightScreen.y) / Screen.height;
            
            var viewport = new Rect(
                topLeftScreen.x / Screen.width,
                bottomRightScreen.y / Screen.height,
                width,
                height);

            // The orthographic size follows the height fraction, so fullSize applies when the
            // viewport spans the full screen height.
            float scaleY = fullSize * viewport.height;

            if (viewport != mCam.rect) mCam.rect = viewport;
            if (mCam.orthographicSize != scaleY) mCam.orthographicSize = scaleY;
        }
    }
}
