using System;
/// <summary>
/// A version list: the main asset of a ResVersion bundle.
/// </summary>
[Serializable]
public class VersionAssetLoader
{
    public string Version;
    public VersionAssetData[] VersionAsset;
}
