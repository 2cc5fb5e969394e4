// Stand-in for the product's management cloud, which cannot be had here: a sign-in and
// management server for runs and tests on this machine. HTTPS on https://localhost:<port>/ with
// the certificate that stubs/build.sh makes (Mono's HttpListener reads it for that port).
// It accepts only the region and credential it is started with, keeps everything it is sent in
// memory and answers from it. Usage: CloudServer.exe <port> <region> <credential file>
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class CloudServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly byte[] secret = Guid.NewGuid().ToByteArray();
    readonly HashSet<string> tokens = new HashSet<string>();
    readonly string region, credential;

    public readonly List<Dictionary<string, object>> Beacons = new List<Dictionary<string, object>>();
    public readonly List<Dictionary<string, object>> Endpoints = new List<Dictionary<string, object>>();
    public readonly List<Dictionary<string, object>> Admins = new List<Dictionary<string, object>>();
    public readonly List<Dictionary<string, object>> Actions = new List<Dictionary<string, object>>();
    public readonly Dictionary<string, Dictionary<string, object>> ActionUpdates = new Dictionary<string, Dictionary<string, object>>();
    public readonly List<Dictionary<string, object>> Elevations = new List<Dictionary<string, object>>();
    public readonly List<Dictionary<string, object>> Rules = new List<Dictionary<string, object>>();
    /// <summary>The directory of users: name to whether they use MFA.</summary>
    public readonly Dictionary<string, bool> Users = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>The pushes sent: request id to user.</summary>
    public readonly Dictionary<string, string> Pushes = new Dictionary<string, string>();
    public string AgentVersion = "0.0.0.0";

    public CloudServer(int port, string region, string credential)
    {
        this.region = region;
        this.credential = credential;
        listener.Prefixes.Add("https://localhost:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        using (new CloudServer(int.Parse(args[0]), args[1], File.ReadAllText(args[2])))
        {
            Console.WriteLine("Cloud stand-in on https://localhost:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// Queues a "set new password" action for an account, with the password encrypted the way
    /// the agent's native helper decodes it: AES-256-CBC, key SHA-256(credential + session key).
    /// </summary>
    public string QueueSetPassword(string sid, string password)
    {
        string sessionKey = Guid.NewGuid().ToString("N");
        using (var aes = Aes.Create())
        {
            aes.Key = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(credential + sessionKey));
            aes.GenerateIV();
            byte[] clear = Encoding.UTF8.GetBytes(password);
            byte[] data = aes.CreateEncryptor().TransformFinalBlock(clear, 0, clear.Length);
            // The action's kind, state and parameter names are the agent's hidden-string ids.
            return QueueAction(sid, "849657537", new Dictionary<string, object>
            {
                { "849657816", Convert.ToBase64String(data) },
                { "849657771", sessionKey },
                { "849657758", Convert.ToBase64String(aes.IV) },
                { "849657735", clear.Length }
            });
        }
    }

    public string QueueAction(string sid, string action, Dictionary<string, object> parameters)
    {
        string guid = Guid.NewGuid().ToString();
        lock (Actions)
            Actions.Add(new Dictionary<string, object> { { "action_guid", guid }, { "action", action }, { "object_sid", sid }, { "status", "849650280" }, { "parameters", parameters } });
        return guid;
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        int status = 200;
        object reply;
        try
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var data = body.Length > 0 ? json.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
            string path = request.Url.AbsolutePath.Trim('/');
            if (request.HttpMethod == "HEAD")
                reply = null;
            else if (path == "agent/login")
                reply = Login(data, ref status);
            else if (!Authorized(request))
            {
                status = 401;
                reply = new Dictionary<string, object> { { "message", "not logged in" } };
            }
            else
                reply = Route(request.HttpMethod, path, data, ref status);
        }
        catch (Exception ex)
        {
            status = 400;
            reply = new Dictionary<string, object> { { "message", ex.Message } };
        }

        context.Response.StatusCode = status;
        if (reply != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        context.Response.Close();
    }

    object Login(Dictionary<string, object> data, ref int status)
    {
        if (!Equals(data.ContainsKey("region") ? data["region"] : null, region) || !Equals(data.ContainsKey("credential") ? data["credential"] : null, credential))
        {
            status = 401;
            return new Dictionary<string, object> { { "message", "region or credential refused" } };
        }
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string token = Sign(new Dictionary<string, object> { { "sub", data["machine_fingerprint"] }, { "region", region }, { "iat", now }, { "exp", now + 3600 } });
        lock (tokens)
            tokens.Add(token);
        return new Dictionary<string, object> { { "token", token } };
    }

    string Sign(Dictionary<string, object> claims)
    {
        string head = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        string body = Base64Url(Encoding.UTF8.GetBytes(json.Serialize(claims)));
        return head + "." + body + "." + Base64Url(new HMACSHA256(secret).ComputeHash(Encoding.ASCII.GetBytes(head + "." + body)));
    }

    static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    bool Authorized(HttpListenerRequest request)
    {
        string header = request.Headers["Authorization"] ?? string.Empty;
        lock (tokens)
            return header.StartsWith("Bearer ") && tokens.Contains(header.Substring(7));
    }

    object Route(string method, string path, Dictionary<string, object> data, ref int status)
    {
        switch (method + " " + path)
        {
            case "GET agent/version":
                return new Dictionary<string, object> { { "version", AgentVersion } };
            case "POST beacons":
                data["id"] = Guid.NewGuid().ToString();
                data["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                lock (Beacons) Beacons.Add(data);
                status = 201;
                return data;
            case "GET elevations":
                lock (Elevations) return new Dictionary<string, object> { { "items", Elevations.ToList() }, { "total", Elevations.Count } };
            case "POST endpoints":
                lock (Endpoints) Endpoints.Add(data);
                return data;
            case "PUT local_admins":
                return ChangeAdmins(data, true);
            case "POST local_admins":
                return ChangeAdmins(data, false);
            case "PATCH local_admins":
                return ChangeAdmins(data, false);
            case "POST local_admins/revoke":
                var sids = ((ArrayList)data["local_admins"]).Cast<string>().ToList();
                lock (Admins) Admins.RemoveAll(a => sids.Contains((string)a["sid"]));
                return sids.Select(s => new Dictionary<string, object> { { "sid", s } }).ToList();
            case "GET actions":
                lock (Actions) return Actions.Where(a => !ActionUpdates.ContainsKey((string)a["action_guid"])).ToList();
            case "POST desktop/resolve_user":
            case "POST desktop/send_push":
                string user = (string)data["user"];
                bool mfa;
                lock (Users)
                {
                    if (!Users.TryGetValue(user, out mfa)) { status = 404; return new Dictionary<string, object> { { "message", "unknown user " + user } }; }
                }
                if (path == "desktop/resolve_user")
                    return new Dictionary<string, object> { { "resolved_user", user }, { "mfa_enabled", mfa }, { "user_disabled", false } };
                string requestId = Guid.NewGuid().ToString();
                lock (Pushes) Pushes[requestId] = user;
                return new Dictionary<string, object> { { "request_id", requestId }, { "resolved_user", user }, { "mfa_enabled", mfa } };
            case "POST desktop/crypt_data":
                return Crypt(data);
            case "POST desktop/elevation_rules":
                return ElevationRules(data);
        }
        if (method == "PUT" && path.StartsWith("actions/"))
        {
            lock (Actions) ActionUpdates[Uri.UnescapeDataString(path.Substring(8))] = data;
            return data;
        }
        status = 404;
        return new Dictionary<string, object> { { "message", "no such resource: " + method + " " + path } };
    }

    /// <summary>
    /// The rules of rules_type All (0); for User (1) those named after full_username; for File (2)
    /// those whose sha_hash is the SHA-256 of the file at file_path.
    /// </summary>
    Dictionary<string, object> ElevationRules(Dictionary<string, object> data)
    {
        int type = data.ContainsKey("rules_type") ? Convert.ToInt32(data["rules_type"]) : 0;
        string key = null, wanted = null;
        if (type == 1)
        {
            key = "name";
            wanted = (string)data["full_username"];
        }
        else if (type == 2)
        {
            key = "sha_hash";
            using (var file = File.OpenRead((string)data["file_path"]))
                wanted = BitConverter.ToString(SHA256.Create().ComputeHash(file)).Replace("-", "");
        }
        lock (Rules)
        {
            var rules = Rules.Where(r => key == null || string.Equals(r.ContainsKey(key) ? r[key] as string : null, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            return new Dictionary<string, object> { { "total_entries", rules.Count }, { "elevation_rules", rules } };
        }
    }

    /// <summary>
    /// Encrypts ("encrypt") or decrypts base64 data with AES-256-CBC under this server's key
    /// derived with the request's salt and iteration count.
    /// </summary>
    Dictionary<string, object> Crypt(Dictionary<string, object> data)
    {
        byte[] salt = Convert.FromBase64String((string)data["salt"]);
        using (var aes = Aes.Create())
        {
            aes.Key = new Rfc2898DeriveBytes(secret, salt, Math.Max(1, (int)data["iter"])).GetBytes(32);
            aes.IV = Convert.FromBase64String((string)data["iv"]);
            byte[] input = Convert.FromBase64String((string)data["data"]);
            bool encrypt = (string)data["request_type"] == "encrypt";
            ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
            var reply = new Dictionary<string, object>(data);
            reply["data"] = Convert.ToBase64String(transform.TransformFinalBlock(input, 0, input.Length));
            reply["response_type"] = encrypt ? "encrypted" : "decrypted";
            reply.Remove("request_type");
            return reply;
        }
    }

    List<Dictionary<string, object>> ChangeAdmins(Dictionary<string, object> data, bool replace)
    {
        var users = ((ArrayList)data["local_admins"]).Cast<Dictionary<string, object>>().ToList();
        lock (Admins)
        {
            if (replace) Admins.Clear();
            foreach (var user in users)
            {
                int at = Admins.FindIndex(a => (string)a["sid"] == (string)user["sid"]);
                if (at >= 0) Admins[at] = user; else Admins.Add(user);
            }
        }
        return users.Select(u => new Dictionary<string, object> { { "sid", u["sid"] } }).ToList();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
