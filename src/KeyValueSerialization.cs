/*
 * Pairs a key and a value in a struct marked serializable, with both fields public.
 */
using System;
using UnityEngine;

[Serializable]
public struct KeyValueSerialization<TKey, TVal> {
    public TKey Key;
    public TVal Value;
}
