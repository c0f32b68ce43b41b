// Stand-in for the statistics service: it prints each statistic instead of sending it.
using UnityEngine;
public class phpSdkManager
{
    public static readonly phpSdkManager Instance = new phpSdkManager();

    public void sendStatistics(string name, int type)
    {
        Debug.Log("[Statistics] " + name + " " + type);
    }
}
