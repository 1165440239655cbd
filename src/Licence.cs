using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calsavel;

// The licence client. The state on this PC comes only from the licence server's answers: an
// accepted activation or trial verification is kept as a plain token file under local app data,
// and everything else (a refusal, no answer, a token made for another PC) leaves the state None.
// Runs go through BeforeRun; a mesh-only job is not a run.
public static class Licence
{
    /// <summary>Where the licence server is when no <c>LicenceUrl</c> is set.</summary>
    public const string DefaultUrl = "https://licence.example/api/";

    public enum State { None, Trial, Active, Expired }

    /// <summary>What the server granted this PC, as kept in the token file.</summary>
    public sealed class Token
    {
        public string Key { get; set; }
        /// <summary>"trial" or "subscription".</summary>
        public string Kind { get; set; }
        public string Email { get; set; }
        /// <summary>UTC end of the licence, or null when the server gave none.</summary>
        public DateTime? Until { get; set; }
        /// <summary>The <see cref="Machine"/> the server granted it to.</summary>
        public string Machine { get; set; }
    }

    /// <summary>Thrown by the gate when the licence does not allow a run.</summary>
    public sealed class Blocked : Exception
    {
        public Blocked(string message) : base(message) { }
    }

    /// <summary>A licence server's answer. Body is always a JSON object, empty when the server
    /// sent none.</summary>
    public sealed class Answer
    {
        public bool Ok { get; set; }
        public int Status { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public JsonElement Body { get; set; }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static string? machine;
    private static bool asking;
    /// <summary>What the server said when it last refused this PC, for the state line.</summary>
    private static string? refused;

    private static string TokenPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Calsavel", "licence.json");

    /// <summary>The licence server's address: your <c>LicenceUrl</c> setting, or the default.</summary>
    public static string Api
    {
        get
        {
            var u = UserSettings.Load().LicenceUrl;
            return string.IsNullOrWhiteSpace(u) ? DefaultUrl : u.Trim();
        }
    }

    /// <summary>This PC's id as the server sees it: 16 hex characters of a hash of Windows'
    /// machine GUID (the computer name where that can't be read).</summary>
    public static string Machine => machine ??= Fingerprint();

    public static bool IsTrial => Now(out _) == State.Trial;

    /// <summary>The state on this PC and the token behind it (null for None).</summary>
    public static State Now(out Token t)
    {
        t = Read();
        // A token without a key, or one granted to another PC, counts as no licence.
        if (t == null || string.IsNullOrEmpty(t.Key) || t.Machine != Machine) { t = null; return State.None; }
        if (t.Until is DateTime u && u <= DateTime.UtcNow) return State.Expired;
        return t.Kind == "trial" ? State.Trial : State.Active;
    }

    /// <summary>No licence, an ended one, or one ending within a week.</summary>
    public static bool NeedsAttention()
    {
        var s = Now(out var t);
        if (s == State.None || s == State.Expired) return true;
        return t.Until is DateTime u && u - DateTime.UtcNow < TimeSpan.FromDays(7);
    }

    /// <summary>One line of state for the run dialog, the browser and the window.</summary>
    public static string Line()
    {
        var s = Now(out var t);
        string until = t?.Until is DateTime u ? u.ToLocalTime().ToString("d MMM yyyy") : null;
        return s switch
        {
            State.Trial => "Free trial" + (until != null ? " until " + until : "") + (string.IsNullOrEmpty(t.Email) ? "" : " (" + t.Email + ")"),
            State.Active => "Licensed, key …" + Tail(t.Key) + (until != null ? " until " + until : ""),
            State.Expired => (t.Kind == "trial" ? "Free trial ended on " : "Licence ended on ") + until,
            _ => "No licence on this PC" + (refused != null ? " · the licence server said: " + refused : ""),
        };
    }

    /// <summary>The gate every job passes. A run (run = true) needs a trial or an active licence;
    /// otherwise it throws <see cref="Blocked"/> and the licence window opens once the caller has
    /// unwound. A mesh-only job (run = false) always passes.</summary>
    public static void BeforeRun(bool run)
    {
        if (!run) return;
        var s = Now(out var t);
        if ((s == State.Trial || s == State.Active) && Confirmed(t)) return;
        string why = s == State.Expired ? Line() + ": runs need a licence." : "Runs need a licence: start the free trial or enter a key.";
        Ask(why);
        throw new Blocked(why);
    }

    /// <summary>The gate for a batch, asked once before any of its n runs is queued.</summary>
    public static void EnsureRuns(int n)
    {
        if (n <= 0) return;
        var s = Now(out var t);
        if ((s == State.Trial || s == State.Active) && Confirmed(t)) return;
        string why = (n == 1 ? "This run needs" : $"These {n} runs need") + " a licence"
            + (s == State.Expired ? " (" + Line() + ")." : ": start the free trial or enter a key.");
        Ask(why);
        throw new Blocked(why);
    }

    /// <summary>The server confirms the token kept here before runs go: only its yes counts.</summary>
    private static bool Confirmed(Token t) =>
        Task.Run(() => Post("validate", new { key = t.Key, kind = t.Kind, machine = Machine })).GetAwaiter().GetResult().Ok;

    /// <summary>licence.json beside a request, so the service that reads it knows what this PC holds.</summary>
    public static void WriteSidecar(string dir)
    {
        try
        {
            var s = Now(out var t);
            Disk.WriteAllText(Path.Combine(dir, "licence.json"), JsonSerializer.Serialize(new
            {
                state = s.ToString().ToLowerInvariant(), trial = s == State.Trial,
                key = t?.Key, email = t?.Email, until = t?.Until?.ToString("u"), machine = Machine, api = Api,
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        // Without a sidecar the request simply carries no licence.
        catch (Exception e) { Log.Write("licence sidecar: " + e.Message); }
    }

    /// <summary>Send a key; on the server's yes, keep what it granted.</summary>
    public static async Task<Answer> Activate(string key)
    {
        var a = await Post("activate", new { key = key?.Trim(), machine = Machine, host = Environment.MachineName }).ConfigureAwait(false);
        return a.Ok ? Keep(a, key?.Trim(), null) : Refused(a);
    }

    /// <summary>Release this seat on the server and forget the licence here, whatever the server says.</summary>
    public static async Task<Answer> Deactivate()
    {
        var t = Read();
        if (t == null || string.IsNullOrEmpty(t.Key))
            return Fail(0, "none", "There is no licence on this PC to release.");
        var a = await Post("deactivate", new { key = t.Key, machine = Machine }).ConfigureAwait(false);
        Forget();
        return a;
    }

    /// <summary>Ask the server to send a trial code to an email.</summary>
    public static async Task<Answer> TrialStart(string email)
    {
        var a = await Post("trial/start", new { email = email?.Trim(), machine = Machine, host = Environment.MachineName }).ConfigureAwait(false);
        return a.Ok ? a : Refused(a);
    }

    /// <summary>Send the emailed code; on the server's yes, keep the trial it granted.</summary>
    public static async Task<Answer> TrialVerify(string email, string code)
    {
        var a = await Post("trial/verify", new { email = email?.Trim(), code = code?.Trim(), machine = Machine }).ConfigureAwait(false);
        return a.Ok ? Keep(a, null, email?.Trim()) : Refused(a);
    }

    private static Answer Refused(Answer a)
    {
        refused = string.IsNullOrEmpty(a.Message) ? a.Error : a.Message;
        return a;
    }

    public static void Show() => Show((string?)null);

    /// <summary>The licence window: the state, a key to activate, or a free trial started with an
    /// email and the code sent to it. A note, when given, stands at the top (why it opened).</summary>
    public static void Show(string? note)
    {
        using var f = Ui.NewForm("Licence");
        var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
        Label Say(string s, Color c, bool bold = false) => new()
        {
            Text = s, AutoSize = true, UseMnemonic = false, ForeColor = c, MaximumSize = new Size(Ui.Px(440), 0),
            Font = new Font("Segoe UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)),
        };
        Button Btn(string s) => new() { Text = s, AutoSize = true, MinimumSize = new Size(Ui.Px(100), 0) };
        FlowLayoutPanel Row(params Control[] cs)
        {
            var r = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
            r.Controls.AddRange(cs);
            return r;
        }

        if (!string.IsNullOrEmpty(note)) col.Controls.Add(Say(note, Ui.Amber, true));
        var state = Say(Line(), SystemColors.ControlText, true);
        col.Controls.Add(state);
        col.Controls.Add(Say("Licence server: " + Api, Ui.Note));

        col.Controls.Add(Say("Licence key", SystemColors.ControlText, true));
        var key = new TextBox { Width = Ui.Px(300) };
        var activate = Btn("Activate");
        col.Controls.Add(Row(key, activate));

        col.Controls.Add(Say("Free trial: a code is sent to your email", SystemColors.ControlText, true));
        var email = new TextBox { Width = Ui.Px(300) };
        var send = Btn("Send code");
        col.Controls.Add(Row(email, send));
        var code = new TextBox { Width = Ui.Px(120) };
        var verify = Btn("Start trial");
        col.Controls.Add(Row(Say("Code", SystemColors.ControlText), code, verify));

        var said = Say("", Ui.Note);
        col.Controls.Add(said);

        var release = Btn("Deactivate on this PC");
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(Ui.Px(80), 0) };
        f.CancelButton = close;
        var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Padding = new Padding(0, Ui.Px(8), 0, 0) };
        bar.Controls.AddRange(new Control[] { close, release });
        col.Controls.Add(bar);
        f.Controls.Add(col);
        foreach (var l in col.Controls.OfType<Label>()) Ui.Wrap(l);

        var buttons = new[] { activate, send, verify, release };
        void Refresh()
        {
            state.Text = Line();
            Ui.Wrap(state);
            release.Visible = Read() != null;
        }
        // One server call at a time; its answer goes under the fields, and the state line is read
        // again from the token file afterwards.
        async void Call(Func<Task<Answer>> call, string done)
        {
            foreach (var b in buttons) b.Enabled = false;
            said.ForeColor = Ui.Note; said.Text = "Asking the licence server…"; Ui.Wrap(said);
            Answer a;
            try { a = await call(); }
            catch (Exception e) { a = Fail(0, "error", e.Message); }
            // The window may have been closed while the server was being asked.
            if (f.IsDisposed) return;
            said.ForeColor = a.Ok ? SystemColors.ControlText : Ui.Amber;
            said.Text = a.Ok ? (string.IsNullOrEmpty(a.Message) ? done : a.Message) : (string.IsNullOrEmpty(a.Message) ? a.Error : a.Message);
            Ui.Wrap(said);
            foreach (var b in buttons) b.Enabled = true;
            Refresh();
        }
        activate.Click += (_, __) => Call(() => Activate(key.Text), "Activated on this PC.");
        send.Click += (_, __) => Call(() => TrialStart(email.Text), "A code is on its way to " + email.Text.Trim() + ".");
        verify.Click += (_, __) => Call(() => TrialVerify(email.Text, code.Text), "The free trial has started on this PC.");
        release.Click += (_, __) => Call(Deactivate, "Released: this PC holds no licence now.");
        f.AcceptButton = activate;
        key.Enter += (_, __) => f.AcceptButton = activate;
        email.Enter += (_, __) => f.AcceptButton = send;
        code.Enter += (_, __) => f.AcceptButton = verify;
        Refresh();
        f.ShowDialog(Ui.Owner);
    }

    /// <summary>Open the window with why a run was refused, after the caller has unwound: the gate
    /// itself never waits on the user, so a refused run inside a transaction or an automation call
    /// comes back at once. A window already open or pending is not opened again.</summary>
    private static void Ask(string why)
    {
        Log.Write("licence: " + why);
        var ctx = SynchronizationContext.Current;
        if (asking || ctx is not WindowsFormsSynchronizationContext) return;
        asking = true;
        ctx.Post(_ =>
        {
            try { Show(why); }
            catch (Exception e) { Log.Write("licence window: " + e.Message); }
            finally { asking = false; }
        }, null);
    }

    private static async Task<Answer> Post(string path, object body)
    {
        string api = Api;
        try
        {
            var url = new Uri(new Uri(api.EndsWith("/") ? api : api + "/"), path);
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var r = await Http.PostAsync(url, content).ConfigureAwait(false);
            string text = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
            int status = (int)r.StatusCode;
            JsonElement b;
            try
            {
                using var d = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                b = d.RootElement.ValueKind == JsonValueKind.Object ? d.RootElement.Clone() : Empty();
            }
            catch (JsonException)
            {
                return Fail(status, "bad_answer", $"The licence server's answer ({status}) was not JSON.");
            }
            string? Str(string n) => b.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            bool ok = r.IsSuccessStatusCode;
            var a = new Answer
            {
                Ok = ok, Status = status, Body = b,
                Error = Str("error") ?? (ok ? null : "http_" + status),
                Message = Str("message") ?? (ok ? "" : $"The licence server answered {status} {r.ReasonPhrase}."),
            };
            if (!ok) Log.Write($"licence {path}: {status} {a.Error}: {a.Message}");
            return a;
        }
        catch (Exception e)
        {
            Log.Write($"licence {path}: {e.Message}");
            return Fail(0, "unreachable", "The licence server at " + api + " could not be reached: " + e.Message);
        }
    }

    /// <summary>Keep what an accepted answer granted. An answer without a key grants nothing.</summary>
    private static Answer Keep(Answer a, string? sentKey, string? email)
    {
        string? Str(string n) => a.Body.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        string? key = Str("key") ?? sentKey;
        if (string.IsNullOrEmpty(key))
            return Fail(a.Status, "bad_answer", "The licence server said yes but granted no key.");
        DateTime? until = DateTime.TryParse(Str("until"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var u) ? u : null;
        var t = new Token
        {
            Key = key, Kind = (Str("kind") ?? (email != null ? "trial" : "subscription")) == "trial" ? "trial" : "subscription",
            Email = Str("email") ?? email, Until = until, Machine = Machine,
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
            Disk.WriteAllText(TokenPath, JsonSerializer.Serialize(t, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e)
        {
            Log.Write("licence token: " + e.Message);
            return Fail(a.Status, "not_saved", "The licence was granted but could not be saved on this PC: " + e.Message);
        }
        return a;
    }

    private static Token? Read()
    {
        try { return File.Exists(TokenPath) ? JsonSerializer.Deserialize<Token>(File.ReadAllText(TokenPath)) : null; }
        catch (Exception e) { Log.Write("licence token: " + e.Message); return null; }
    }

    private static void Forget()
    {
        try { if (File.Exists(TokenPath)) File.Delete(TokenPath); }
        catch (Exception e) { Log.Write("licence token: " + e.Message); }
    }

    private static Answer Fail(int status, string error, string message) =>
        new() { Ok = false, Status = status, Error = error, Message = message, Body = Empty() };

    private static JsonElement Empty()
    {
        using var d = JsonDocument.Parse("{}");
        return d.RootElement.Clone();
    }

    private static string Tail(string key) => key.Length <= 4 ? key : key.Substring(key.Length - 4);

    private static string Fingerprint()
    {
        string? id = null;
        try
        {
            using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            id = k?.GetValue("MachineGuid") as string;
        }
        catch { }
        if (string.IsNullOrEmpty(id)) id = Environment.MachineName;
        using var sha = SHA256.Create();
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes("calsavel|" + id));
        return string.Concat(h.Take(8).Select(x => x.ToString("x2")));
    }
}
