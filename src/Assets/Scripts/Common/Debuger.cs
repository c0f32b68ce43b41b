using UnityEngine;
/// <summary>
/// The game's logger.
/// </summary>
public class Debuger
{
    public static void LogError(object message)
    {
        Debug.LogError(message);
    }
}
