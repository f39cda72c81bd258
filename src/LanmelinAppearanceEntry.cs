/*
 * Plain data holder: a Prefab string, a Variant number and a Hidden flag.
 */
using System.Xml.Serialization;
using BepInEx.Configuration;
using UnityEngine;

namespace CyviLio;

internal sealed class LanmelinAppearanceEntry
{
    internal string Prefab;
    internal int Variant;
    internal bool Hidden;
}
