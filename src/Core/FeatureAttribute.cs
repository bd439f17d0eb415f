using System;

namespace BetterChests.Core;

/// <summary>
/// Marks a patch class as part of an optional feature, which SafePatcher patches only while its
/// setting is on, and undoes as a whole when one of its patches fails.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class FeatureAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
