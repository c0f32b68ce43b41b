/*
 * Drives an UpdateManager component through the engine's frame loop against a local HTTP listener
 * that serves files from a temporary folder, then checks the files, the cached XML list, the
 * request counts and the panels. Every test starts from the constructor, which resets all shared
 * static state and points Application's paths into a fresh random folder. WriteList and
 * WriteBundles set up the built-in and server sides before each call on the manager. RunUntil
 * steps frames until a condition holds. m_Hold and m_Gate let a test freeze one download
 * mid-request.
 */
using UnityEngine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives UpdateManager as the example does: a GameObject, its public members and the engine's frames,
/// against an asset server on 127.0.0.1 that serves a temporary folder.
/// </summary>
public class UpdateManagerTests : IDisposable
{
    /// <summary>
    /// Bundle IDs and contents. B2 shares B's ID with different text, so it stands for a changed
    /// bundle. C exists only in the built-in set and D only on the server.
    /// </summary>
    static readonly (string ID, string Text) A = ("a.unity3d", "a"), B = ("b.unity3d", "b"), B2 = ("b.unity3d", "b2"), C = ("c.unity3d", "c"), D = ("d.unity3d", "d");
    readonly string m_Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string m_Streaming, m_Cache, m_Server, m_Url;
    readonly HttpListener m_Listener = new HttpListener();
    /// <summary>
    /// How many times each URL path was requested, counted on the listener's threads, so it must be
    /// concurrent.
    /// </summary>
    readonly ConcurrentDictionary<string, int> m_Requests = new ConcurrentDictionary<string, int>();
    /// <summary>
    /// Starts set, so requests pass straight through. A test resets it to block every request whose
    /// path ends with m_Hold until it is set again.
    /// </summary>
    readonly ManualResetEventSlim m_Gate = new ManualResetEventSlim(true);
    string m_Hold = string.Empty;
    UpdateManager m_Manager;
    bool m_Moved, m_Complete;
    /// <summary>
    /// Pairs of (CurrentUpdateSize, UpdatedSize) taken at each progress callback, in order.
    /// </summary>
    readonly List<(float Current, float Updated)> m_Sizes = new List<(float Current, float Updated)>();

    public UpdateManagerTests()
    {
        // Components, coroutines, panels, GameSetting and Application paths are static and survive
        // between tests. They are reset here, and the assembly attribute runs tests one at a time
        // so that no two share them.
        Engine.Reset();
        Application.dataPath = m_Root + "/Assets";
        Application.persistentDataPath = Application.temporaryCachePath = m_Root + "/data";
        Application.platform = RuntimePlatform.LinuxPlayer;
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        GameSetting.Develop = 0;
        GameSetting.isDone = false;
        GameSetting.ResVersionDic.Clear();
        AlertPanel.Shown.Clear();
        UpdatePanel.Shown.Clear();
        m_Streaming = Application.dataPath + "/StreamingAssets/AssetBundles/Android/";
        m_Cache = Application.persistentDataPath + "/AssetBundles/Android/";
        m_Server = m_Root + "/server/Android_Lua/";
        Directory.CreateDirectory(m_Streaming);
        Directory.CreateDirectory(m_Server);

        // Binding port 0 makes the system assign a free port. The port is read and released, then
        // handed to HttpListener.
        TcpListener port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        m_Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        m_Listener.Prefixes.Add(m_Url + "/");
        m_Listener.Start();
        Task.Run(Listen);

        m_Manager = new GameObject("UpdateManager").AddComponent<UpdateManager>();
        m_Manager.ServerPath = m_Url;
    }

    public void Dispose()
    {
        // Releasing the gate lets any handler still blocked by a hold finish before the listener
        // closes and the folder is deleted.
        m_Gate.Set();
        m_Listener.Close();
        Directory.Delete(m_Root, true);
    }

    async Task Listen()
    {
        while (m_Listener.IsListening)
        {
            HttpListenerContext context = await m_Listener.GetContextAsync();
            // Each request runs on its own task, so a held request does not stop later ones from
            // being served.
            _ = Task.Run(() =>
            {
                string path = context.Request.Url.AbsolutePath;
                m_Requests.AddOrUpdate(path, 1, (key, count) => count + 1);
                if (path.EndsWith(m_Hold))
                {
                    m_Gate.Wait();
                }
                // The URL path maps under m_Root/server, so "/Android_Lua/b.unity3d" serves
                // m_Server's file and "/launch.apk" serves the file beside that folder. Missing
                // files get an empty 404.
                string file = m_Root + "/server" + path;
                context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                if (File.Exists(file))
                {
                    context.Response.OutputStream.Write(File.ReadAllBytes(file));
                }
                context.Response.Close();
            });
        }
    }

    static string Md5(string text)
    {
        MD5 md5 = MD5.Create();
        // Hashes the UTF-8 bytes, hashes that hash again, and joins each byte as unpadded hex.
        // Bytes 0x0A and 0xFF give "AFF", so the string's length varies. Tests compare it with the
        // list's Md5 attribute.
        return string.Concat(md5.ComputeHash(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Select(b => b.ToString("X")));
    }

    static void WriteList(string folder, string name, string version, params (string ID, string Text)[] bundles)
    {
        VersionAssetLoader list = new VersionAssetLoader { Version = version };
        // Size is the character count, which equals the byte count for these ASCII texts.
        list.VersionAsset = bundles.Select(b => new VersionAssetData { ID = b.ID, Md5 = Md5(b.Text), Size = b.Text.Length }).ToArray();
        using (FileStream stream = File.Create(folder + name + ".asset"))
        {
            // The list is stored as the binary-serialized VersionAssetLoader under "<name>.asset".
            // WWW's asset bundle exposes a file's bytes as its main TextAsset.
            new BinaryFormatter().Serialize(stream, list);
        }
    }

    static void WriteBundles(string folder, params (string ID, string Text)[] bundles)
    {
        foreach (var bundle in bundles)
        {
            File.WriteAllText(folder + bundle.ID, bundle.Text);
        }
    }

    /// <summary>
    /// Runs at most the given number of frames, stopping early once the condition holds, and
    /// returns the condition's final value. With a condition that is always false it simply runs
    /// that many frames.
    /// </summary>
    static bool RunUntil(Func<bool> condition, int frames = 500)
    {
        for (int i = 0; i < frames && !condition(); i++)
        {
            Engine.Frame();
        }
        return condition();
    }

    Dictionary<string, XElement> LocalList()
    {
        // Keys the cached XML list's elements by their ID attribute. A duplicate ID would make
        // ToDictionary throw.
        return XDocument.Load(m_Cache + UpdateManager.RVL).Root.Elements().ToDictionary(e => (string)e.Attribute("ID"));
    }

    int Requests(string name)
    {
        // Returns 0 for a bundle that was never requested.
        return m_Requests.GetValueOrDefault("/Android_Lua/" + name);
    }

    /// <summary>
    /// The launch: the built-in list A, B, C is recorded; the server holds A, B2 and D.
    /// </summary>
    void Launch()
    {
        WriteBundles(m_Streaming, A, B, C);
        WriteList(m_Streaming, "ResVersion", "1.0.0", A, B, C);
        WriteBundles(m_Server, A, B2, D);
        WriteList(m_Server, "ResVersion", "1.0.0", A, B2, D);
        // UpdateServerPath must come before PrepareResource. The test then waits for moveComplete
        // before checking anything.
        m_Manager.UpdateServerPath();
        m_Manager.moveComplete = delegate { m_Moved = true; };
        m_Manager.PrepareResource();
        Assert.True(RunUntil(() => m_Moved));
    }

    void CheckUpdater()
    {
        // The first delegate marks completion. The second records the size pair at each progress
        // report.
        m_Manager.InitUpdateEvent(delegate { m_Complete = true; }, delegate { m_Sizes.Add((m_Manager.CurrentUpdateSize, m_Manager.UpdatedSize)); });
        m_Manager.CheckUpdater();
    }

    [Fact]
    public void PrepareResourceRecordsTheBuiltInListOnFirstLaunch()
    {
        Launch();
        XElement list = XDocument.Load(m_Cache + UpdateManager.RVL).Root;
        Assert.Equal("1.0.0", (string)list.Attribute("Version"));
        // Order matches the built-in list, so the recorded list keeps the list's order.
        Assert.Equal(new[] { A.ID, B.ID, C.ID }, LocalList().Keys);
        Assert.Equal(Md5(B.Text), (string)LocalList()[B.ID].Attribute("Md5"));
    }

    [Theory]
    [InlineData("1.0.0", true)]
    [InlineData("0.9.0", false)]
    public void PrepareResourceOnTheSameBuildKeepsTheCacheUnlessItsListIsOlder(string cachedVersion, bool kept)
    {
        Launch();
        // Rewrites only the cached list's Version, so the relaunch below compares the same build
        // against either an equal or an older cached list.
        XDocument cached = XDocument.Load(m_Cache + UpdateManager.RVL);
        cached.Root.SetAttributeValue("Version", cachedVersion);
        cached.Save(m_Cache + UpdateManager.RVL);
        // D in the cache and a leftover launch.apk show what the second PrepareResource keeps and
        // what it removes.
        File.WriteAllText(m_Cache + D.ID, D.Text);
        File.WriteAllText(Application.persistentDataPath + "/launch.apk", "apk");
        m_Moved = false;

        // A fresh engine and component stand for a restart. The files in the temporary folder
        // carry over.
        Engine.Reset();
        m_Manager = new GameObject("UpdateManager").AddComponent<UpdateManager>();
        Launch();
        Assert.False(File.Exists(Application.persistentDataPath + "/launch.apk"));
        // With "1.0.0" the cached D survives. With "0.9.0" the cache is dropped and D goes with
        // it.
        Assert.Equal(kept, File.Exists(m_Cache + D.ID));
        Assert.Equal(new[] { A.ID, B.ID, C.ID }, LocalList().Keys);
    }

    [Fact]
    public void CheckUpdaterDownloadsTheChangedAndNewBundles()
    {
        Launch();
        // C is in the cache but not in the server list, so the update must delete it.
        File.WriteAllText(m_Cache + C.ID, C.Text);
        CheckUpdater();
        Assert.True(RunUntil(() => m_Complete));
        Assert.Equal(B2.Text, File.ReadAllText(m_Cache + B.ID));
        Assert.Equal(D.Text, File.ReadAllText(m_Cache + D.ID));
        // A is unchanged from the built-in copy, so it is not downloaded into the cache.
        Assert.False(File.Exists(m_Cache + A.ID));
        Assert.False(File.Exists(m_Cache + C.ID));
        Dictionary<string, XElement> list = LocalList();
        Assert.Equal(new[] { A.ID, B.ID, D.ID }, list.Keys.OrderBy(id => id));
        Assert.Equal(Md5(B2.Text), (string)list[B.ID].Attribute("Md5"));
        Assert.Equal("1", (string)list[D.ID].Attribute("InCache"));
        // Sizes are in megabytes: B2 has 2 bytes and D has 1, so 3 / 1048576 ≈ 2.86e-6. The first
        // report shows none of it done and the last shows all of it.
        float size = (B2.Text.Length + D.Text.Length) / (1024f * 1024f);
        Assert.Equal((size, 0f), m_Sizes.First());
        Assert.Equal((size, size), m_Sizes.Last());
    }

    [Fact]
    public void UpdateByGameDownloadsTheFullListAfterALaunchOnTheSmallOne()
    {
        // Mode 3 ships only ResVersion2, which lists A alone. The server's full list adds B for
        // the in-game download.
        GameSetting.Develop = 3;
        WriteList(m_Streaming, "ResVersion2", "1.0.0", A);
        WriteBundles(m_Server, A, B);
        WriteList(m_Server, "ResVersion", "1.0.0", A, B);
        m_Manager.UpdateServerPath();
        m_Manager.moveComplete = delegate { m_Moved = true; };
        m_Manager.PrepareResource();
        Assert.True(RunUntil(() => m_Moved));
        Assert.Equal(new[] { A.ID }, LocalList().Keys);

        m_Manager.UpdateByGame();
        Assert.True(RunUntil(() => GameSetting.isDone));
        Assert.Equal(B.Text, File.ReadAllText(m_Cache + B.ID));
        Assert.Equal(1, GameSetting.ResVersionDic[B.ID].InCache);
        Assert.Equal(1, PlayerPrefs.GetInt(GameSetting.LoadCompete));
        // The in-game download must not leave an "Updating" panel on screen.
        Assert.DoesNotContain(UpdatePanel.Shown, panel => panel.Text.StartsWith("Updating"));
    }

    [Fact]
    public void QuittingDuringUpdateByGameSavesTheLandedBundles()
    {
        Launch();
        // Holds D's request open. Quitting while it is in flight must save B, which has already
        // landed, and leave D out of the list.
        m_Hold = D.ID;
        m_Gate.Reset();
        m_Manager.UpdateByGame();
        Assert.True(RunUntil(() => Requests(D.ID) == 1));
        // The gate stays reset until Dispose, so D never completes here.
        Application.Quit();
        Assert.Equal("1", (string)LocalList()[B.ID].Attribute("InCache"));
        Assert.False(LocalList().ContainsKey(D.ID));
    }

    [Fact]
    public void IsMoveResCopiesTheChangedBundlesFromStreamingAssets()
    {
        Launch();
        // Only the bundle files change in StreamingAssets. The built-in list stays A, B, C, yet B2
        // and D must be copied from there with no server request.
        WriteBundles(m_Streaming, B2, D);
        m_Manager.IsMoveRes = true;
        m_Moved = false;
        m_Manager.moveComplete = delegate { m_Moved = true; };
        CheckUpdater();
        Assert.True(RunUntil(() => m_Moved));
        Assert.Equal(B2.Text, File.ReadAllText(m_Cache + B.ID));
        Assert.Equal(D.Text, File.ReadAllText(m_Cache + D.ID));
        Assert.Equal(0, Requests(B.ID) + Requests(D.ID));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DownLoadAPKWritesTheInstallationPackAndInstallsOnlyThat(bool served)
    {
        if (served)
        {
            File.WriteAllText(m_Root + "/server/launch.apk", "pack");
        }
        // Console output is captured to see the InstallAPK line the platform SDK logs. It is
        // restored before asserting so a failure still prints normally.
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        m_Manager.StartCoroutine(m_Manager.DownLoadAPK(m_Url + "/launch.apk"));
        // The loading panel closing marks the end of the download, whether or not the pack was
        // served.
        bool done = RunUntil(() => UpdatePanel.Shown.Count == 0);
        Console.SetOut(console);
        Assert.True(done);
        // When not served, the 404 must leave no pack file and no install call.
        Assert.Equal(served, File.Exists(Application.persistentDataPath + "/launch.apk") && File.ReadAllText(Application.persistentDataPath + "/launch.apk") == "pack");
        Assert.Equal(served, output.ToString().Contains("InstallAPK " + Application.persistentDataPath + "/launch.apk"));
    }

    [Fact]
    public void BackKeyOnAndroidAsksBeforeQuitting()
    {
        Application.platform = RuntimePlatform.Android;
        // The key is held only for the next frame's Update calls, then cleared.
        Engine.Press(KeyCode.Escape);
        Engine.Frame();
        Assert.Equal("Are you sure to quit the game?", AlertPanel.Shown.Single().Text);
        AlertPanel.Shown.Single().Click("Cancel");
        Assert.Empty(AlertPanel.Shown);
        Assert.False(Engine.HasQuit);

        Engine.Press(KeyCode.Escape);
        Engine.Frame();
        AlertPanel.Shown.Single().Click("Confirm");
        Assert.True(Engine.HasQuit);
    }

    [Fact]
    public void DisposeUpdateDropsTheBundleInFlight()
    {
        Launch();
        // Blocks B's download so DisposeUpdate runs while B is in flight. Releasing the gate
        // afterwards lets the response arrive, and 50 frames give it time to be written if it were
        // kept.
        m_Hold = B.ID;
        m_Gate.Reset();
        CheckUpdater();
        Assert.True(RunUntil(() => Requests(B.ID) == 1));
        m_Manager.DisposeUpdate();
        m_Gate.Set();
        RunUntil(() => false, 50);
        Assert.False(File.Exists(m_Cache + B.ID));
        Assert.False(m_Complete);
    }

    [Fact]
    public void InitViewShowsTheCheckingPanelUntilDestroyView()
    {
        m_Manager.InitView();
        Assert.Equal("Checking for updates,please wait…", UpdatePanel.Shown.Single().Text);
        m_Manager.DestroyView();
        Assert.Empty(UpdatePanel.Shown);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ABundleThatFailsItsMd5OrDownloadThreeTimesIsNeverWrittenAndFailsTheUpdate(bool served)
    {
        Launch();
        // "broken" fails B's MD5 check. When it is deleted instead, the 404 fails the download.
        // Either way B is requested exactly three times.
        File.WriteAllText(m_Server + B.ID, "broken");
        if (!served)
        {
            File.Delete(m_Server + B.ID);
        }
        CheckUpdater();
        Assert.True(RunUntil(() => AlertPanel.Shown.Count > 0));
        Assert.Equal("Update failed, please check the network..", AlertPanel.Shown.Single().Text);
        RunUntil(() => false, 20);
        Assert.False(m_Complete);
        Assert.Equal(3, Requests(B.ID));
        Assert.False(File.Exists(m_Cache + B.ID));
        // D still lands, so one bad bundle does not stop the others.
        Assert.Equal(D.Text, File.ReadAllText(m_Cache + D.ID));
    }

    [Fact]
    public void ANewerServerVersionIsTooOldAndDownloadsNothing()
    {
        Launch();
        // Only the server's version rises, from 1.0.0 to 1.1.0, which is reported as too old. No
        // bundle is fetched.
        WriteList(m_Server, "ResVersion", "1.1.0", A, B2, D);
        CheckUpdater();
        Assert.True(RunUntil(() => AlertPanel.Shown.Count > 0));
        Assert.Equal("Your version is too old, please install again", AlertPanel.Shown.Single().Text);
        RunUntil(() => false, 20);
        Assert.Equal(0, Requests(B.ID) + Requests(D.ID));
    }

    [Theory]
    [InlineData(NetworkReachability.ReachableViaLocalAreaNetwork, "Update failed, please check the network..")]
    [InlineData(NetworkReachability.NotReachable, "Update failed, please check the network.")]
    public void AFailedCheckAlertsAndConfirmQuits(NetworkReachability reachability, string alert)
    {
        Launch();
        // Without the server list the check fails. The alert's trailing dots tell a reachable
        // network (two) from none (one).
        File.Delete(m_Server + "ResVersion.asset");
        Application.internetReachability = reachability;
        CheckUpdater();
        Assert.True(RunUntil(() => AlertPanel.Shown.Count > 0));
        Assert.Equal(alert, AlertPanel.Shown.Single().Text);
        AlertPanel.Shown.Single().Click("Confirm");
        Assert.True(Engine.HasQuit);
    }

    [Theory]
    [InlineData("Confirm")]
    [InlineData("Cancel")]
    public void OffWiFiTheUpdateAsksToConfirmItsSize(string button)
    {
        Launch();
        // Carrier data makes the size prompt appear before any download. Confirm continues and
        // Cancel quits.
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        CheckUpdater();
        Assert.True(RunUntil(() => AlertPanel.Shown.Count > 0));
        Assert.StartsWith("You're currently under non-WiFi status", AlertPanel.Shown.Single().Text);
        AlertPanel.Shown.Single().Click(button);
        Assert.Equal(button == "Confirm", RunUntil(() => m_Complete));
        Assert.Equal(button == "Cancel", Engine.HasQuit);
        Assert.Equal(button == "Confirm", File.Exists(m_Cache + D.ID));
    }

    [Fact]
    public void NoServerIsAskedOffWiFiInGameOrWithoutAServerPath()
    {
        WriteList(m_Server, "ResVersion", "1.0.0", A);
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        m_Manager.UpdateServerPath();
        m_Manager.UpdateByGame();
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        // A second manager whose ServerPath was never set. Its check must request nothing either.
        new GameObject("UpdateManager").AddComponent<UpdateManager>().CheckUpdater();
        RunUntil(() => false, 20);
        Assert.Empty(m_Requests);
    }
}
