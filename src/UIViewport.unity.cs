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
        if (sourceCamera == null) sourceCamera = Camera.main;
    }

    void LateUpdate()
    {
        if (topLeft != null && bottomRight != null)
        {
            var topLeftWorld = sourceCamera.WorldToScreenPoint(topLeft.position);
            var bottomRightWorld = sourceCamera.WorldToScreenPoint(bottomRight.position);
            
            var WidthDiff = (bottomRightWorld.x - topLeftWorld.x) / Screen.width;
            var negHeightDiff = (topLeftWorld.y - bottomRightWorld.y) / Screen.height;
            
            var viewport = new Rect(
                topLeftWorld.x / Screen.width,
                bottomRightWorld.y / Screen.height,
                WidthDiff,
                negHeightDiff);

            float scaleY = fullSize * viewport.height;

            if (viewport != mCam.rect) mCam.rect = viewport;
            if (mCam.orthographicSize != scaleY) mCam.orthographicSize = scaleY;
        }
    }
}
