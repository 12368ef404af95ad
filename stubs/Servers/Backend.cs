// Stand-in for the three programs' backend HTTP servers: one HttpListener on 127.0.0.1 (a free port) with
// the floors API (login, floors, LiveKit room tokens, media-room content, admin removal), the kiosk's
// token API and the viewer's class-code lookup and patch manifest. Users, floors, rooms and class codes
// come from backend-data.json; every answer is computed from the request and the server's state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public static partial class Backend
    {
        /// <summary>Path of the patch manifest under the base URL.</summary>
        public const string ManifestPath = "mirror_vr_patcher/vr_viewer_config.json";
        /// <summary>Path of the audio-room token endpoint (body {floorId, roomId}).</summary>
        public const string AudioRoomTokenPath = "livekit/user/audio-room/token";
        /// <summary>Appended to a floor id to name its LiveKit data room.</summary>
        public const string DataRoomSuffix = "_metaverse_room";

        private static readonly object Gate = new object();
        private static HttpListener listener;
        private static BackendData data;
        private static readonly Dictionary<string, BackendData.User> sessions = new Dictionary<string, BackendData.User>();

        /// <summary>"http://127.0.0.1:PORT" (no trailing slash), or null when stopped.</summary>
        public static string BaseUrl { get; private set; }
        public static string ManifestUrl => BaseUrl == null ? null : BaseUrl + "/" + ManifestPath;
        /// <summary>The newest version the manifest offers; null or empty offers none.</summary>
        public static string ManifestVersion { get; set; }

        /// <summary>Default data file: Servers/backend-data.json beside the stand-in assembly.</summary>
        public static string DefaultDataFile => Path.Combine(AppContext.BaseDirectory, "Servers", "backend-data.json");

        /// <summary>The floor ids of the data file (their data rooms are FloorId + DataRoomSuffix).</summary>
        public static IReadOnlyList<string> FloorIds
        {
            get { lock (Gate) return data?.floors.Select(f => f.id).ToList() ?? new List<string>(); }
        }

        public static string DataRoomName(string floorId) => floorId + DataRoomSuffix;

        /// <summary>Starts (or restarts) the server with the given data file and returns its base URL.</summary>
        public static string Start(string dataFile = null)
        {
            Stop();
            var loaded = JsonConvert.DeserializeObject<BackendData>(File.ReadAllText(dataFile ?? DefaultDataFile));
            for (var attempt = 0; ; attempt++)
            {
                var port = FreePort();
                var candidate = new HttpListener();
                candidate.Prefixes.Add($"http://127.0.0.1:{port}/");
                try
                {
                    candidate.Start();
                }
                catch (HttpListenerException) when (attempt < 5)
                {
                    continue;
                }
                lock (Gate)
                {
                    data = loaded;
                    sessions.Clear();
                    ManifestVersion = loaded.patch?.version;
                    listener = candidate;
                    BaseUrl = $"http://127.0.0.1:{port}";
                }
                _ = Task.Run(() => Serve(candidate));
                return BaseUrl;
            }
        }

        public static void Stop()
        {
            HttpListener running;
            lock (Gate)
            {
                running = listener;
                listener = null;
                BaseUrl = null;
                sessions.Clear();
            }
            if (running == null) return;
            try { running.Close(); } catch (ObjectDisposedException) { }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static async Task Serve(HttpListener server)
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await server.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private sealed class Reply
        {
            public int Status;
            public object Body;
            public Reply(int status, object body) { Status = status; Body = body; }
        }

        private static void Answer(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                reply = Route(context.Request, body);
            }
            catch (Exception e)
            {
                reply = new Reply(500, new { message = e.Message });
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply.Body));
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is IOException)
            {
            }
        }

        private static Reply Route(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath.Substring(1);
            var method = request.HttpMethod;
            const string contentPrefix = "media-room/user/content/open/";

            switch (path)
            {
                case "auth/public/login": return Only("POST", method) ?? Login(body);
                case "maps/user/floors": return Only("GET", method) ?? Floors(request);
                case "livekit/user/data-room/token": return Only("POST", method) ?? DataRoomToken(request, body);
                case AudioRoomTokenPath: return Only("POST", method) ?? AudioRoomToken(request, body);
                case "livekit/admin/participant/remove": return Only("POST", method) ?? RemoveParticipant(request, body);
                case "api/livekit/token": return Only("GET", method) ?? KioskToken(request);
                case "cert/app/GetAppAccessInfo": return Only("POST", method) ?? AppAccessInfo(body);
                case ManifestPath: return Only("GET", method) ?? Manifest();
            }
            if (path.StartsWith(contentPrefix, StringComparison.Ordinal) && path.Length > contentPrefix.Length)
                return Only("GET", method) ?? RoomContent(request, Uri.UnescapeDataString(path.Substring(contentPrefix.Length)));
            return new Reply(404, new { message = "Not found: /" + path });
        }

        private static Reply Only(string expected, string method) =>
            method == expected ? null : new Reply(405, new { message = "Method not allowed: " + method });

        private static JObject ParseObject(string body)
        {
            try
            {
                return JToken.Parse(body) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string Field(JObject json, string name) =>
            json?[name]?.Type == JTokenType.String ? (string)json[name] : null;

        private static Reply BadRequest(string what) => new Reply(400, new { message = what });

        // --- floors ---

        private static Reply Login(string body)
        {
            var json = ParseObject(body);
            var username = Field(json, "username");
            var password = Field(json, "password");
            if (string.IsNullOrEmpty(username) || password == null)
                return BadRequest("username and password are required");
            lock (Gate)
            {
                var user = data.users.FirstOrDefault(u => u.username == username);
                if (user == null || user.password != password)
                    return new Reply(401, new { message = "Invalid username or password" });
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                sessions[token] = user;
                return new Reply(200, new { token, data = new { user.id, user.name, user.secondName } });
            }
        }

        /// <summary>The user of the request's bearer token, or null (with the 401 reply).</summary>
        private static BackendData.User Authorize(HttpListenerRequest request, out Reply refusal)
        {
            refusal = null;
            var header = request.Headers["Authorization"];
            const string scheme = "Bearer ";
            BackendData.User user = null;
            if (header != null && header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                lock (Gate) sessions.TryGetValue(header.Substring(scheme.Length).Trim(), out user);
            }
            if (user == null) refusal = new Reply(401, new { message = "Missing or invalid bearer token" });
            return user;
        }

        private static Reply Floors(HttpListenerRequest request)
        {
            var user = Authorize(request, out var refusal);
            if (user == null) return refusal;
            lock (Gate)
                return new Reply(200, data.floors.Select(f => new { f.id, f.name, isAllowed = user.floors.Contains(f.id) }).ToArray());
        }

        /// <summary>The floor the user may enter, or null (with the 404/403 reply).</summary>
        private static BackendData.Floor AllowedFloor(BackendData.User user, string floorId, out Reply refusal)
        {
            refusal = null;
            BackendData.Floor floor;
            lock (Gate) floor = data.floors.FirstOrDefault(f => f.id == floorId);
            if (floor == null) refusal = new Reply(404, new { message = "Unknown floor: " + floorId });
            else if (!user.floors.Contains(floorId)) refusal = new Reply(403, new { message = "Floor not allowed: " + floorId });
            return refusal == null ? floor : null;
        }

        private static Reply RoomToken(BackendData.User user, string room)
        {
            var url = LiveKitUrl();
            if (url == null) return new Reply(503, new { message = "Media server unavailable" });
            return new Reply(200, new { token = IssueLiveKitToken(user.id, user.name, room), url });
        }

        private static Reply DataRoomToken(HttpListenerRequest request, string body)
        {
            var user = Authorize(request, out var refusal);
            if (user == null) return refusal;
            var floorId = Field(ParseObject(body), "floorId");
            if (string.IsNullOrEmpty(floorId)) return BadRequest("floorId is required");
            var floor = AllowedFloor(user, floorId, out refusal);
            return floor == null ? refusal : RoomToken(user, DataRoomName(floor.id));
        }

        /// <summary>The audio room of a media room is the LiveKit room named after the room id.</summary>
        private static Reply AudioRoomToken(HttpListenerRequest request, string body)
        {
            var user = Authorize(request, out var refusal);
            if (user == null) return refusal;
            var json = ParseObject(body);
            var floorId = Field(json, "floorId");
            var roomId = Field(json, "roomId");
            if (string.IsNullOrEmpty(floorId) || string.IsNullOrEmpty(roomId)) return BadRequest("floorId and roomId are required");
            var floor = AllowedFloor(user, floorId, out refusal);
            if (floor == null) return refusal;
            if (floor.rooms.All(r => r.id != roomId)) return new Reply(404, new { message = $"Unknown room {roomId} on floor {floorId}" });
            return RoomToken(user, roomId);
        }

        private static Reply RoomContent(HttpListenerRequest request, string roomId)
        {
            var user = Authorize(request, out var refusal);
            if (user == null) return refusal;
            BackendData.Floor floor;
            BackendData.Room room;
            lock (Gate)
            {
                floor = data.floors.FirstOrDefault(f => f.rooms.Any(r => r.id == roomId));
                room = floor?.rooms.First(r => r.id == roomId);
            }
            if (room == null) return new Reply(404, new { message = "Unknown room: " + roomId });
            if (!user.floors.Contains(floor.id)) return new Reply(403, new { message = "Room not allowed: " + roomId });
            return new Reply(200, new { room.contentUrl });
        }

        private static Reply RemoveParticipant(HttpListenerRequest request, string body)
        {
            var user = Authorize(request, out var refusal);
            if (user == null) return refusal;
            if (!user.admin) return new Reply(403, new { message = "Administrator rights required" });
            var json = ParseObject(body);
            var userId = Field(json, "userId");
            var roomId = Field(json, "roomId");
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(roomId)) return BadRequest("userId and roomId are required");
            if (!RemoveFromLiveKitRoom(roomId, userId))
                return new Reply(404, new { message = $"Participant {userId} is not in room {roomId}" });
            return new Reply(200, new { userId, roomId, removed = true });
        }

        // --- kiosk ---

        private static Reply KioskToken(HttpListenerRequest request)
        {
            var roomName = request.QueryString["roomName"];
            var participantName = request.QueryString["participantName"];
            if (string.IsNullOrEmpty(roomName) || string.IsNullOrEmpty(participantName))
                return new Reply(400, new { success = false, message = "roomName and participantName are required" });
            var url = LiveKitUrl();
            if (url == null) return new Reply(503, new { success = false, message = "Media server unavailable" });
            return new Reply(200, new
            {
                success = true,
                token = new { host = url, token = IssueLiveKitToken(participantName, participantName, roomName) }
            });
        }

        // --- viewer ---

        private static Reply AppAccessInfo(string body)
        {
            var json = ParseObject(body);
            var classCode = Field(json, "class_code");
            if (classCode == null)
                return new Reply(200, new { return_code = 400, return_message = "class_code is required", data = (object)null });
            bool known;
            lock (Gate) known = data.classCodes.Contains(classCode);
            if (!known)
                return new Reply(200, new
                {
                    return_code = 200, return_message = "OK",
                    data = new { result_code = 2, result_message = "Unknown class code: " + classCode, access_host = "", access_port = (int?)null }
                });
            var url = LiveKitUrl();
            if (url == null)
                return new Reply(200, new { return_code = 503, return_message = "Media server unavailable", data = (object)null });
            var uri = new Uri(url);
            return new Reply(200, new
            {
                return_code = 200, return_message = "OK",
                data = new { result_code = 1, result_message = "OK", access_host = uri.Host, access_port = (int?)uri.Port }
            });
        }

        private static Reply Manifest()
        {
            var version = ManifestVersion;
            BackendData.Patch patch;
            string baseUrl;
            lock (Gate)
            {
                patch = data.patch;
                baseUrl = BaseUrl;
            }
            var versions = new List<object>();
            if (!string.IsNullOrEmpty(version) && patch != null)
            {
                var fileName = patch.fileName.Replace("{version}", version);
                versions.Add(new
                {
                    version, fileName, url = baseUrl + "/patches/" + fileName, patch.checkSum, patch.targetPath, patch.exeFileName
                });
            }
            return new Reply(200, new { versions });
        }
    }

    internal sealed partial class BackendData
    {
        public List<User> users = new List<User>();
        public List<Floor> floors = new List<Floor>();
        public List<string> classCodes = new List<string>();
        public Patch patch;

        public sealed partial class User
        {
            public string id, username, password, name, secondName;
            public bool admin;
            public List<string> floors = new List<string>();
        }

        public sealed partial class Floor
        {
            public string id, name;
            public List<Room> rooms = new List<Room>();
        }

        public sealed partial class Room
        {
            public string id, name, contentUrl;
        }

        public sealed partial class Patch
        {
            public string version, fileName, checkSum, targetPath, exeFileName;
        }
    }
}
