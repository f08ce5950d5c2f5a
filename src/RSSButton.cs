/*
 * Holds two inspector-assignable labels, a title and a body, without behavior.
 */
using UnityEngine;

public class RSSButton : MonoBehaviour {
  public UILabel title;
  public UILabel body;
}
