/*
 * Runs the updater from the console rather than a Unity player. It points Application's paths at
 * the source tree and sets the moveComplete callback before PrepareResource, so that the callback
 * can register the update events and start CheckUpdater. It then pumps Engine frames until the
 * finish callback sets the flag. Exit code 0 means complete, 1 means not complete, and 2 means
 * wrong usage.
 */
using UnityEngine;
using System;
using System.IO;
using System.Runtime.CompilerServices;
/// <summary>
/// Launches the game's updater against an asset server: records the built-in resource list,
/// then checks for and downloads the changed bundles, answering alerts from the console.
/// Usage: dotnet run --project example -- http://127.0.0.1:8000
/// </summary>
public class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: dotnet run --project example -- ServerPath");
            return 2;
        }
        // SourcePath gives this file's compile-time path, such as root/example/Program.cs; two
        // GetDirectoryName calls strip the file name and the example folder, leaving root.
        string root = Path.GetDirectoryName(Path.GetDirectoryName(SourcePath()));
        Application.dataPath = root + "/src/Assets";
        Application.persistentDataPath = root + "/example/data";
        Application.temporaryCachePath = root + "/example/data";

        UpdateManager manager = new GameObject("UpdateManager").AddComponent<UpdateManager>();
        manager.ServerPath = args[0];
        manager.UpdateServerPath();
        bool complete = false;
        manager.moveComplete = delegate
        {
            manager.InitUpdateEvent(delegate
            {
                complete = true;
            }, delegate
            {
                Console.WriteLine("updateProgress: CurrentUpdateSize {0:F6} MB, UpdatedSize {1:F6} MB", manager.CurrentUpdateSize, manager.UpdatedSize);
            });
            manager.CheckUpdater();
        };
        manager.PrepareResource();
        // The loop stops when the update completes, when Application.Quit has run, or when console
        // input ends.
        while (!complete && Engine.Frame())
        {
            if (AlertPanel.Shown.Count > 0)
            {
                string caption = Console.ReadLine();
                if (caption == null)
                {
                    break;
                }
                // Only the newest alert gets the typed caption; a caption matching neither button
                // leaves it shown, so the next frame reads another line.
                AlertPanel.Shown[AlertPanel.Shown.Count - 1].Click(caption.Trim());
            }
        }
        string cache = manager.GetBasePath(UpdateManager.AssetSource.Cache);
        Console.WriteLine(complete ? "Update complete." : "Update not complete.");
        Console.WriteLine("Cache " + cache + ":");
        // A missing cache folder lists nothing instead of throwing.
        foreach (string file in Directory.Exists(cache) ? Directory.GetFiles(cache) : new string[0])
        {
            Console.WriteLine("  {0} ({1} bytes)", Path.GetFileName(file), new FileInfo(file).Length);
        }
        return complete ? 0 : 1;
    }

    private static string SourcePath([CallerFilePath] string path = "")
    {
        return path;
    }
}
