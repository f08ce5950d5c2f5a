// Stand-in for NGUI's widgets: the fields and methods the launcher's scripts and screen use. Nothing is drawn;
// a click is the widget's OnClick message, as NGUI sends it.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    public float alpha = 1f;
}

public class UILabel : UIWidget
{
    public string text = "";
}

public class UISlider : MonoBehaviour
{
    public float sliderValue;
}

public class UITexture : UIWidget
{
    public Texture mainTexture;

    // Scales the widget to the texture's size in pixels.
    public void MakePixelPerfect()
    {
        if (mainTexture != null)
            transform.localScale = new Vector3(mainTexture.width, mainTexture.height, 1);
    }
}

public class UISlicedSprite : UIWidget
{
    public enum Type { Simple, Sliced, Tiled, Filled }

    public virtual Type type
    {
        get { return Type.Sliced; }
    }
}

// Lays its children out in a column, cellHeight apart.
public class UIGrid : MonoBehaviour
{
    public float cellHeight = 200f;

    public void Reposition()
    {
        for (int i = 0; i < transform.childCount; i++)
            transform.GetChild(i).localPosition = new Vector3(0, -i * cellHeight, 0);
    }
}

// Fades the alpha of the widget on its GameObject to a target over a duration.
public class TweenAlpha : MonoBehaviour
{
    float _from, _to, _duration, _elapsed;

    public static TweenAlpha Begin(GameObject go, float duration, float alpha)
    {
        var tween = go.GetComponent<TweenAlpha>() ?? go.AddComponent<TweenAlpha>();
        tween._from = tween.widget.alpha;
        tween._to = alpha;
        tween._duration = duration;
        tween._elapsed = 0;
        tween.Update();
        return tween;
    }

    UIWidget widget
    {
        get { return GetComponent<UIWidget>(); }
    }

    void Update()
    {
        _elapsed += Time.deltaTime;
        float t = _duration <= 0 ? 1 : _elapsed / _duration;
        widget.alpha = t >= 1 ? _to : _from + (_to - _from) * t;
    }
}

// Sends functionName to the target GameObject when clicked.
public class UIButtonMessage : MonoBehaviour
{
    public GameObject target;
    public string functionName;

    void OnClick()
    {
        target.SendMessage(functionName);
    }
}
