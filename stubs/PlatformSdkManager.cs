// Stand-in for the publisher's platform SDK: it has no exit page of its own, so it answers "exit" to a quit,
// and it stands for the device's installer by printing the pack it is handed.
using UnityEngine;
using System;
public class PlatformSdkManager
{
    public static readonly PlatformSdkManager Instance = new PlatformSdkManager();
    /// <summary>
    /// Takes the SDK's answer.
    /// </summary>
    public Action<string> customCallBack;

    public void lnsdk_Quit()
    {
        if (customCallBack != null)
        {
            customCallBack("exit");
        }
    }

    public void InstallAPK(string path)
    {
        Debug.Log("[PlatformSdk] InstallAPK " + path);
    }
}
