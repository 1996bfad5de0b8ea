/*
 * Stand-in for the studio's servers, which can't be reached from here: the studio API
 * (Appsetting.url, paths under /api), its file host (Appsetting.ossUrl: /videos, /covers, /tts,
 * /music/files), the AI config endpoint and the chat-completions model it names, the AI quota
 * service, the second membership address and Qwen TTS. It serves the paths and fields listed in
 * ../shared/HOSTS.md as the program's callers read them. State lives in memory; uploaded and
 * spoken files live in the data folder.
 *
 * Start: dotnet run --project stubs/StudioServer -- --urls http://127.0.0.1:5080
 * and point the program at it with PELBETRO_SERVER=http://127.0.0.1:5080 (Appsetting.UseServer).
 *
 * Options (command line --Name value, or config):
 *   DataDir          data folder (uploads, TTS output, exceptions.log); default <temp>/StudioServer
 *   MusicDir         music catalog folder: each subfolder is a category, its audio files the tracks;
 *                    default DataDir/music
 *   RepliesDir       model replies: a file <keyword>.txt answers any prompt whose user message
 *                    contains <keyword> (longest keyword wins); none: the user's message is echoed;
 *                    the time-series fetch job reads its dataset JSON the same way from the topic;
 *                    default DataDir/replies
 *   UpdateVersion    version the update check offers; none: no newer version (code 404)
 *   VideoSave        the video-save flag (true/false); default false
 *   DailyQuota       AI calls per user per day; default 10
 *   QrExpireSeconds  life of a QR login ticket; default 120
 *
 * Sign-in and billing are plain: the SMS code is printed on the console and only that code logs
 * in; a QR ticket waits until POST /standin/qrcode/scan marks it scanned; membership is never VIP;
 * an order stays unpaid: no route marks it paid, only a test's own in-process call to
 * MarkOrderPaid. GET /standin/sms/last reads the last code sent to a phone (for tests).
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace StudioServer;

public static class StudioServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        var s = new State(builder.Configuration);
        builder.Services.AddSingleton(s);
        var app = builder.Build();
        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"[StudioServer] data: {s.DataDir}  music: {s.MusicDir}  replies: {s.RepliesDir}"));
        MapAuth(app, s);
        MapContent(app, s);
        MapMusic(app, s);
        MapPayment(app, s);
        MapConfigAndAi(app, s);
        MapTimeSeries(app, s);
        MapFiles(app, s);
        return app;
    }

    /// <summary>Marks an order paid: a test's own in-process call on the state; no route does this.</summary>
    public static bool MarkOrderPaid(WebApplication app, string orderNo)
    {
        var s = app.Services.GetRequiredService<State>();
        lock (s.Lock)
        {
            if (!s.Orders.TryGetValue(orderNo, out var o)) return false;
            o.PayStatus = 1;
            return true;
        }
    }

    // ───────── state ─────────

    sealed class User
    {
        public long Uid; public string Phone = ""; public string NickName = "";
    }

    sealed class Video
    {
        public string Vid = ""; public long OwnerUid; public string Title = ""; public string Description = "";
        public string Cover = ""; public string Url = ""; public long TypeId; public string Source = "";
        public DateTime CreatedAt; public int Status;
    }

    sealed class QrTicket
    {
        public string Challenge = ""; public string ClientName = ""; public DateTime ExpiresAt; public int Status;
        public object? Login;
    }

    sealed class Order
    {
        public string OrderNo = ""; public long Uid; public JsonObject Product = new(); public int PayStatus;
        public string? PaymentMethod;
    }

    sealed class State
    {
        public readonly string DataDir, MusicDir, RepliesDir;
        public readonly string? UpdateVersion;
        public readonly bool VideoSave;
        public readonly int DailyQuota, QrExpireSeconds;
        public readonly object Lock = new();
        public readonly Dictionary<string, User> UsersByPhone = new();
        public readonly Dictionary<string, User> UsersByToken = new();
        public readonly Dictionary<string, (string Code, DateTime Expires)> SmsCodes = new();
        public readonly Dictionary<string, QrTicket> Tickets = new();
        public readonly List<Video> Videos = new();
        public readonly Dictionary<string, Order> Orders = new();
        public readonly Dictionary<(long Uid, DateOnly Day), int> QuotaUsed = new();
        public readonly ConcurrentDictionary<string, int> TrackCounts = new();
        public long NextUid = 10001;

        public State(IConfiguration c)
        {
            DataDir = Path.GetFullPath(c["DataDir"] ?? Path.Combine(Path.GetTempPath(), "StudioServer"));
            MusicDir = Path.GetFullPath(c["MusicDir"] ?? Path.Combine(DataDir, "music"));
            RepliesDir = Path.GetFullPath(c["RepliesDir"] ?? Path.Combine(DataDir, "replies"));
            UpdateVersion = string.IsNullOrWhiteSpace(c["UpdateVersion"]) ? null : c["UpdateVersion"]!.Trim();
            VideoSave = bool.TryParse(c["VideoSave"], out var v) && v;
            DailyQuota = int.TryParse(c["DailyQuota"], out var q) ? q : 10;
            QrExpireSeconds = int.TryParse(c["QrExpireSeconds"], out var e) ? e : 120;
            foreach (var d in new[] { DataDir, MusicDir, RepliesDir })
                Directory.CreateDirectory(d);
        }

        /// <summary>The caller's user from the raw Authorization header ("Bearer " stripped), or null.</summary>
        public User? UserOf(HttpRequest req)
        {
            var t = Token(req);
            lock (Lock) return t != null && UsersByToken.TryGetValue(t, out var u) ? u : null;
        }

        public static string? Token(HttpRequest req)
        {
            var t = req.Headers.Authorization.ToString().Trim();
            if (t.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) t = t[7..].Trim();
            return t.Length == 0 ? null : t;
        }

        /// <summary>Signs a phone in: finds or makes its user and issues a new token.</summary>
        public object SignIn(string phone)
        {
            lock (Lock)
            {
                if (!UsersByPhone.TryGetValue(phone, out var u))
                    UsersByPhone[phone] = u = new User { Uid = NextUid++, Phone = phone, NickName = "用户" + phone[^4..] };
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                UsersByToken[token] = u;
                return new
                {
                    accessToken = token,
                    expireTime = DateTime.Now.AddDays(30).ToString("yyyy-MM-dd HH:mm:ss"),
                    userInfo = new { uid = u.Uid, name = u.Phone, nickName = u.NickName, phone = u.Phone, gender = 0, email = "", cover = "", level = 0, exp = 0 }
                };
            }
        }
    }

    static IResult Ok(object? data, string msg = "操作成功") => Results.Json(new { code = 200, msg, data });
    static IResult Fail(int code, string msg) => Results.Json(new { code, msg, data = (object?)null });
    static string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    static async Task<JsonObject> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    static string Str(JsonObject o, string key) => o[key] is JsonValue v ? v.ToString() : "";

    // ───────── sign-in: SMS and QR ─────────

    static void MapAuth(WebApplication app, State s)
    {
        app.MapPost("/api/auth/sms", async (HttpRequest r) =>
        {
            var phone = Str(await Body(r), "phone").Trim();
            if (phone.Length != 11 || phone[0] != '1' || !phone.All(char.IsDigit))
                return Fail(400, "手机号格式不正确");
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            lock (s.Lock) s.SmsCodes[phone] = (code, DateTime.UtcNow.AddMinutes(5));
            Console.WriteLine($"[StudioServer] SMS code for {phone}: {code}");
            return Ok(null, "验证码已发送");
        });

        app.MapPost("/api/auth/phone/login", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var phone = Str(b, "phone").Trim();
            var code = Str(b, "code").Trim();
            lock (s.Lock)
            {
                if (!s.SmsCodes.TryGetValue(phone, out var sent) || sent.Expires < DateTime.UtcNow || sent.Code != code)
                    return Fail(400, "验证码错误或已过期");
                s.SmsCodes.Remove(phone);
            }
            return Ok(s.SignIn(phone), "登录成功");
        });

        app.MapPost("/api/auth/qrcode/create", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var challenge = Str(b, "challenge");
            if (challenge.Length == 0) return Fail(400, "缺少 challenge");
            var ticket = Guid.NewGuid().ToString("N");
            lock (s.Lock)
                s.Tickets[ticket] = new QrTicket { Challenge = challenge, ClientName = Str(b, "clientName"), ExpiresAt = DateTime.UtcNow.AddSeconds(s.QrExpireSeconds) };
            return Ok(new { ticket, qrContent = $"{BaseUrl(r)}/qrlogin?ticket={ticket}", expireSeconds = s.QrExpireSeconds });
        });

        app.MapGet("/api/auth/qrcode/status", (string? ticket, string? verifier) =>
        {
            lock (s.Lock)
            {
                if (ticket == null || !s.Tickets.TryGetValue(ticket, out var t) || (t.ExpiresAt < DateTime.UtcNow && t.Status != 2))
                    return Fail(410, "登录码已失效，请刷新二维码");
                // PKCE S256: the challenge is base64url(SHA-256(verifier text)).
                var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier ?? "")))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (hash != t.Challenge)
                    return Fail(403, "登录校验失败");
                var left = Math.Max(0, (int)(t.ExpiresAt - DateTime.UtcNow).TotalSeconds);
                return Ok(new { status = t.Status, clientName = t.ClientName, expireSeconds = left, login = t.Login });
            }
        });

        // stand-in only: the phone app scanned and confirmed the ticket (signs that phone in)
        app.MapPost("/standin/qrcode/scan", (string ticket, string? phone) =>
        {
            lock (s.Lock)
            {
                if (!s.Tickets.TryGetValue(ticket, out var t) || t.ExpiresAt < DateTime.UtcNow)
                    return Fail(410, "登录码已失效");
                t.Login = s.SignIn(string.IsNullOrWhiteSpace(phone) ? "13800000000" : phone);
                t.Status = 2;
                return Ok(null);
            }
        });

        // stand-in only: the last code sent to a phone (it is also printed on the console)
        app.MapGet("/standin/sms/last", (string phone) =>
        {
            lock (s.Lock)
                return s.SmsCodes.TryGetValue(phone, out var c) ? Ok(new { phone, code = c.Code }) : Fail(404, "没有发给该手机号的验证码");
        });
    }

    // ───────── categories, uploads, posts, exception log ─────────

    static readonly string CatalogDir = Path.Combine(AppContext.BaseDirectory, "catalog");
    static JsonNode Catalog(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(CatalogDir, file)))!;

    static IEnumerable<JsonNode> Flatten(JsonArray types) =>
        types.Where(t => t != null).SelectMany(t => new[] { t! }.Concat(t!["childList"] is JsonArray c ? Flatten(c) : []));

    static void MapContent(WebApplication app, State s)
    {
        app.MapGet("/api/youshu/v1/video/video/type", () => Ok(Catalog("video-types.json")));

        async Task<IResult> Upload(HttpRequest r, string folder, string defaultExt)
        {
            if (s.UserOf(r) == null) return Results.StatusCode(401);
            if (!r.HasFormContentType) return Fail(400, "缺少文件");
            var form = await r.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0) return Fail(400, "缺少文件");
            var ext = Path.GetExtension(file.FileName);
            var name = Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(ext) ? defaultExt : ext.ToLowerInvariant());
            Directory.CreateDirectory(Path.Combine(s.DataDir, folder));
            await using (var fs = File.Create(Path.Combine(s.DataDir, folder, name)))
                await file.CopyToAsync(fs);
            return Ok(new { name, url = $"{folder}/{name}" }, "上传成功");
        }

        // An unknown token gets a 401 with an empty body, as a gateway would answer.
        app.MapPost("/api/youshu/v1/app/upload/video", (HttpRequest r) => Upload(r, "videos", ".mp4"));
        app.MapPost("/api/youshu/v1/app/upload/cover", (HttpRequest r) => Upload(r, "covers", ".png"));

        app.MapPost("/api/youshu/v1/video/video/up", async (HttpRequest r) =>
        {
            var u = s.UserOf(r);
            if (u == null) return Fail(401, "登录已失效");
            var b = await Body(r);
            long.TryParse(Str(b, "typeId"), out var typeId);
            var known = Flatten(Catalog("video-types.json").AsArray()).Any(t => (long?)t["id"] == typeId);
            if (!known) return Fail(400, "视频分类不存在");
            if (Str(b, "url").Length == 0 || Str(b, "cover").Length == 0 || Str(b, "title").Trim().Length == 0)
                return Fail(400, "标题、封面和视频地址不能为空");
            var v = new Video
            {
                Vid = Guid.NewGuid().ToString("N")[..12], OwnerUid = u.Uid, Title = Str(b, "title").Trim(),
                Description = Str(b, "describe"), Source = Str(b, "source"), Cover = Str(b, "cover"), Url = Str(b, "url"),
                TypeId = typeId, CreatedAt = DateTime.Now, Status = 2
            };
            lock (s.Lock) s.Videos.Add(v);
            return Ok(new { vid = v.Vid }, "发布成功");
        });

        app.MapGet("/api/reportblack/ugc/video/list", (HttpRequest r, int? page, int? pageSize, string? keyword) =>
        {
            var u = s.UserOf(r);
            if (u == null) return Fail(401, "登录已失效");
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 20, 1, 100);
            lock (s.Lock)
            {
                var mine = s.Videos.Where(v => v.OwnerUid == u.Uid
                        && (string.IsNullOrWhiteSpace(keyword)
                            || v.Title.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase)
                            || v.Description.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(v => v.CreatedAt).ToList();
                var items = mine.Skip((p - 1) * size).Take(size).Select(v => new
                {
                    vid = v.Vid, title = v.Title, description = v.Description, cover = v.Cover, url = v.Url,
                    createdAt = v.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), status = v.Status, playCount = 0L
                }).ToList();
                return Ok(new { total = mine.Count, items });
            }
        });

        IResult SetStatus(HttpRequest r, JsonObject b, int from, int to, string msg)
        {
            var u = s.UserOf(r);
            if (u == null) return Fail(401, "登录已失效");
            lock (s.Lock)
            {
                var v = s.Videos.FirstOrDefault(x => x.Vid == Str(b, "vid") && x.OwnerUid == u.Uid);
                if (v == null) return Fail(404, "作品不存在");
                if (v.Status != from) return Fail(400, "作品当前状态不能执行该操作");
                v.Status = to;
                return Ok(null, msg);
            }
        }

        app.MapPost("/api/reportblack/ugc/video/offline", async (HttpRequest r) => SetStatus(r, await Body(r), 2, 3, "已下架"));
        app.MapPost("/api/reportblack/ugc/video/release", async (HttpRequest r) => SetStatus(r, await Body(r), 3, 2, "已重新上架"));

        app.MapPost("/api/renronia/v1/app/log/exception/create", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Str(b, "deviceModel")}: {Str(b, "exceptionContent").ReplaceLineEndings(" ")}{Environment.NewLine}";
            lock (s.Lock) File.AppendAllText(Path.Combine(s.DataDir, "exceptions.log"), line);
            return Ok(null);
        });
    }

    // ───────── music catalog ─────────

    static readonly string[] AudioExtensions = [".mp3", ".wav", ".m4a", ".ogg", ".flac", ".aac"];

    static void MapMusic(WebApplication app, State s)
    {
        // Categories are the music folder's subfolders in name order (id = position + 1); tracks are
        // their audio files in name order, numbered across the whole catalog.
        List<(long Id, string Code, string Dir)> Categories() =>
            Directory.GetDirectories(s.MusicDir).OrderBy(d => d, StringComparer.Ordinal)
                .Select((d, i) => ((long)i + 1, Path.GetFileName(d), d)).ToList();

        List<object> Tracks(string baseUrl, long? categoryId, string? keyword)
        {
            var list = new List<object>();
            long id = 0;
            foreach (var c in Categories())
            {
                foreach (var f in Directory.GetFiles(c.Dir).Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.Ordinal))
                {
                    id++;
                    var title = Path.GetFileNameWithoutExtension(f);
                    if (categoryId is > 0 && categoryId != c.Id) continue;
                    if (!string.IsNullOrWhiteSpace(keyword) && !title.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase)
                        && !c.Code.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(new
                    {
                        id, categoryId = c.Id, categoryCode = c.Code, categoryName = c.Code, title, artist = "", mood = "", tags = c.Code,
                        url = $"{baseUrl}/music/files/{Uri.EscapeDataString(c.Code)}/{Uri.EscapeDataString(Path.GetFileName(f))}",
                        durationMs = WavDurationMs(f), isFeatured = 0, isBuiltin = false
                    });
                }
            }
            return list;
        }

        app.MapGet("/api/reportblack/music/categories", () =>
            Ok(Categories().Select(c => new
            {
                id = c.Id, code = c.Code, name = c.Code, icon = "", description = "",
                trackCount = Directory.GetFiles(c.Dir).Count(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            })));

        app.MapGet("/api/reportblack/music/list", (HttpRequest r, int? page, int? pageSize, long? categoryId, string? keyword) =>
        {
            var all = Tracks(BaseUrl(r), categoryId, keyword);
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 200, 1, 500);
            return Ok(new { total = all.Count, page = p, pageSize = size, totalPage = (all.Count + size - 1) / size, items = all.Skip((p - 1) * size).Take(size) });
        });

        app.MapPost("/api/reportblack/music/play/{id:long}", (long id) => { s.TrackCounts.AddOrUpdate("play:" + id, 1, (_, n) => n + 1); return Ok(null); });
        app.MapPost("/api/reportblack/music/use/{id:long}", (long id) => { s.TrackCounts.AddOrUpdate("use:" + id, 1, (_, n) => n + 1); return Ok(null); });

        app.MapGet("/music/files/{category}/{file}", (string category, string file) =>
        {
            var path = Path.GetFullPath(Path.Combine(s.MusicDir, category, file));
            return path.StartsWith(s.MusicDir + Path.DirectorySeparatorChar) && File.Exists(path)
                ? Results.File(path, ContentType(path)) : Results.NotFound();
        });
    }

    /// <summary>Length of a PCM WAV from its header (byte rate and data size); 0 for other files.</summary>
    static int WavDurationMs(string path)
    {
        if (!path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) return 0;
        try
        {
            using var br = new BinaryReader(File.OpenRead(path));
            if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "RIFF") return 0;
            br.ReadInt32();
            br.ReadBytes(4); // WAVE
            int byteRate = 0;
            while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
            {
                var id = Encoding.ASCII.GetString(br.ReadBytes(4));
                var size = br.ReadInt32();
                if (id == "fmt ") { var fmt = br.ReadBytes(size); byteRate = BitConverter.ToInt32(fmt, 8); }
                else if (id == "data") return byteRate > 0 ? (int)(size * 1000L / byteRate) : 0;
                else br.BaseStream.Seek(size, SeekOrigin.Current);
            }
        }
        catch (IOException) { }
        return 0;
    }

    static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg", ".wav" => "audio/wav", ".m4a" => "audio/mp4", ".ogg" => "audio/ogg", ".flac" => "audio/flac",
        ".aac" => "audio/aac", ".mp4" => "video/mp4", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg",
        _ => "application/octet-stream"
    };

    // ───────── membership, products, payment, quota ─────────

    static void MapPayment(WebApplication app, State s)
    {
        IResult Unauthorized() => Results.Json(new { msg = "登录状态已失效，请重新登录。" }, statusCode: 401);

        // The studio API's copy and the AI chat badge's copy (/api/payment/membership/status) are one path.
        app.MapGet("/api/payment/membership/status", (HttpRequest r) =>
            s.UserOf(r) == null ? Unauthorized()
                : Results.Json(new { isVip = false, startTime = (string?)null, endTime = (string?)null, expireTime = (string?)null, isExpired = false, msg = "未开通会员" }));

        app.MapGet("/api/payment/product/categories", (HttpRequest r) =>
            s.UserOf(r) == null ? Unauthorized() : Results.Json(Catalog("membership-categories.json")));

        app.MapGet("/api/payment/product/list", (HttpRequest r, long? categoryId) =>
            s.UserOf(r) == null ? Unauthorized()
                : Results.Json(Catalog("products.json").AsArray().Where(p => categoryId == null || (long?)p!["categoryId"] == categoryId)));

        app.MapGet("/api/payment/product/detail/{id:long}", (HttpRequest r, long id) =>
        {
            if (s.UserOf(r) == null) return Unauthorized();
            var p = Catalog("products.json").AsArray().FirstOrDefault(x => (long?)x!["id"] == id);
            return p == null ? Results.Json(new { msg = "未找到对应的会员套餐。" }, statusCode: 404) : Results.Json(p);
        });

        app.MapPost("/api/payment/create-order", async (HttpRequest r) =>
        {
            var u = s.UserOf(r);
            if (u == null) return Results.Json(new { code = 401, msg = "登录已失效" }, statusCode: 401);
            var form = r.HasFormContentType ? await r.ReadFormAsync() : null;
            long.TryParse(form?["productId"], out var productId);
            var p = Catalog("products.json").AsArray().FirstOrDefault(x => (long?)x!["id"] == productId);
            if (p == null) return Fail(404, "商品不存在");
            var o = new Order { OrderNo = DateTime.Now.ToString("yyyyMMddHHmmss") + RandomNumberGenerator.GetInt32(100000, 999999), Uid = u.Uid, Product = p.AsObject() };
            lock (s.Lock) s.Orders[o.OrderNo] = o;
            return Ok(new { orderNo = o.OrderNo, productName = (string?)p["productName"], orderAmount = (decimal?)p["originalPrice"], payAmount = (decimal?)p["currentPrice"] }, "下单成功");
        });

        async Task<(Order? Order, string Method, IResult? Error)> OrderFromForm(HttpRequest r)
        {
            var u = s.UserOf(r);
            if (u == null) return (null, "", Results.Json(new { code = 401, msg = "登录已失效" }, statusCode: 401));
            var form = r.HasFormContentType ? await r.ReadFormAsync() : null;
            var method = form?["paymentMethod"].ToString() ?? "";
            lock (s.Lock)
                if (!s.Orders.TryGetValue(form?["orderNo"].ToString() ?? "", out var o) || o.Uid != u.Uid)
                    return (null, method, Fail(404, "订单不存在"));
                else return (o, method, null);
        }

        app.MapPost("/api/payment/pay-qr", async (HttpRequest r) =>
        {
            var (o, method, err) = await OrderFromForm(r);
            if (err != null) return err;
            if (method is not ("WECHAT" or "ALIPAY")) return Fail(400, "支付方式只能是 ALIPAY 或 WECHAT");
            o!.PaymentMethod = method;
            return Ok(new
            {
                orderNo = o.OrderNo, paymentMethod = method, qrCodeUrl = $"{BaseUrl(r)}/standin/pay/{method.ToLowerInvariant()}/{o.OrderNo}",
                payAmount = (decimal?)o.Product["currentPrice"], expireTime = DateTime.Now.AddMinutes(15).ToString("yyyy-MM-dd HH:mm:ss")
            });
        });

        app.MapPost("/api/payment/pay", async (HttpRequest r) =>
        {
            var (o, method, err) = await OrderFromForm(r);
            if (err != null) return err;
            if (method is not ("WECHAT" or "ALIPAY")) return Fail(400, "支付方式只能是 ALIPAY 或 WECHAT");
            o!.PaymentMethod = method;
            return Ok(new { orderNo = o.OrderNo, paymentMethod = method, payUrl = $"{BaseUrl(r)}/standin/pay/{method.ToLowerInvariant()}/{o.OrderNo}" });
        });

        app.MapGet("/api/payment/channels", (HttpRequest r) =>
            s.UserOf(r) == null ? Results.Json(new { code = 401, msg = "登录已失效" }, statusCode: 401)
                : Ok(new { wechat = new { enabled = true, reason = "" }, alipay = new { enabled = true, reason = "" } }));

        app.MapGet("/api/payment/query", (HttpRequest r, string? orderNo) =>
        {
            var u = s.UserOf(r);
            if (u == null) return Results.Json(new { code = 401, msg = "登录已失效" }, statusCode: 401);
            lock (s.Lock)
            {
                if (orderNo == null || !s.Orders.TryGetValue(orderNo, out var o) || o.Uid != u.Uid) return Fail(404, "订单不存在");
                return Ok(new { orderNo = o.OrderNo, payStatus = o.PayStatus, statusText = o.PayStatus == 1 ? "已支付" : "待支付" });
            }
        });

        app.MapPost("/api/payment/verify-apple-iap", () => Fail(400, "桌面端不支持 Apple 内购"));

        object QuotaData(long uid, bool success)
        {
            s.QuotaUsed.TryGetValue((uid, DateOnly.FromDateTime(DateTime.Now)), out var used);
            return new { totalQuota = s.DailyQuota, remainingCount = Math.Max(0, s.DailyQuota - used), success };
        }

        app.MapGet("/api/payment/user/quota/remaining", (HttpRequest r) =>
        {
            var u = s.UserOf(r);
            if (u == null) return Fail(401, "登录已失效");
            lock (s.Lock) return Ok(QuotaData(u.Uid, true));
        });

        app.MapPost("/api/payment/user/quota/consume", (HttpRequest r) =>
        {
            var u = s.UserOf(r);
            if (u == null) return Fail(401, "登录已失效");
            var key = (u.Uid, DateOnly.FromDateTime(DateTime.Now));
            lock (s.Lock)
            {
                s.QuotaUsed.TryGetValue(key, out var used);
                if (used >= s.DailyQuota) return Ok(QuotaData(key.Item1, false), "今日额度已用完");
                s.QuotaUsed[key] = used + 1;
                return Ok(QuotaData(key.Item1, true));
            }
        });
    }

    // ───────── app config, AI config, model, TTS ─────────

    const string ApiKey = "standin-key-0001";
    const string ModelId = "standin-chat";

    static void MapConfigAndAi(WebApplication app, State s)
    {
        app.MapGet("/api/AppConfig/Config/app-version/latest", (string? platform) =>
            s.UpdateVersion == null
                ? Fail(404, "暂无新版本")
                : Ok(new
                {
                    platform = platform ?? "windows", versionName = s.UpdateVersion,
                    versionCode = Version.TryParse(s.UpdateVersion, out var v) ? v.Major * 10000L + v.Minor * 100 + Math.Max(0, v.Build) : 0,
                    downloadUrl = "https://www.studio-downloads.example/PelbeTro-Setup-" + s.UpdateVersion + ".exe",
                    forceUpdate = 0, description = "版本 " + s.UpdateVersion
                }));

        app.MapGet("/api/AppConfig/Config/video-save-config/current", () => Ok(new { isallowvideosave = s.VideoSave }));

        app.MapGet("/api/ai/aiconfig/app/current", (HttpRequest r) => Ok(new
        {
            id = 1, aiApiUrl = BaseUrl(r) + "/v1", aiApiKey = ApiKey, aiApiKeyLast4 = ApiKey[^4..], modelId = ModelId,
            apiFormat = "chat_completions", isEnabled = 1, requestHeaders = new { }, requestParams = new { }
        }));

        app.MapPost("/v1/chat/completions", async (HttpRequest r) =>
        {
            if (State.Token(r) != ApiKey) return Results.Json(new { error = new { message = "Incorrect API key provided", type = "invalid_request_error" } }, statusCode: 401);
            var b = await Body(r);
            var prompt = (b["messages"] as JsonArray)?.LastOrDefault(m => (string?)m?["role"] == "user") is JsonNode last ? TextOf(last["content"]) : "";
            var reply = ReplyFor(s.RepliesDir, prompt) ?? prompt;
            var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12];
            if ((bool?)b["stream"] == true)
            {
                // Streamed: one chunk per line of the reply, then [DONE].
                var sse = new StringBuilder();
                foreach (var piece in reply.Split('\n').Select((l, i) => i == 0 ? l : "\n" + l))
                    sse.Append("data: ").Append(JsonSerializer.Serialize(new { id, @object = "chat.completion.chunk", choices = new[] { new { index = 0, delta = new { content = piece } } } })).Append("\n\n");
                return Results.Text(sse.Append("data: [DONE]\n\n").ToString(), "text/event-stream", Encoding.UTF8);
            }
            return Results.Json(new
            {
                id, @object = "chat.completion", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = (string?)b["model"] ?? ModelId,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                usage = new { prompt_tokens = prompt.Length, completion_tokens = reply.Length, total_tokens = prompt.Length + reply.Length }
            });
        });

        app.MapPost("/api/v1/services/aigc/multimodal-generation/generation", async (HttpRequest r) =>
        {
            if (State.Token(r) != ApiKey) return Results.Json(new { code = "InvalidApiKey", message = "Invalid API-key provided." }, statusCode: 401);
            var b = await Body(r);
            var text = (string?)b["input"]?["text"] ?? "";
            if (string.IsNullOrWhiteSpace(text)) return Results.Json(new { code = "InvalidParameter", message = "input.text is required" }, statusCode: 400);
            var name = Guid.NewGuid().ToString("N") + ".wav";
            Directory.CreateDirectory(Path.Combine(s.DataDir, "tts"));
            var error = await Speak(text, Path.Combine(s.DataDir, "tts", name));
            if (error != null) return Results.Json(new { code = "InternalError", message = error }, statusCode: 500);
            return Results.Json(new { request_id = Guid.NewGuid().ToString(), output = new { audio = new { url = $"{BaseUrl(r)}/tts/{name}" } } });
        });
    }

    /// <summary>
    /// Time-series server fetch: the job's dataset is the reply file whose keyword occurs in the
    /// topic, read as a serialized TimeSeriesDataset; no such file fails the job.
    /// </summary>
    static void MapTimeSeries(WebApplication app, State s)
    {
        var jobs = new ConcurrentDictionary<string, object>();
        app.MapPost("/api/timeseries/fetch", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var topic = Str(b, "topic");
            if (topic.Trim().Length == 0) return Fail(400, "topic 不能为空");
            var jobId = Guid.NewGuid().ToString("N");
            JsonNode? dataset = null;
            try { dataset = ReplyFor(s.RepliesDir, topic) is string text ? JsonNode.Parse(text) : null; }
            catch (JsonException) { }
            int.TryParse(Str(b, "startYear"), out var start);
            int.TryParse(Str(b, "endYear"), out var end);
            jobs[jobId] = dataset == null
                ? new { status = "failed", progress = "抓取失败", completedYears = 0, error = $"没有“{topic}”的数据" }
                : new { status = "completed", progress = $"已完成 {end}", completedYears = Math.Max(0, end - start + 1), dataset };
            return Ok(new { jobId });
        });
        app.MapGet("/api/timeseries/fetch/{jobId}", (string jobId) =>
            jobs.TryGetValue(jobId, out var job) ? Ok(job) : Results.Json(new { status = "failed", error = "任务不存在" }, statusCode: 404));
    }

    /// <summary>The text of a chat message content: a string, or the text parts of a parts array.</summary>
    static string TextOf(JsonNode? content) => content switch
    {
        JsonValue v => v.ToString(),
        JsonArray parts => string.Join("\n", parts.Select(p => (string?)p?["text"]).Where(t => t != null)),
        _ => ""
    };

    /// <summary>The reply file whose keyword (file name without .txt) occurs in the prompt; longest keyword first.</summary>
    static string? ReplyFor(string dir, string prompt)
    {
        var file = Directory.GetFiles(dir, "*.txt")
            .Select(f => (File: f, Key: Path.GetFileNameWithoutExtension(f)))
            .Where(x => x.Key.Length > 0 && prompt.Contains(x.Key, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Key.Length).Select(x => x.File).FirstOrDefault();
        return file == null ? null : File.ReadAllText(file);
    }

    /// <summary>Speaks the text with Debian's espeak-ng into a WAV (Mandarin voice when the text has CJK); null or an error.</summary>
    static async Task<string?> Speak(string text, string wavPath)
    {
        var psi = new ProcessStartInfo("espeak-ng") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-v", text.Any(c => c >= 0x4E00 && c <= 0x9FFF) ? "cmn" : "en", "-w", wavPath, text })
            psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            var err = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return p.ExitCode == 0 && File.Exists(wavPath) ? null : "espeak-ng failed: " + err;
        }
        catch (System.ComponentModel.Win32Exception ex) { return "espeak-ng not available: " + ex.Message; }
    }

    // ───────── file host (OSS) ─────────

    static void MapFiles(WebApplication app, State s)
    {
        foreach (var folder in new[] { "videos", "covers", "tts" })
        {
            app.MapGet($"/{folder}/{{name}}", (string name) =>
            {
                var path = Path.Combine(s.DataDir, folder, Path.GetFileName(name));
                return File.Exists(path) ? Results.File(path, ContentType(path), enableRangeProcessing: true) : Results.NotFound();
            });
        }
    }
}
