/*
 * Keeps a device's cache of downloaded asset bundles in step with a server-side version list.
 * PrepareResource seeds the cache record from the list built into the app. CheckUpdater then
 * fetches the server list, diffs it against the cached list by MD5, and queues new or changed
 * bundles; a bounded set of chained download coroutines fetches, verifies and writes them. The
 * cached list lives in m_LocalRVLDic and is saved as ResVersion.xml, and Update polls the finished
 * count to call EndUpdate or EndMove, which save the list, clear all update state and fire the
 * completion callback once. UpdateServerPath must run before CheckUpdater so the server root is
 * set.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text;
using System;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
public class UpdateManager : MonoBehaviour
{
     //Resource Assets management xml file.
    public const string RVL = "ResVersion.xml";
    /// <summary>
    /// Divisor applied to byte counts wherever sizes are shown as K figures; for example 409600
    /// bytes shows as 409600 / 2048 = 200.
    /// </summary>
    public const float m_KBSize = 1024.0f * 2;
    /// <summary>
    /// Resource asset source type.
    /// </summary>
    public enum AssetSource
    {
        /// <summary>
        /// None matches no case in GetBasePath, so it yields an empty path.
        /// </summary>
        None = 0,
        Online = 1,
        //service asset address
        StreamingAssets = 2,
        //stream media asset address
        Cache = 3,//local cache address
    }
    public delegate void UpdateEvent();

    /// <summary>
    /// Set in Awake; the last instance to wake wins.
    /// </summary>
    public static UpdateManager Instance;

    /// <summary>
    /// When true, queued bundles are read from the built-in folder instead of the server, twenty
    /// download at once, and the run ends through EndMove instead of EndUpdate.
    /// </summary>
    private bool m_IsMovingRes = false;

    /// <summary>
    /// Total bytes of all queued bundles, summed by CompareWithRVL and zeroed by RemoveUpdater.
    /// </summary>
    private int m_CurrentUpdateSize = 0;
    /// <summary>
    /// Version of the cached list; an empty value makes CompareVersion treat it as older than any
    /// server version.
    /// </summary>
    private string m_LocalVersion = string.Empty;
    private string m_ServerVersion = string.Empty;
    private string m_LocalResRootPath;
    private string m_StreamResRootPath;
    /// <summary>
    /// Stays null until UpdateServerPath runs, and CheckUpdater refuses to start while it is null.
    /// </summary>
    private string m_ServerResRootPath;

    public string APKPath = "http://192.168.2.200/launch.apk";
    public string ServerPath = "http://192.168.2.200";
    /// <summary>
    /// Cached and server lists, keyed by asset ID, with MD5, size and cache flag per entry.
    /// </summary>
    private Dictionary<string, VersionAssetData> m_LocalRVLDic;
    private Dictionary<string, VersionAssetData> m_ServerRVLDic;
    /// <summary>
    /// Count of bundles finished; Update ends the run when it reaches m_UpdateTotalNumber.
    /// </summary>
    private int m_UpdatedResNumber;
    /// <summary>
    /// Gets the current update size.
    /// </summary>
    /// <value>The size of the current update.</value>
    public float CurrentUpdateSize
    {
        get {
            // Converts bytes to MiB, e.g. 5242880 bytes gives 5.0.
            return m_CurrentUpdateSize * 1.0f/ (1024 * 1024);
        }
    }
    private int m_UpdatedSize;

    /// <summary>
    /// Gets the size of the updated.
    /// </summary>
    /// <value>The size of the updated.</value>
    public float UpdatedSize
    {
        get
        {
            return m_UpdatedSize * 1.0f / (1024 * 1024);
        }
    }

    /// <summary>
    /// Number of downloads UpdateNewRes starts at once; each one that finishes starts the next, so
    /// this stays the number in flight.
    /// </summary>
    public static int MaxLoad = 5;
    /// <summary>
    /// Pending downloads; entries are taken from the front when a slot frees, and failed ones go
    /// back on the end.
    /// </summary>
    private List<VersionAssetData> m_UpdateResList;
    /// <summary>
    /// Fixed when the diff is made and compared with m_UpdatedResNumber each frame.
    /// </summary>
    private int m_UpdateTotalNumber;
    /// <summary>
    /// Non-null only while the install package downloads; Update then shows its progress in place
    /// of bundle progress.
    /// </summary>
    private WWW apkWWW;
    private UpdatePanel loadView;
    private AlertPanel alertView;
    private AlertPanel quitAlertView;
    public UpdateEvent updateComplete;
    public UpdateEvent updateProgress;
	public UpdateEvent moveComplete;
    /// <summary>
    /// Real time when the server list request started; together with isUpdate it drives the
    /// 15-second timeout in Update.
    /// </summary>
    private float UpdateTime;
    private  bool isUpdate;
    /// <summary>
    /// True while a background update started by UpdateByGame runs. It hides the panel, limits
    /// downloads to one at a time and changes how the cached list is kept.
    /// </summary>
    private bool m_UpdateResByGame;
	/// <summary>
	/// Set by DisposeUpdate; it stops list writes, file writes and chained downloads until
	/// CheckUpdater clears it.
	/// </summary>
	private bool m_Dispose = false;
	/// <summary>
	/// Gets a value indicating whether this <see cref="UpdateManager"/> update res by game.
	/// </summary>
	/// <value><c>true</c> if update res by game; otherwise, <c>false</c>.</value>
	public bool UpdateResByGame
	{
		get
		{
			return m_UpdateResByGame;
		}
	}
	/// <summary>
	/// Starts a background update only on a local area network connection and only if one is not
	/// already running; RemoveUpdater clears the flag when the run ends.
	/// </summary>
	public void UpdateByGame()
	{
		if (Application.internetReachability != NetworkReachability.ReachableViaLocalAreaNetwork)
		return;
		
		if (m_UpdateResByGame)
		{
			return;
		}
		
		m_UpdateResByGame = true;

		CheckUpdater();
	}

    /// <summary>
    /// Replaces any earlier callbacks; updateComplete is cleared after it fires once, and
    /// RemoveUpdater clears updateProgress.
    /// </summary>
    public void InitUpdateEvent(UpdateEvent UpdateComplete, UpdateEvent UpdateProgress)
    {
        updateProgress = UpdateProgress;
        updateComplete = UpdateComplete;
    }

	/// <summary>
	/// Failure count per asset ID. It must exist before DownloadAssetBundle runs, and StartUpdate
	/// creates a fresh one for each run.
	/// </summary>
	private Dictionary<string,int> m_FailCountDic ;   
    /// <summary>
    /// Callbacks are cleared first so EndUpdate fires nothing, and m_Dispose is set only afterwards
    /// so EndUpdate can still save the list; in-flight downloads stop when they return.
    /// </summary>
    public void DisposeUpdate()
    {
 
        updateProgress = null;
        updateComplete = null;
        EndUpdate();
		m_Dispose = true;
    }
	/// <summary>
	/// Counts UpdateLocalRVL calls outside background mode so the list is saved every tenth bundle.
	/// </summary>
	int resCount = 0; 
    /// <summary>
    /// Only the cache and built-in roots are set here; the server root waits for UpdateServerPath
    /// so it reflects the ServerPath in effect then.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        m_LocalResRootPath = GetBasePath(AssetSource.Cache);
        m_StreamResRootPath = GetBasePath(AssetSource.StreamingAssets);
    }
    /// <summary>
    /// Must run after ServerPath is final and before CheckUpdater.
    /// </summary>
    public void UpdateServerPath()
    {
        m_LocalResRootPath = GetBasePath(AssetSource.Cache);
        Debug.Log("this.m_LocalResRootPath:" + m_LocalResRootPath);
        m_StreamResRootPath = GetBasePath(AssetSource.StreamingAssets);
        m_ServerResRootPath = GetBasePath(AssetSource.Online);
    }
    /// <summary>
    /// Gets the base path.
    /// </summary>
    /// <returns>The base path.</returns>
    /// <param name="sourceType">Source type.</param>
    public string GetBasePath(AssetSource sourceType)
    {
        string path = string.Empty;

        // Cache roots are plain file paths for System.IO, while built-in roots are URL forms for
        // WWW; the Android form reads from inside the package through jar:file.
        switch (sourceType)
        {
            case AssetSource.Cache://Cache is once downloaded asset bundle's directory
                if (Application.platform == RuntimePlatform.Android)
                {
                    path = Application.persistentDataPath + "/AssetBundles/Android/";

                }else if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    path = Application.temporaryCachePath + "/AssetBundles/IOS/";
                }
                else if (Application.platform == RuntimePlatform.OSXEditor)
                {
                    path = Application.dataPath + "/StreamingAssets/AssetBundles/IOS/";
                }
				else
				{
					path = Application.persistentDataPath + "/AssetBundles/Android/";
				}
                break;
            case AssetSource.StreamingAssets://StreamingAssets is the Built-in asset bundles' directory.
                if (Application.platform == RuntimePlatform.Android)
                {
                    path = "jar:file://" + Application.dataPath + "!/assets/AssetBundles/" + "Android" + "/";
                }
                else if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    path = "file:" + Application.dataPath + "/Raw/AssetBundles/IOS/";
                }
				else
				{
					path = "file://" + Application.dataPath + "/StreamingAssets/AssetBundles/" + "Android" + "/";
				}
                break;
            case AssetSource.Online://service assets's directory.
                if (Application.platform == RuntimePlatform.Android)
                {
                    path = ServerPath + "/Android_Lua/";
                }
                else if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    path = ServerPath + "/IOS_Lua/";
                }
				else if (Application.platform == RuntimePlatform.OSXEditor)
				{
					path = ServerPath + "/IOS_Lua/";
				}
				else
				{
					path = ServerPath + "/Android_Lua/";
				}
                break;
        }

        return path;
    }

    
    /// <summary>
    /// Gets the res version path.
    /// </summary>
    /// <returns>The res version path.</returns>
    private string GetResVersionPath()
    {
        // Picks the alternate list name only when GameSetting.Develop is 3, no background update
        // runs and GameSetting.isDone is false; UsesResVersion2 tests the same condition.
        if (GameSetting.Develop == 3 && !m_UpdateResByGame && !GameSetting.isDone)
        {
            return "ResVersion2";
        }
        return "ResVersion";
    }
    private bool UsesResVersion2()
    {
        if (GameSetting.Develop == 3 && !m_UpdateResByGame && !GameSetting.isDone)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Each frame refreshes the panel, ends a finished run, checks the server-list timeout and
    /// handles the Android back key.
    /// </summary>
    void Update()
    {
        if (loadView != null)
        {
            if (apkWWW != null)
            {
                loadView.setProgress((int)(apkWWW.progress * 100));
            }
            else if (m_UpdateTotalNumber > 0)
            {
                // Percentage of bundles done, e.g. 3 of 12 gives 25.
                float progress = (m_UpdatedResNumber * 1.0f / m_UpdateTotalNumber) * 100;
                loadView.setProgress((int)progress);

                int size = m_CurrentUpdateSize;
                // Totals above 1 MiB are cut by 1 MiB before display; e.g. 3145728 bytes shows
                // 2097152 / 2048 = 1024K in total, and 256K done at 25 percent.
                if (size > 1024 * 1024)
                {
                    size -= 1024 * 1024;
                }
                loadView.InitView(true, string.Format("Downloading High Definition Resource… {0}% ({1}K/{2}K)", (int)progress, (size / m_KBSize * progress * 0.01f).ToString("f0"),(size/ m_KBSize).ToString("f0")), "Get promotional login giftpack after downloading the resource");
            }
        }
        if (m_UpdateTotalNumber > 0)
        {
            // EndMove and EndUpdate zero m_UpdateTotalNumber through RemoveUpdater, so this branch
            // runs once per run.
            if (m_UpdatedResNumber == m_UpdateTotalNumber)
            {
                if (m_IsMovingRes == true)
                {
                    EndMove();
                }
                else
                {
                    // A finished background run marks the full download as complete, which also
                    // stops GetResVersionPath from choosing the alternate list.
                    if (m_UpdateResByGame)
                    {
                        GameSetting.isDone = true;
                        PlayerPrefs.SetInt(GameSetting.LoadCompete, 1);
                    }
                    EndUpdate();
                }
            }
        } if (isUpdate && (Time.realtimeSinceStartup - UpdateTime) > 15)
        {
            if (alertView == null)
            {
                alertView = new AlertPanel();
                
            }
            alertView.show("Update failed, please check the network", "Confirm", delegate
            {
                Application.Quit();
            });
            isUpdate = false;
        }

     
        //Android物理返回按键  
        if (Application.platform == RuntimePlatform.Android && Input.GetKeyDown(KeyCode.Escape))
        {
            sdkQuit();
        }
    }

    /// <summary>
    /// The callback is installed before the SDK quit call so that its reply is caught. A reply of
    /// exit shows one confirmation at a time, guarded by quitAlertView.
    /// </summary>
    void sdkQuit()
    {
        PlatformSdkManager.Instance.customCallBack = delegate(string str)
        {
            if (str == "exit")
            {
                
                if (quitAlertView == null)
                {
                    quitAlertView = new AlertPanel();
                    quitAlertView.show("Are you sure to quit the game?", "Confirm", "Cancel", delegate
                    {
                        Application.Quit();
                        quitAlertView = null;
                    }, delegate
                    {
                        quitAlertView = null;
                    });
                }

            }
        };
        PlatformSdkManager.Instance.lnsdk_Quit();
    }
    /// <summary>
    /// Compares the version.
    /// </summary>
    /// <returns><c>true</c>, if version was compared, <c>false</c> otherwise.</returns>
    /// <param name="versionStr1">Version string1.</param>
    /// <param name="versionStr2">Version string2.</param>
    private bool CompareVersion(string versionStr1, string versionStr2)
    {
        // Returns true when the first version is older; e.g. 1.0.2 against 1.0.10 gives true
        // because Version compares fields as numbers. An empty first value counts as older and an
        // empty second value as not newer; a malformed value makes the Version constructor throw.
        if (string.IsNullOrEmpty(versionStr1))
        {
            return true;
        }
        if (string.IsNullOrEmpty(versionStr2))
        {
            return false;
        }
        Version v1 = new Version(versionStr1);
        Version v2 = new Version(versionStr2);

        return v1 < v2;
    }

    /// <summary>
    /// Checks the data valid.
    /// </summary>
    /// <returns><c>true</c>, if data valid was checked, <c>false</c> otherwise.</returns>
    /// <param name="data">Data.</param>
    /// <param name="bytes">Bytes.</param>
    private bool CheckDataValid(VersionAssetData data, byte[] bytes)
    {
        // The manifest MD5 must use the same format that GetMd5 produces.
        string md5 = GetMd5(bytes);
        return data.Md5 == md5;
    }


    /// <summary>
    /// Hashes the data, hashes that 16-byte hash again, and writes each byte of the second hash as
    /// uppercase hex without padding, so a byte of 10 adds A and a byte of 171 adds AB.
    /// </summary>
    private string GetMd5(byte[] bytes)
    {
        MD5 md5 = MD5.Create();
        byte[] buffer = md5.ComputeHash(bytes);
        byte[] vs = md5.ComputeHash(buffer);
        string result = string.Empty;
        for (int i = 0; i < vs.Length; i++)
        {
            result += vs[i].ToString("X");
        }
        return result;
    }

    /// <summary>
    /// Resets the counters and starts seeding the cache record from the built-in list.
    /// </summary>
    public void PrepareResource()
    {
        if (loadView == null) { loadView = new UpdatePanel(); }
        loadView.InitView(false, "Checking for updates,please wait…", string.Empty);
        m_UpdatedSize = 0;
        m_CurrentUpdateSize = 0;
        m_UpdatedResNumber = 0;
        m_UpdateTotalNumber = 0;
        StartCoroutine(MoveStreamingAssets());
        phpSdkManager.Instance.sendStatistics(string.Empty, 3);
    }

    /// <summary>
    /// Loads the cached list if needed, then reads the built-in version bundle. When its MD5 is new
    /// or unseen, the cache record is rebuilt from it; otherwise the cache is cleared and rebuilt
    /// only when the cached version is older than the built-in one. Each path ends in EndMove.
    /// </summary>
    private IEnumerator MoveStreamingAssets()
    {
		if(m_LocalRVLDic == null)
		{
			yield return StartCoroutine(ParserLocalRVL());
		}
        string versionPath = m_StreamResRootPath +  GetResVersionPath() + ".asset";
        WWW mCurWWW = new WWW(versionPath);
        yield return mCurWWW;

        if (mCurWWW.isDone)
        {
            if (!string.IsNullOrEmpty(mCurWWW.error))
            {
				// With no built-in list there is nothing to seed, but EndMove still saves and
				// fires moveComplete.
				EndMove();
				yield break;
            }
            string versionMd5 = GetMd5(mCurWWW.bytes);
            string localMd5 = PlayerPrefs.GetString("ResVersionMD5Value", string.Empty);
            // The stored MD5 marks which built-in list was last applied, so this branch runs on
            // first launch and whenever the app ships a new list.
            if (string.IsNullOrEmpty(localMd5) || versionMd5 != localMd5)
            {
                PlayerPrefs.SetString("ResVersionMD5Value", versionMd5);
                string assetLocalPath = GetAssetLocalPath(RVL);
                
                FileInfo info = new FileInfo(assetLocalPath);
                if (!info.Exists && !info.Directory.Exists)
                {
                    try
                    {
                        Directory.CreateDirectory(info.DirectoryName);
                    }
                    catch (Exception e)
                    {
                        Debuger.LogError(e.ToString());
                    }
                }
				// The built-in version goes into m_ServerVersion so that EndMove copies it into
				// m_LocalVersion before saving.
				m_LocalRVLDic = ParserResVersionList(mCurWWW.assetBundle.mainAsset as TextAsset, ref m_ServerVersion);
				mCurWWW.assetBundle.Unload(false);
				EndMove();
				mCurWWW.Dispose();
				yield break;
	         
            }
			// Removes any install package left from an earlier install.
			string apkPath =  Application.persistentDataPath + "/launch.apk";
			FileInfo fileInfo = new FileInfo(apkPath);
			if (fileInfo.Exists)
			{
				DeleteAsset(apkPath);
			}
			m_ServerRVLDic = ParserResVersionList(mCurWWW.assetBundle.mainAsset as TextAsset, ref m_ServerVersion);
			// Stops when the cached version is the same or newer, or when the built-in list has no
			// version and the cached one does.
			if (!CompareVersion(m_LocalVersion, m_ServerVersion))
			{
				EndMove();
				mCurWWW.assetBundle.Unload(false);
				mCurWWW.Dispose();
				yield break;
			} 
			// Deleting the whole cache root drops every downloaded bundle, and the record is then
			// rebuilt from the built-in list.
			DirectoryInfo dirInfo = new DirectoryInfo(m_LocalResRootPath);
			if (dirInfo.Exists)
			{
				dirInfo.Delete(true);
				string assetLocalPath = GetAssetLocalPath(RVL);
				
				FileInfo info = new FileInfo(assetLocalPath);
				if (!info.Exists && !info.Directory.Exists)
				{
					Directory.CreateDirectory(info.DirectoryName);
				}
				m_LocalRVLDic = ParserResVersionList(mCurWWW.assetBundle.mainAsset as TextAsset, ref m_ServerVersion);
				mCurWWW.assetBundle.Unload(false);
				EndMove();
				mCurWWW.Dispose();
			}
			else
			{
				mCurWWW.assetBundle.Unload(false);
				EndMove();
				mCurWWW.Dispose();
			}
			

        }
    }

    /// <summary>
    /// Callback of the version-too-old alert; it only drops the alert reference.
    /// </summary>
    void ApplicationQuit()
    {
        alertView = null;
    }

    /// <summary>
    /// Installs the API.
    /// </summary>
    /// <param name="url">URL.</param>
    public static void InstallAPK(string url)
    {
        PlatformSdkManager.Instance.InstallAPK(url);

    }
    /// <summary>
    /// Downs the load API.
    /// </summary>
    /// <returns>The load API.</returns>
    /// <param name="url">URL.</param>
    public IEnumerator DownLoadAPK(string url)
    {
        // Downloads the package, replaces any old copy on disk and calls InstallAPK only if the
        // write succeeded; the panel is torn down on every path that reaches the end.
        string assetLocalPath = Application.persistentDataPath + "/launch.apk";
        if (loadView == null) { loadView = new UpdatePanel(); }
        loadView.InitView(true, "Downloading installation pack, please wait…", string.Empty);
        apkWWW =  new WWW(url);
        yield return apkWWW;
        bool downloaded = false;

        if (apkWWW.isDone)
        {
            if (string.IsNullOrEmpty(apkWWW.error))
            {
                FileInfo info = new FileInfo(assetLocalPath);
                if (info.Exists)
                {
                    DeleteAsset(assetLocalPath);
                }
                try
                {
                    if (!info.Exists)
                    {
                        Directory.CreateDirectory(info.DirectoryName);
                    }
                    File.WriteAllBytes(assetLocalPath, apkWWW.bytes);
                    downloaded = true;
                }
                catch (Exception exception)
                {
                    Debuger.LogError(exception.ToString());
                }
            }
            else
            {
                Debug.LogError(apkWWW.error);
            }
        }
		// apkWWW goes back to null so that Update returns to showing bundle progress.
		apkWWW.Dispose();
		apkWWW = null;
		loadView.Destory();
		loadView = null;
        if (downloaded)
        {
            InstallAPK(assetLocalPath);
        }
    }

    /// <summary>
    /// Checks the updater.
    /// </summary>
    public void CheckUpdater()
    {
		// Clears the dispose flag, shows the panel unless in background mode, and starts the
		// version check; it returns early with only a log if UpdateServerPath has not set the
		// server root.
		m_Dispose = false;
        if (!m_UpdateResByGame)
        {
            if (loadView == null) { loadView = new UpdatePanel(); }
            loadView.InitView(false, "Checking for updates,please wait…", string.Empty);
        }

        if (m_ServerResRootPath == null)
        {
            Debuger.LogError("Resources Server Url is null...");
            return;
        }
        m_UpdatedSize = 0;
        m_CurrentUpdateSize = 0;
        m_UpdatedResNumber = 0;
        m_UpdateTotalNumber = 0;
        StartCoroutine(OnUpdateVersionRes());
    }
    /// <summary>
    /// Starts the update.
    /// </summary>
    public void StartUpdate()
    {
        // Off a local area network the user is asked first, with the size from CountUpdateRes;
        // Confirm starts the downloads and Cancel quits the app.
        if (Application.internetReachability != NetworkReachability.ReachableViaLocalAreaNetwork)
        {
            if (alertView == null)
            {
                alertView = new AlertPanel();


            }
            alertView.show(string.Format("You're currently under non-WiFi status, confirm to update [00b41e]{0}KB[-] resource?", CountUpdateRes()), "Confirm", "Cancel", delegate
            {
				m_FailCountDic = new Dictionary<string,int>();
				StartCoroutine(UpdateNewRes(m_UpdateResList));
                alertView.Destory();
                alertView = null;
            }, delegate
            {
                Application.Quit();
            });   
        }
        else
        {
			m_FailCountDic = new Dictionary<string,int>();
            StartCoroutine(UpdateNewRes(m_UpdateResList));
        }

    }
    //计算更新资源大小
    private string CountUpdateRes()
    {
        // Sums the queued sizes and divides by m_KBSize, e.g. 1024000 bytes gives 500.
        int count = 0;
        for (int i = 0; i < m_UpdateResList.Count; i++)
        {
            count += m_UpdateResList[i].Size ;
        }
        return (count / m_KBSize).ToString("f0");

    }


    /// <summary>
    /// Records a bundle as cached and upserts it by ID. Outside background mode the list is saved
    /// every tenth call; in background mode GameSetting.ResVersionDic is rebuilt from the whole
    /// list instead, and nothing is saved here.
    /// </summary>
    void UpdateLocalRVL(VersionAssetData data)
    {
        if( m_LocalRVLDic == null)
            m_LocalRVLDic = new Dictionary<string, VersionAssetData>();

        data.InCache = 1;
        var id = data.ID;

        if (m_LocalRVLDic.ContainsKey(id)){
            m_LocalRVLDic[id] = data;
        }
        else {

            m_LocalRVLDic.Add(id,data);
        }
        if (!UpdateResByGame)
        {
            resCount++;
            if (resCount % 10 == 0)
            {
                WriteLocalRVL();
            }
        }
        else
        {
            GameSetting.ResVersionDic.Clear();
			foreach (var item in m_LocalRVLDic.Values)
			{
				if (GameSetting.ResVersionDic.ContainsKey(item.ID))
				{
					GameSetting.ResVersionDic[item.ID] = item;
				}
				else
				{
					GameSetting.ResVersionDic.Add(item.ID, item);
				}
			}
        }
    }
    /// <summary>
    /// Writes the local RVL.
    /// </summary>
    void WriteLocalRVL()
    {
		// Serializes the cached list to ResVersion.xml with the cached version and one element per
		// asset, and rebuilds GameSetting.ResVersionDic from the same entries. Nothing happens
		// after DisposeUpdate or when no list is loaded.
		if (m_Dispose)
		{
			return;
		}
        if (m_LocalRVLDic != null)
        {
            XmlDocument doc = new XmlDocument();

            doc.CreateXmlDeclaration("1.0", "utf-8", "yes");
            XmlElement root = doc.CreateElement("VersionAssets");
            root.SetAttribute("Version", m_LocalVersion);
            GameSetting.ResVersionDic.Clear();
            foreach (VersionAssetData data in m_LocalRVLDic.Values)
            {
                XmlElement element = doc.CreateElement("VersionAsset");
                element.SetAttribute("ID", data.ID);
                element.SetAttribute("Md5", data.Md5);
                element.SetAttribute("Size", data.Size.ToString());
                element.SetAttribute("InCache", data.InCache.ToString());
                root.AppendChild(element);

                if (GameSetting.ResVersionDic.ContainsKey(data.ID))
                {
                    GameSetting.ResVersionDic[data.ID] = data;
                }
                else
                {
                    GameSetting.ResVersionDic.Add(data.ID, data);
                }
            }
            doc.AppendChild(root);
            FileInfo info = new FileInfo(m_LocalResRootPath + RVL);
            if (!info.Exists)
            {
                Directory.CreateDirectory(info.DirectoryName);
            }
            // Save overwrites the whole file each time.
            doc.Save(m_LocalResRootPath + RVL);
        }
    }
    /// <summary>
    /// update ResVersion from asset server.
    /// </summary>
    /// <returns></returns>
    IEnumerator OnUpdateVersionRes()
    {
        // Fails fast without a network, loads the cached list, fetches the server list and stops
        // with an alert if the cached version is older. Otherwise it diffs the lists and either
        // ends at once when nothing is queued or calls StartUpdate.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            if (alertView == null)
            {
                alertView = new AlertPanel();
            }
            alertView.show("Update failed, please check the network.", "Confirm", delegate
            {
                Application.Quit();
            });
            yield break;
        }
        if (m_LocalRVLDic == null)
        {
            yield return this.StartCoroutine(ParserLocalRVL());
        }
        isUpdate = true;
        UpdateTime = Time.realtimeSinceStartup;
        // The tick count makes each request URL unique, so a cached reply is not reused.
        string versionPath = m_ServerResRootPath +  GetResVersionPath() + ".asset?" + DateTime.Now.Ticks;
        WWW mCurWWW = new WWW(versionPath);
        yield return mCurWWW;
        isUpdate = false;

        // Drops the timeout alert if Update showed one while the request was pending.
        if (alertView != null)
        {
            alertView.Destory();
            alertView = null;
        }
        if (mCurWWW.isDone)
        {
            if (string.IsNullOrEmpty(mCurWWW.error))
            {
				m_ServerRVLDic = ParserResVersionList(mCurWWW.assetBundle.mainAsset as TextAsset, ref m_ServerVersion);
				mCurWWW.assetBundle.Unload(false);
            }
            else
            {
                if (alertView == null)
                {
                    alertView = new AlertPanel();

                }
                alertView.show("Update failed, please check the network..", "Confirm", delegate
                {
                    Application.Quit();
                });
                yield break;
            }
        }
        mCurWWW.Dispose();
        // Any cached version older than the server's, including an empty one, stops here and asks
        // for a reinstall, so only equal or newer cached versions go on to the bundle diff.
        if (CompareVersion(m_LocalVersion, m_ServerVersion))
        {
            if (alertView == null)
            {
                alertView = new AlertPanel();

            }
            alertView.show("Your version is too old, please install again", "Confirm", new AlertPanel.AlertEvent(ApplicationQuit));
            yield break;
        } 
        yield return this.StartCoroutine(CompareWithRVL());
        if(m_UpdateResList == null || m_UpdateResList.Count  <= 0)
        {
            EndUpdate();
            yield break;
        }
        StartUpdate();

    }


    /// <summary>
    /// Saves the list before RemoveUpdater because RemoveUpdater nulls m_LocalRVLDic; the
    /// completion callback fires once and is then cleared.
    /// </summary>
    private void EndUpdate()
    {
		m_LocalVersion = m_ServerVersion;
        WriteLocalRVL();
        RemoveUpdater();
        

        if (updateComplete != null)
        {
            updateComplete();
            updateComplete = null;
        }
		m_IsMovingRes = false;
    }


    public void InitView()
    {
        if (loadView == null) { loadView = new UpdatePanel(); }
        loadView.InitView(false, "Checking for updates,please wait…", string.Empty);
    }

    public void DestroyView()
    {
        if (loadView != null)
        {
            loadView.Destory();
            loadView = null;
        }
    }

    /// <summary>
    /// Follows the same order as EndUpdate but fires moveComplete.
    /// </summary>
    private void EndMove()
    {
        m_LocalVersion = m_ServerVersion;
        WriteLocalRVL();
        RemoveUpdater();


        if (moveComplete != null)
        {
            moveComplete();
            moveComplete = null;
        }

        m_IsMovingRes = false;
    }

    /// <summary>
    /// Queues each server entry that is missing from the cached list or has a different MD5, adding
    /// its size to the total. Cached entries missing from the server list are then deleted, except
    /// while the alternate list is in use.
    /// </summary>
    IEnumerator CompareWithRVL()
    {
        m_UpdateResList = new List<VersionAssetData>();
		foreach (string key in m_ServerRVLDic.Keys)
		{
			if (m_LocalRVLDic != null && m_LocalRVLDic.ContainsKey(key))
			{
				if (m_LocalRVLDic[key].Md5 != m_ServerRVLDic[key].Md5)
				{
					m_UpdateResList.Add(m_ServerRVLDic[key]);
					m_CurrentUpdateSize += m_ServerRVLDic[key].Size;
				}
			}
			else
			{
				m_UpdateResList.Add(m_ServerRVLDic[key]);
				m_CurrentUpdateSize += m_ServerRVLDic[key].Size;
			}
		}
	
        m_UpdateTotalNumber = m_UpdateResList.Count;
        //update progress event
        if (updateProgress != null)
        {
            updateProgress();
        }
       
        if (m_LocalRVLDic != null)
        {
            var deleteList = new List<string>();
            foreach (string key in m_LocalRVLDic.Keys)
            {
                if (!m_ServerRVLDic.ContainsKey(key) && !UsesResVersion2())
                {
                    deleteList.Add(key);
                }
            }

            // Deletion runs as a separate coroutine and is not awaited.
            StartCoroutine(DeleteLowVersionRes(deleteList));
        }
        yield break;
    }

    /// <summary>
    /// Removes each listed file and its entry from the cached list.
    /// </summary>
    IEnumerator DeleteLowVersionRes(List<string> list)
    {
       
        if (list != null && list.Count > 0)
        {
            foreach (string key in list)
            {
                string assetLocalPath = GetAssetLocalPath(m_LocalRVLDic[key].ID);
                DeleteAsset(assetLocalPath);
                m_LocalRVLDic.Remove(key);
            }
        }
        yield return null;
    }

    /// <summary>
    /// Reads the cached XML through a file URL; a missing file leaves m_LocalRVLDic null and
    /// m_LocalVersion unchanged.
    /// </summary>
    IEnumerator ParserLocalRVL()
    {
        string versionPath = GetAssetLocalPath(RVL);
        if (!File.Exists(versionPath))
        {
            yield break;
        }
        WWW mCurWWW = new WWW("file:///" + versionPath);
        yield return mCurWWW;
        if (mCurWWW.isDone)
        {
            if (string.IsNullOrEmpty(mCurWWW.error))
            {

                m_LocalRVLDic = ParserResVersionList(mCurWWW.text, ref m_LocalVersion);

            }
            else
            {
                Debuger.LogError(mCurWWW.error);
            }
        }
        mCurWWW.Dispose();
    }
	//editor asbundle data
	Dictionary<string, VersionAssetData> ParserResVersionList(TextAsset txt, ref string version)
	{
		// Deserializes the bundled binary list through VersionAssetBinder and copies out its
		// version; for a duplicate ID the first entry is kept.
		MemoryStream rvlStream = new MemoryStream(txt.bytes);
		BinaryFormatter bFormatter = new BinaryFormatter();
		bFormatter.Binder = new VersionAssetBinder();
		VersionAssetLoader rvl = bFormatter.Deserialize(rvlStream) as VersionAssetLoader;
		version = rvl.Version;
		Dictionary<string, VersionAssetData> dic = new Dictionary<string, VersionAssetData>();
		for (int i = 0; i < rvl.VersionAsset.Length; i++)
		{
			var key = rvl.VersionAsset[i].ID;
			if (!dic.ContainsKey(key))
			{
				dic.Add(key, rvl.VersionAsset[i]);
			}
		}
		return dic;
	}

	/// <summary>
	/// Limits deserialization of the version list to the version data types.
	/// </summary>
	private sealed class VersionAssetBinder : SerializationBinder
	{
		/// <summary>
		/// Resolves type names in the assembly that holds VersionAssetLoader. Names not found there
		/// resolve only to primitive or string system types, and any other name throws
		/// SerializationException, failing the whole read.
		/// </summary>
		public override Type BindToType(string assemblyName, string typeName)
		{
			Type type = typeof(VersionAssetLoader).Assembly.GetType(typeName);
			if (type == null)
			{
				Type systemType = Type.GetType(typeName);
				if (systemType != null && (systemType.IsPrimitive || systemType == typeof(string)))
				{
					type = systemType;
				}
			}
			if (type == null)
			{
				throw new SerializationException("Unexpected type in version list: " + typeName);
			}
			return type;
		}
	}

    /// <summary>
    /// Parsers the res version list.
    /// </summary>
    /// <returns>The res version list.</returns>
    /// <param name="xml">Xml text.</param>
    Dictionary<string, VersionAssetData> ParserResVersionList(string xml, ref string version)
    {
        // Parses the cached XML: the root's Version attribute sets the version, and each
        // VersionAsset child becomes an entry. A missing InCache reads as 0, a missing or
        // non-numeric Size makes Convert.ToInt32 throw, and duplicate IDs keep the first entry.
        XmlDocument doc = new XmlDocument();
        // With no resolver, external entities and DTDs are not fetched.
        doc.XmlResolver = null;
        doc.LoadXml(xml);

        Dictionary<string, VersionAssetData> dic = new Dictionary<string, VersionAssetData>();
        XmlNode rootNode = doc.SelectSingleNode("VersionAssets");
        XmlElement rootELe = rootNode as XmlElement;
        if (rootELe != null)
        {
			version = rootELe.GetAttribute ("Version");
        }
        foreach (XmlNode node in rootNode.ChildNodes)
        {
            XmlElement ele = node as XmlElement;
            if (ele != null && ele.Name == "VersionAsset")
            {
                VersionAssetData item = new VersionAssetData();
                item.ID = ele.GetAttribute("ID");
                item.Md5 = ele.GetAttribute("Md5");
                item.Size = Convert.ToInt32(ele.GetAttribute("Size"));
				item.InCache = Convert.ToInt32(!ele.HasAttribute("InCache")? "0" : ele.GetAttribute("InCache"));


                var key = item.ID;
                if (!dic.ContainsKey(key))
                {
                    dic.Add(key, item);
                }

            }
        }
        return dic;
    }

    /// <summary>
    /// Starts at most MaxLoad downloads, taking each off m_UpdateResList; later items start only as
    /// earlier downloads finish. Moving uses 20 slots, a foreground update 5 and a background
    /// update 1.
    /// </summary>
    IEnumerator UpdateNewRes(List<VersionAssetData> list)
    {
        
        if (list != null && list.Count > 0)
        {
            if (!m_UpdateResByGame)
            {
                if (loadView == null) { loadView = new UpdatePanel(); }
                if (m_IsMovingRes)
                {
                    loadView.InitView(true, "Extracting resources, please wait…", string.Empty);
                }
                else
                {
                    loadView.InitView(true, "Updating resources, please wait…", string.Empty);
                }

                loadView.InitVersion(m_LocalVersion, m_ServerVersion);
            }

            if (m_IsMovingRes)
            {
                MaxLoad = 20;
            }
            else
            {
                MaxLoad = !m_UpdateResByGame ? 5 : 1;
            }
			for (int i = 0; i < list.Count; i++ )
			{
				if (i < MaxLoad)
				{
					VersionAssetData assetData = list[i];
                    m_UpdateResList.Remove(assetData);
					StartCoroutine(DownloadAssetBundle(assetData));
                    
				}
				else
				{
					break;
				}
			} 
        }
        yield return new WaitForSeconds(0.1f);
    }
	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="UpdateManager"/> is move res.
	/// </summary>
	/// <value><c>true</c> if is move res; otherwise, <c>false</c>.</value>
	public bool IsMoveRes
	{
		get
		{
			return m_IsMovingRes;
		}
		set
		{
			m_IsMovingRes = value;
		}
	}
    /// <summary>
    /// Fetches one bundle and checks its MD5; a good one is written and counted, and the next
    /// queued item starts. A failed fetch or a mismatch puts the item back at the end of the queue
    /// and starts the front one; on the third failure for an ID an alert offers only quitting.
    /// </summary>
    public IEnumerator DownloadAssetBundle(VersionAssetData assetData)
    {
        int count = 0;
        m_FailCountDic.TryGetValue(assetData.ID, out count);
		// Adding the MD5 and the failure count gives each retry a new URL; e.g. the count is 1
		// after one failure.
		string serverFile =  GetAssetServerPath(assetData.ID) + "?" + assetData.Md5 + count;
        WWW mCurWWW = new WWW(serverFile);
        yield return mCurWWW;
        if (mCurWWW.isDone)
        {
			// After DisposeUpdate the result is dropped and no further download starts.
			if (m_Dispose)
			{
				mCurWWW.Dispose();
				yield break;
			}
            if (string.IsNullOrEmpty(mCurWWW.error))
            {
                if (CheckDataValid(assetData, mCurWWW.bytes))
                {
                    WriteAssetOnLocal(assetData, mCurWWW.bytes);
                }
                else
                {
                    count++;
                    m_FailCountDic[assetData.ID] = count;
                    if (count < 3)
                    {
                        m_UpdateResList.Add(assetData);
                        if (m_UpdateResList != null && m_UpdateResList.Count > 0 && !m_Dispose)
                        {
                            VersionAssetData dat = m_UpdateResList[0];
							StartCoroutine(DownloadAssetBundle(dat));
                            m_UpdateResList.RemoveAt(0);
                        }
                        mCurWWW.Dispose();
                        yield break;
                    }
                }
            }
            else
            {
                count++;
                m_FailCountDic[assetData.ID] = count;
                if (count < 3)
                {
                    m_UpdateResList.Add(assetData);
                    if (m_UpdateResList != null && m_UpdateResList.Count > 0 && !m_Dispose)
                    {
                        VersionAssetData dat = m_UpdateResList[0];
						StartCoroutine(DownloadAssetBundle(dat));
                        m_UpdateResList.RemoveAt(0);
                    }
                    mCurWWW.Dispose();
                    yield break;
                }
            }
            // Reached only when the count hit three; the alert starts no other download, so the
            // chain for this slot stops.
            if (count >= 3)
            {
                if (alertView == null)
                {
                    alertView = new AlertPanel();
                }
                alertView.show("Update failed, please check the network..", "Confirm", delegate
                {
                    Application.Quit();
                });
                mCurWWW.Dispose();
                yield break;
            }
            // The count rises after any verified download, whether or not WriteAssetOnLocal
            // managed to write the file.
            m_UpdatedResNumber++;
            m_UpdatedSize += assetData.Size;

            if (updateProgress != null)
            {
                updateProgress();
            }
            if (m_UpdateResList != null && m_UpdateResList.Count > 0 && !m_Dispose)
            {
                VersionAssetData data = m_UpdateResList[0];
				StartCoroutine(DownloadAssetBundle(data));
                m_UpdateResList.RemoveAt(0);
            }
        }
		mCurWWW.Dispose();
    }

    /// <summary>
    /// Writes the local file.
    /// </summary>
    /// <param name="assetData">Asset data.</param>
    /// <param name="bytes">Bytes.</param>
    void WriteAssetOnLocal(VersionAssetData assetData, byte[] bytes)
    {
		// Replaces the file and marks the entry cached only when the write succeeds. IO errors are
		// logged and leave the entry as it was, and nothing happens after DisposeUpdate.
		if (m_Dispose)
		{
			return;
		}
        string assetLocalPath = GetAssetLocalPath(assetData.ID);
        FileInfo info = new FileInfo(assetLocalPath);
        if (info.Exists)
        {
            DeleteAsset(assetLocalPath);
        }
        try
        {
            if (!info.Exists)
            {
                Directory.CreateDirectory(info.DirectoryName);
            }
            File.WriteAllBytes(assetLocalPath, bytes);
            UpdateLocalRVL(assetData);
        }
        catch (Exception exception)
        {
            Debuger.LogError(exception.ToString());
        }
    }
    
    /// <summary>
    /// Gets the asset local path.
    /// </summary>
    /// <returns>The asset local path.</returns>
    /// <param name="path">Path.</param>
    private string GetAssetLocalPath(string path)
    {
        // Joins the cache root and the relative asset path.
        string str = m_LocalResRootPath + path;
        str.Replace(" ", string.Empty);
        return str;
    }

    /// <summary>
    /// While moving, paths point into the built-in folder instead of the server.
    /// </summary>
    private string GetAssetServerPath(string path)
    {
        string str = m_ServerResRootPath + path;
        if (m_IsMovingRes)
        {
            str = m_StreamResRootPath + path;
        }
        str.Replace(" ", string.Empty);
        return str;
    }

    /// <summary>
    /// Deletes the asset.
    /// </summary>
    /// <param name="path">Path.</param>
    public void DeleteAsset(string path)
    {
        // Missing files are ignored, and delete errors are only logged.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            Debuger.LogError(exception.ToString());
        }

    }

    /// <summary>
    /// Resets counters and flags and drops all lists, so the next check reloads the cached list
    /// from disk; it then frees unused assets and runs a garbage collection.
    /// </summary>
    private void RemoveUpdater()
    {
        isUpdate = false;
        updateProgress = null;
        m_CurrentUpdateSize = 0;
        m_UpdatedSize = 0;
        m_UpdateResByGame = false;

        m_UpdateTotalNumber = 0;
        m_UpdatedResNumber = 0;
        if (m_LocalRVLDic != null)
        {
            m_LocalRVLDic.Clear();
            m_LocalRVLDic = null;
        }
        if (m_UpdateResList != null)
        {
            m_UpdateResList.Clear();
            m_UpdateResList = null;
        }
        if (m_ServerRVLDic != null)
        {
            m_ServerRVLDic.Clear();
            m_ServerRVLDic = null;
        }
        Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }

    /// <summary>
    /// A background run still in progress saves the list before the app quits.
    /// </summary>
    void OnApplicationQuit()
    {
        if (m_UpdateResByGame)
        {
            EndUpdate();
        }
    }
}
