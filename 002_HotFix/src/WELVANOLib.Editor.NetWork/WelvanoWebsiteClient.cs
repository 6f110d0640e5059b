/*
 * Every public request method follows the same path. The caller's thread packs the arguments.
 * Async runs Call on a new thread, and the result comes back as a closure in _callbacks for Update
 * to run. Call builds each address from Site and sends the stored token once sign-in has set it.
 * It then reads the site's own code and message out of a JSON body. The token, userProfile and
 * gotDataSubmitInfo are shared between the worker threads and the main thread. So a caller sees a
 * result, or any change to userProfile, only after the next Update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using WELVANO.Core;
using eWebSite = WELVANO.Core.Localization.eWebSite;

namespace WELVANOLib.Editor.NetWork
{
    /// <summary>
    /// The client of the data website: sign-in, the user's profile and balances, projects and
    /// uploads. Requests run on a worker thread; every callback runs on the main thread, in Update().
    /// The environment variable DATA_WEBSITE, when set, replaces the site's address.
    /// </summary>
    public static class WelvanoWebsiteClient
    {
        /// <summary>
        /// Filled from the profile reply in LoginWithCredentials. IconImage stays null until
        /// MainUserIcon has loaded IconUrl, and GotUserBalance overwrites Balance.
        /// </summary>
        public class UserProfile
        {
            public class GotDataInfo
            {
                public int dataType;
                public int selectedProjectId = -1;
            }

            public string Name;
            public int UserId;
            public int Balance;
            public Texture2D IconImage;
            internal string IconUrl;
        }

        /// <summary>
        /// Holds the current upload's progress as a fraction from 0 to 1. Call writes it on a
        /// worker thread and other code reads it, so it is volatile: each read sees the latest
        /// write without a lock.
        /// </summary>
        public class DataSubmitInfo
        {
            public volatile float lastPercent;

            public void Clear()
            {
                // Call never resets the value, so this is run before a new tracked upload.
                // Otherwise the bar starts from the last upload's end.
                lastPercent = 0f;
            }
        }

        /// <summary>The site's answer; Code 0 when no answer came.</summary>
        internal class Reply
        {
            /// <summary>
            /// The code comes from one of three places. It is the site's own "code" field for a
            /// JSON body, or Ok for any other body. It stays 0 when the request threw, which
            /// includes an HTTP error status, since GetResponse throws for one.
            /// </summary>
            public int Code;
            /// <summary>
            /// Starts empty so callers can log it without a null check. On failure it holds the
            /// exception's message.
            /// </summary>
            public string Msg = "";
            public JSONValue Json;
            public byte[] Raw;
            /// <summary>
            /// Json is null when the body was not JSON or no answer came, so this is read only
            /// after a JSON reply with Code Ok.
            /// </summary>
            public JSONValue Data => Json["data"];
        }

        /// <summary>
        /// Compared with the "code" field of the body, not with the HTTP status.
        /// </summary>
        internal const int Ok = 200;
        internal const int BalanceNoEnoughCode = 20801;

        /// <summary>
        /// Base addresses per region, with no trailing slash, so paths that start with '/' can be
        /// appended directly.
        /// </summary>
        static readonly Dictionary<eWebSite, string> Sites = new Dictionary<eWebSite, string>
        {
            { eWebSite.CN, "https://www.dataportal.example" },
            { eWebSite.US, "https://en.dataportal.example" },
            { eWebSite.JP, "https://jp.dataportal.example" },
        };

        /// <summary>
        /// Worker threads add to this queue and only Update empties it. The concurrent queue makes
        /// the hand-off work without a lock and keeps callbacks in the order their requests
        /// finished.
        /// </summary>
        static readonly ConcurrentQueue<Action> _callbacks = new ConcurrentQueue<Action>();
        /// <summary>
        /// Null means signed out. It is volatile because worker threads write and read it
        /// (LoginWithCredentials, Call) while the main thread reads IsLoggedIn and Logout clears
        /// it.
        /// </summary>
        static volatile string _token;

        public static bool Debug;
        public static bool? UploadScreen;
        public static bool RememberSession;
        public static string Username;
        public static string Password;
        public static string AuthCode;
        public static Texture2D LoginAuthImage;
        public static bool NeedAuthCode;
        public static UserProfile userProfile;
        /// <summary>
        /// A single shared instance: every tracked upload reports into it, so two uploads at once
        /// would overwrite each other's progress.
        /// </summary>
        public static readonly DataSubmitInfo gotDataSubmitInfo = new DataSubmitInfo();
        public static eWebSite WebSite = eWebSite.CN;

        /// <summary>
        /// Turns true as soon as the worker stores the token, before the profile request and before
        /// the caller's callback. It turns false again if the profile request fails.
        /// </summary>
        public static bool IsLoggedIn => _token != null;

        static string Site
        {
            // Read on every Call, so changing WebSite or the variable affects the very next
            // request. A value ending in '/' loses that slash, so "/api/user" joins with a single
            // slash.
            get
            {
                string site = Environment.GetEnvironmentVariable("DATA_WEBSITE");
                return string.IsNullOrEmpty(site) ? Sites[WebSite] : site.TrimEnd('/');
            }
        }

        public static void Log(string message)
        {
            UnityEngine.Debug.Log("[Website] " + message);
        }

        /// <summary>Runs the callbacks of the requests that have landed.</summary>
        public static void Update()
        {
            // Drains until the queue is empty, including callbacks that land during the drain. A
            // callback that throws ends this call and leaves the rest for the next Update.
            Action callback;
            while (_callbacks.TryDequeue(out callback))
                callback();
        }

        public static bool MyRemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when the TLS checks reported no policy error at all. The
            // signature fits RemoteCertificateValidationCallback.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static void Logout()
        {
            // Works locally only: no request goes to the site, and from here on Call sends no
            // Token header.
            _token = null;
            userProfile = null;
        }

        /// <summary>
        /// Signs in, then fetches the profile. A refused sign-in tells whether the site now wants a
        /// captcha code (NeedAuthCode).
        /// </summary>
        public static void LoginWithCredentials(string user, string pwd, string code, bool remember, Action<int, string> callback)
        {
            // Serialized on the caller's thread before the worker starts. The property names
            // become the JSON keys, and a null code is written as JSON null.
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { username = user, password = pwd, authcode = code, remember });
            Async(() =>
            {
                Reply reply = Call("POST", "/api/login", body);
                if (reply.Code != Ok)
                    return Tuple.Create(reply, (UserProfile)null);
                // The token has to be stored before the next Call, because Call reads _token to
                // add the header that the profile request needs.
                _token = reply.Data["token"].AsString();
                Reply profile = Call("GET", "/api/user");
                if (profile.Code != Ok)
                {
                    // Clearing the token keeps IsLoggedIn false when no profile could be read. The
                    // profile reply is passed on so the callback sees why.
                    _token = null;
                    return Tuple.Create(profile, (UserProfile)null);
                }
                // On success the callback receives the login reply's code and message, not the
                // profile's.
                return Tuple.Create(reply, new UserProfile
                {
                    Name = profile.Data["name"].AsString(),
                    UserId = profile.Data["id"].AsInt(),
                    Balance = profile.Data["balance"].AsInt(),
                    IconUrl = profile.Data["icon"].AsString(),
                });
            }, result =>
            {
                Reply reply = result.Item1;
                // Runs on the main thread. Any failure sets userProfile to null, replacing an
                // earlier profile.
                userProfile = result.Item2;
                // NeedAuthCode keeps its previous value unless the reply names the key. After a
                // failed profile request this is the profile reply, not the login reply.
                if (reply.Json != null && reply.Json.ContainsKey("needAuthCode"))
                    NeedAuthCode = reply.Json["needAuthCode"].AsBool();
                Log("Login " + user + ": " + reply.Code + " " + reply.Msg);
                callback(reply.Code, reply.Msg);
            });
        }

        /// <summary>Loads the user's icon into userProfile.IconImage; the callback hears only of a failure.</summary>
        public static void MainUserIcon(Action<int, string> callback)
        {
            // Requires a profile; the address is read now, on the caller's thread. An absolute
            // address is used as it stands, and one starting with '/' gets Site in front.
            string url = userProfile.IconUrl;
            Async(() => Call("GET", url), reply =>
            {
                // userProfile is checked again because Logout may have cleared it while the
                // request ran. A JSON error body carries the site's code, so it falls through to
                // the callback.
                if (reply.Code == Ok && reply.Raw != null && userProfile != null)
                    userProfile.IconImage = ToTexture(reply.Raw);
                else if (callback != null)
                    callback(reply.Code, reply.Msg);
            });
        }

        /// <summary>
        /// Fetches a new captcha image into LoginAuthImage; the callback hears only of a failure. The
        /// site issues a new code with every image, so the first argument changes nothing.
        /// </summary>
        public static void MainAuthcodeImage(bool reload, Action<int, string> callback)
        {
            Async(() => Call("GET", "/api/captcha"), reply =>
            {
                if (reply.Code == Ok && reply.Raw != null)
                    LoginAuthImage = ToTexture(reply.Raw);
                else if (callback != null)
                    callback(reply.Code, reply.Msg);
            });
        }

        /// <summary>The project's balance in seconds, -1 when none came.</summary>
        public static void GotProjectBalance(int pid, Action<int, int, string> callback)
        {
            // The pid goes back to the callback so one callback can serve several projects. For
            // example, pid 7 requests "/api/balance?pid=7".
            Async(() => Call("GET", "/api/balance?pid=" + pid), reply =>
                callback(pid, reply.Code == Ok ? reply.Data["balance"].AsInt() : -1, reply.Msg));
        }

        /// <summary>The signed-in user's balance in seconds, -1 when none came; the profile keeps it.</summary>
        public static void GotUserBalance(Action<int, int, string> callback)
        {
            Async(() => Call("GET", "/api/balance"), reply =>
            {
                // -1 doubles as "none came". A real balance of -1 would also leave the profile
                // unchanged.
                int balance = reply.Code == Ok ? reply.Data["balance"].AsInt() : -1;
                if (balance != -1 && userProfile != null)
                    userProfile.Balance = balance;
                // -1 in the pid slot marks the user's balance in the callback shape this method
                // shares with GotProjectBalance.
                callback(-1, balance, reply.Msg);
            });
        }

        internal static void Async<T>(Func<T> request, Action<T> callback)
        {
            // Each request gets its own background thread, with no pool or limit. A background
            // thread does not keep the process alive on exit.
            new Thread(() =>
            {
                T result = request();
                // The callback is queued only after request returns, and its result is captured in
                // the closure for Update.
                _callbacks.Enqueue(() => callback(result));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// One request to the site, on the calling thread. With trackUpload the body's progress goes
        /// to gotDataSubmitInfo.lastPercent.
        /// </summary>
        internal static Reply Call(string method, string path, byte[] body = null, bool trackUpload = false)
        {
            // Code stays 0 unless an answer is read, which is how callers tell "no answer" apart
            // from a site error code.
            Reply reply = new Reply();
            try
            {
                // Paths starting with '/' are joined to Site. Anything else is taken as a full
                // address, such as the icon's.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path.StartsWith("/") ? Site + path : path);
                request.Method = method;
                if (_token != null)
                    request.Headers["Token"] = _token;
                if (body != null)
                {
                    // ContentLength has to be set before GetRequestStream is called.
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        // The body is written in 64 KiB pieces so progress can be reported between
                        // writes. For example, a 150000-byte body goes as 65536, 65536 and 18928
                        // bytes, and the percent reads about 0.433, 0.865 and then 0.99.
                        for (int sent = 0; sent < body.Length; sent += 64 * 1024)
                        {
                            int count = Math.Min(64 * 1024, body.Length - sent);
                            stream.Write(body, sent, count);
                            if (trackUpload)
                                gotDataSubmitInfo.lastPercent = 0.99f * (sent + count) / body.Length;
                        }
                    }
                }
                // GetResponse throws for an HTTP error status as well as for network failures, and
                // both land in the catch with Code 0.
                using (WebResponse response = request.GetResponse())
                using (MemoryStream memory = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(memory);
                    reply.Raw = memory.ToArray();
                }
                // Only a body whose first byte is '{' is parsed as JSON. Any other body, such as
                // image bytes, counts as Ok and is left in Raw.
                if (reply.Raw.Length > 0 && reply.Raw[0] == '{')
                {
                    reply.Json = JSONParser.SimpleParse(System.Text.Encoding.UTF8.GetString(reply.Raw));
                    reply.Code = reply.Json["code"].AsInt();
                    reply.Msg = reply.Json["msg"].AsString();
                }
                else
                {
                    reply.Code = Ok;
                }
                if (trackUpload)
                    gotDataSubmitInfo.lastPercent = 1f;
            }
            catch (Exception e)
            {
                // Code stays 0. Raw is null if the failure came before the reply was read, and
                // progress stays at the last value written.
                reply.Msg = e.Message;
            }
            return reply;
        }

        static Texture2D ToTexture(byte[] bytes)
        {
            // The 2 by 2 size is only a starting size; LoadImage resizes the texture to the
            // decoded image.
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(bytes);
            return texture;
        }
    }
}
