// Stand-in for the Unity engine: WWW loads http:// URLs over HTTP and file: URLs from disk, in the background.
// A bundle file's bytes are the bytes of its main TextAsset.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private volatile bool done;
        private AssetBundle bundle;

        public WWW(string url)
        {
            Task.Run(() => Load(url));
        }

        public bool isDone { get { return done; } }
        public float progress { get; private set; }
        public string error { get; private set; }
        public byte[] bytes { get; private set; }

        /// <summary>
        /// The bytes as text; a byte order mark is dropped, as Unity does.
        /// </summary>
        public string text
        {
            get { return bytes == null ? null : new StreamReader(new MemoryStream(bytes)).ReadToEnd(); }
        }

        public AssetBundle assetBundle
        {
            // Unity parses the file as an asset bundle; this stub wraps the raw bytes as the main
            // asset and never checks their format.
            get { return bundle ?? (bundle = new AssetBundle(new TextAsset(bytes))); }
        }

        public void Dispose()
        {
            cancel.Cancel();
        }

        private async Task Load(string url)
        {
            try
            {
                if (url.StartsWith("file:"))
                {
                    bytes = File.ReadAllBytes(GetFilePath(url));
                }
                else
                {
                    using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            error = (int)response.StatusCode + " " + response.ReasonPhrase;
                            return;
                        }
                        long length = response.Content.Headers.ContentLength ?? 0;
                        Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                        MemoryStream data = new MemoryStream();
                        byte[] buffer = new byte[16384];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, cancel.Token)) > 0)
                        {
                            data.Write(buffer, 0, read);
                            if (length > 0)
                            {
                                progress = (float)data.Length / length;
                            }
                        }
                        bytes = data.ToArray();
                    }
                }
                progress = 1;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            finally
            {
                done = true;
            }
        }

        /// <summary>
        /// The path of a file: URL, with any number of slashes before it and without its query.
        /// </summary>
        private static string GetFilePath(string url)
        {
            string path = url.Substring("file:".Length);
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                path = path.Substring(0, query);
            }
            return "/" + path.TrimStart('/');
        }
    }

    public class AssetBundle : Object
    {
        internal AssetBundle(Object mainAsset)
        {
            this.mainAsset = mainAsset;
        }

        public Object mainAsset { get; private set; }

        /// <summary>
        /// The stand-in holds nothing beside the main asset that it could release.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; private set; }
    }
}
