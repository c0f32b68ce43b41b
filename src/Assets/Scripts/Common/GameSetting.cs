using UnityEngine;
using System.Collections.Generic;
/// <summary>
/// The game's settings.
/// </summary>
public class GameSetting
{
    /// <summary>
    /// The build mode: 3 ships the small ResVersion2 list and downloads the rest in game.
    /// </summary>
    public static int Develop = 0;
    /// <summary>
    /// The PlayerPrefs key that is 1 once the in-game download is done.
    /// </summary>
    public const string LoadCompete = "LoadCompete";
    /// <summary>
    /// Whether the in-game download is done.
    /// </summary>
    public static bool isDone = PlayerPrefs.GetInt(LoadCompete) == 1;
    /// <summary>
    /// The local version list, by bundle ID.
    /// </summary>
    public static Dictionary<string, VersionAssetData> ResVersionDic = new Dictionary<string, VersionAssetData>();
}
