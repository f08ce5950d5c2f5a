/*
 * Rotates child entries by fading the current one out and the next one in at a fixed interval.
 * Awake seeds the list with the first existing child. AddImage appends hidden entries built from a
 * prefab. A coroutine checks every frame and only switches once at least two entries exist.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CarouselManager : MonoBehaviour
{
    public GameObject carouselEntry;
    public float crossFadeTime;
    public float timeOnScreen;

    private List<GameObject> _entries;
    private float _switchTime;
    private int _index;

    private void Awake()
    {
        _entries = new List<GameObject>();
        StartCoroutine(CrossFade());
        _index = 0;
        _switchTime = 0;
                
       // The object needs at least one child at Awake, and that child is the entry shown first.
       _entries.Add(this.transform.GetChild(0).gameObject);
    }

    public void AddImage(Texture2D texture, string url)
    {
        var newEntry = Instantiate(carouselEntry) as GameObject;
        newEntry.transform.parent = transform;
        newEntry.transform.localScale = Vector3.one;
        newEntry.transform.localPosition = Vector3.zero;

        var image = newEntry.GetComponentInChildren<UITexture>();
        image.mainTexture = texture;
        image.MakePixelPerfect();
        var clickOpen = newEntry.GetComponentInChildren<OpenOnClick>();
        clickOpen.url = url;
        // New entries start fully transparent, so only the current entry is visible until its
        // turn.
        TweenAlpha.Begin(newEntry, 0, 0);

        _entries.Add(newEntry);
    }

    private IEnumerator CrossFade()
    {
        while (true)
        {
            if (_entries.Count > 1)
            {
                // _switchTime starts at zero, so the first switch happens on the first frame that
                // sees two entries.
                _switchTime -= Time.deltaTime;
                if (_switchTime <= 0)
                {
                    _switchTime = timeOnScreen;
                    TweenAlpha.Begin(_entries[_index], crossFadeTime, 0);
                    // The modulo wraps the index, so with three entries it runs 0, 1, 2, 0.
                    _index = (_index + 1)%_entries.Count;
                    TweenAlpha.Begin(_entries[_index], crossFadeTime, 1);
                }
            }
            yield return null;
        }
    }
}
