/*
 * The stock alpha of each sheet that Look inks, kept by the sheet's id before the inking writes
 * over its pixels.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ThirdAcolyte.Boss;

internal static class SheetAlpha
{
    private static readonly Dictionary<int, byte[]> alphas = new();

    public static void Set(int id, Color32[] px, int w, int h)
    {
        var a = new byte[w * h];
        for (int i = 0; i < a.Length && i < px.Length; i++) a[i] = px[i].a;
        lock (alphas) alphas[id] = a;
    }
}
