// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest, UnityWebRequestMultimedia, DownloadHandler,
// DownloadHandlerAudioClip): requests are real. http(s) goes through HttpClient and file:// reads the file, on
// the thread pool; the operation completes on the frame loop (through its SynchronizationContext), as Unity's
// completes on the main thread. Failures give Unity's results and error texts.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Every request inherits HttpClient's default 100-second timeout, and expiry ends as a
        /// ConnectionError. Unity's timeout defaults to 0, which means no timeout.
        /// </summary>
        static readonly HttpClient s_Client = new HttpClient();

        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Operation;
        bool m_Disposed;

        internal UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; }
        public string method { get; }
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>Starts the request; the operation is done, on the frame loop, once the answer is in.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be reused");
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            m_Operation = new UnityWebRequestAsyncOperation(this);
            m_Cancel = new CancellationTokenSource();
            SynchronizationContext mainThread = FrameLoop.MainThreadSynchronizationContext;
            string requestUrl = url, requestMethod = method;
            var token = m_Cancel.Token;
            Task.Run(async () =>
            {
                var answer = await Fetch(requestUrl, requestMethod, token);
                mainThread.Post(_ => Finish(answer), null);
            });
            return m_Operation;
        }

        struct Answer
        {
            public Result Result;
            public string Error;
            public byte[] Data;
        }

        static async Task<Answer> Fetch(string url, string method, CancellationToken token)
        {
            try
            {
                if (url != null && url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    string path = LocalPath(url);
                    if (path == null) return new Answer { Result = Result.ConnectionError, Error = "Cannot connect to destination host" };
                    return new Answer { Result = Result.Success, Data = await File.ReadAllBytesAsync(path, token) };
                }
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                using var response = await s_Client.SendAsync(request, token);
                var data = await response.Content.ReadAsByteArrayAsync(token);
                int code = (int)response.StatusCode;
                return code >= 400
                    ? new Answer { Result = Result.ProtocolError, Data = data, Error = $"HTTP/1.1 {code} {response.ReasonPhrase}" }
                    : new Answer { Result = Result.Success, Data = data };
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return new Answer { Result = Result.ConnectionError, Error = "Request aborted" };
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UriFormatException || e is InvalidOperationException
                                      || e is UnauthorizedAccessException || e is NotSupportedException || e is TaskCanceledException)
            {
                return new Answer { Result = Result.ConnectionError, Error = "Cannot connect to destination host" };
            }
        }

        /// <summary>The file a file:// URL names ("file://" + a path, or an escaped URI).</summary>
        static string LocalPath(string url)
        {
            string raw = url.Substring("file://".Length);
            if (File.Exists(raw)) return raw;
            string unescaped = Uri.UnescapeDataString(raw);
            if (File.Exists(unescaped)) return unescaped;
            if (unescaped.Length > 3 && unescaped[0] == '/' && unescaped[2] == ':' && File.Exists(unescaped.Substring(1))) return unescaped.Substring(1);
            return null;
        }

        void Finish(Answer answer)
        {
            if (m_Disposed) { m_Operation.Complete(); return; }
            result = answer.Result;
            error = answer.Error;
            if (answer.Data != null && downloadHandler != null)
            {
                string failure = downloadHandler.Receive(answer.Data);
                if (failure != null && result == Result.Success)
                {
                    result = Result.DataProcessingError;
                    error = failure;
                }
            }
            m_Operation.Complete();
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            if (m_Operation != null && !m_Operation.isDone) m_Cancel?.Cancel();
        }

        /// <summary>Form-URL encoding as Unity's: UTF-8, spaces as '+', other reserved characters as %xx.</summary>
        public static string EscapeURL(string s)
        {
            if (s == null) return null;
            return s.Length == 0 ? "" : System.Web.HttpUtility.UrlEncode(s, Encoding.UTF8);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType));
    }

    public abstract class DownloadHandler
    {
        /// <summary>Takes the downloaded bytes (on the main thread); gives an error text when they cannot be used.</summary>
        internal string Receive(byte[] bytes) => Process(bytes);
        protected abstract string Process(byte[] bytes);
    }

    /// <summary>Decodes the download into an AudioClip: WAV (PCM 8/16/24/32-bit or 32-bit float) is read; other formats need a decoder that is not here.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string m_Uri;
        readonly AudioType m_Type;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Uri = url; m_Type = audioType; }

        public AudioClip audioClip { get; private set; }

        /// <summary>
        /// A handler that is not a DownloadHandlerAudioClip gives null here, unlike Unity, which
        /// throws.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www)
            => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        protected override string Process(byte[] bytes)
        {
            if (m_Type != AudioType.WAV && m_Type != AudioType.UNKNOWN)
                return $"Error: Cannot create FMOD::Sound instance for clip \"{m_Uri}\" (FMOD error: Unsupported file or audio format. )";
            audioClip = WavReader.Read(bytes, Path.GetFileNameWithoutExtension(m_Uri));
            return audioClip == null ? $"Error: Cannot create FMOD::Sound instance for clip \"{m_Uri}\" (FMOD error: Unsupported file or audio format. )" : null;
        }
    }

    /// <summary>Reads RIFF WAVE data into an AudioClip.</summary>
    static class WavReader
    {
        public static AudioClip Read(byte[] d, string name)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            int pos = 12;
            while (pos + 8 <= d.Length)
            {
                string id = Encoding.ASCII.GetString(d, pos, 4);
                int size = BitConverter.ToInt32(d, pos + 4);
                int body = pos + 8;
                if (size < 0) return null;
                if (id == "fmt " && size >= 16 && body + 16 <= d.Length)
                {
                    format = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(d, body + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || bits <= 0) return null;
                    int bytesPerSample = bits / 8;
                    int available = Math.Min(size, d.Length - body);
                    int count = available / bytesPerSample;
                    int frames = count / channels;
                    if (frames <= 0) return null;
                    var samples = new float[frames * channels];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        int o = body + i * bytesPerSample;
                        samples[i] = (format, bits) switch
                        {
                            (1, 8) => (d[o] - 128) / 128f,
                            (1, 16) => BitConverter.ToInt16(d, o) / 32768f,
                            (1, 24) => ((d[o] | (d[o + 1] << 8) | ((sbyte)d[o + 2] << 16))) / 8388608f,
                            (1, 32) => BitConverter.ToInt32(d, o) / 2147483648f,
                            (3, 32) => BitConverter.ToSingle(d, o),
                            _ => float.NaN
                        };
                        if (float.IsNaN(samples[i])) return null;
                    }
                    var clip = AudioClip.Create(name, frames, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            return null;
        }
    }
}
