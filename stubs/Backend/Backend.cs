// Stand-in for the hosted backend (Supabase-style auth and REST, shared with the website) that the
// app's Api calls, which cannot be had here. It serves exactly those calls on
// http://127.0.0.1:PORT/ with its state in memory. Accounts (role "user"), slot capacities per
// package and the token lifetime in seconds come from a JSON file such as accounts.json.
// It never approves or rejects a request and makes nobody admin: that is the reviewer's decision,
// and only a test calls SetStatus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class Backend {
  class Refused : Exception { public int Code; public object Body; public Refused(int code, object body) { Code = code; Body = body; } }
  static readonly string[] Packages = { "BASIC", "PRO", "ULTIMATE" };
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  readonly HttpListener listener = new HttpListener();
  readonly Dictionary<string, object>[] accounts;
  readonly Dictionary<string, object> capacity;
  readonly int lifetime;
  readonly Dictionary<string, KeyValuePair<string, DateTime>> tokens = new Dictionary<string, KeyValuePair<string, DateTime>>();
  readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
  readonly List<Dictionary<string, object>> orders = new List<Dictionary<string, object>>();

  public Backend(string config, int port) {
    var c = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(config));
    lifetime = Convert.ToInt32(c["tokenSeconds"]); capacity = (Dictionary<string, object>)c["slots"];
    accounts = ((object[])c["accounts"]).Cast<Dictionary<string, object>>().ToArray();
    foreach (var a in accounts) a["id"] = Guid.NewGuid().ToString();
    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
  }
  public void Start() {
    listener.Start();
    new Thread(() => { while (true) { HttpListenerContext c; try { c = listener.GetContext(); } catch { return; } lock (orders) Handle(c); } }) { IsBackground = true }.Start();
  }
  public void Stop() { listener.Close(); }
  /// <summary>
  /// The reviewer's decision on a request. Only a test calls this.
  /// </summary>
  public void SetStatus(string id, string status) { lock (orders) orders.Single(o => (string)o["id"] == id)["status"] = status; }

  void Handle(HttpListenerContext c) {
    int code = 200; object result;
    try { result = Answer(c.Request, ref code); } catch (Refused e) { code = e.Code; result = e.Body; }
    byte[] bytes = result == null ? new byte[0] : Encoding.UTF8.GetBytes(json.Serialize(result));
    c.Response.StatusCode = code; c.Response.ContentType = "application/json; charset=utf-8"; c.Response.ContentLength64 = bytes.Length;
    c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close();
  }
  object Answer(HttpListenerRequest r, ref int code) {
    string path = r.Url.AbsolutePath, grant = r.QueryString["grant_type"];
    var data = json.DeserializeObject(new StreamReader(r.InputStream, Encoding.UTF8).ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
    if (r.HttpMethod == "POST" && path == "/auth/v1/token" && grant == "password") {
      var a = accounts.FirstOrDefault(x => Text(x, "email").Equals(Text(data, "email"), StringComparison.OrdinalIgnoreCase) && Text(x, "password") == Text(data, "password"));
      if (a == null) throw new Refused(400, new { error = "invalid_grant", error_description = "Invalid login credentials" });
      return Session((string)a["id"]);
    }
    if (r.HttpMethod == "POST" && path == "/auth/v1/token" && grant == "refresh_token") {
      string user, old = Text(data, "refresh_token");
      if (!refreshTokens.TryGetValue(old, out user)) throw new Refused(400, new { error = "invalid_grant", error_description = "Invalid Refresh Token" });
      refreshTokens.Remove(old); return Session(user);
    }
    if (r.HttpMethod == "POST" && path == "/rest/v1/rpc/cube_beta_slots") return Packages.Select(p => new { package = p, remaining = Remaining(p), capacity = Capacity(p) }).ToArray();
    string caller = Caller(r);
    if (r.HttpMethod == "GET" && path == "/rest/v1/cube_accounts") return new[] { new { role = "user", package = "FREE" } };
    if (r.HttpMethod == "GET" && path == "/rest/v1/cube_preview_orders") return orders.Where(o => (string)o["user_id"] == caller).Select(o => new { id = o["id"], package = o["package"], status = o["status"] }).ToArray();
    if (r.HttpMethod == "POST" && path == "/rest/v1/cube_preview_orders") {
      string p = Text(data, "package");
      if (!Packages.Contains(p)) throw new Refused(400, new { message = "Unbekanntes Paket." });
      if (Remaining(p) <= 0) throw new Refused(400, new { message = "Keine freien Plätze mehr für " + p + "." });
      orders.Add(new Dictionary<string, object> { { "id", Guid.NewGuid().ToString() }, { "user_id", caller }, { "package", p }, { "status", "pending" } });
      code = 201; return null;
    }
    throw new Refused(404, new { message = "Nicht gefunden." });
  }
  object Session(string user) {
    // Access tokens here are random hex strings looked up in an in-memory table, unlike Supabase,
    // whose access tokens are signed JWTs.
    string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
    tokens[access] = new KeyValuePair<string, DateTime>(user, DateTime.UtcNow.AddSeconds(lifetime)); refreshTokens[refresh] = user;
    return new { access_token = access, token_type = "bearer", expires_in = lifetime, refresh_token = refresh, user = new { id = user } };
  }
  /// <summary>
  /// The user of the bearer token; a missing, unknown or expired token is refused with 401.
  /// </summary>
  string Caller(HttpListenerRequest r) {
    KeyValuePair<string, DateTime> t;
    string header = r.Headers["Authorization"] ?? "";
    if (!header.StartsWith("Bearer ") || !tokens.TryGetValue(header.Substring(7), out t)) throw new Refused(401, new { message = "Ungültiges Token." });
    if (t.Value < DateTime.UtcNow) throw new Refused(401, new { message = "JWT expired" });
    return t.Key;
  }
  int Capacity(string p) { return capacity.ContainsKey(p) ? Convert.ToInt32(capacity[p]) : 0; }
  int Remaining(string p) { return Capacity(p) - orders.Count(o => (string)o["package"] == p && (string)o["status"] != "rejected"); }
  static string Text(Dictionary<string, object> o, string key) { return o.ContainsKey(key) ? Convert.ToString(o[key]) : ""; }

  static void Main(string[] args) {
    if (args.Length != 2) { Console.Error.WriteLine("Aufruf: Backend.exe PORT accounts.json"); Environment.Exit(2); }
    new Backend(args[1], int.Parse(args[0])).Start();
    Console.WriteLine("Backend-Stand-in auf http://127.0.0.1:" + args[0] + "/"); Thread.Sleep(Timeout.Infinite);
  }
}
