using System;
/// <summary>
/// One asset bundle of a version list.
/// </summary>
[Serializable]
public class VersionAssetData
{
    /// <summary>
    /// The bundle's file name.
    /// </summary>
    public string ID;
    /// <summary>
    /// The MD5 of the bundle's bytes, as UpdateManager computes it.
    /// </summary>
    public string Md5;
    /// <summary>
    /// The bundle's size in bytes.
    /// </summary>
    public int Size;
    /// <summary>
    /// 1 once the bundle is written into the local cache.
    /// </summary>
    public int InCache;
}
