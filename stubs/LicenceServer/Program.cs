// A stand-in for the licence server that always refuses. It listens on http://127.0.0.1:<port>/
// (port from the first argument, 8765 by default) and answers every request, whatever its path
// or body, with a non-2xx status and a JSON error body {"error": ..., "message": ...}. It makes no
// key and grants no licence or trial, so a client pointed at it stays without a licence.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Calsavel.LicenceServer;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 8765;
        if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535))
        {
            Console.Error.WriteLine("usage: LicenceServer [port]   (default 8765)");
            return 2;
        }
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Console.WriteLine($"licence server stand-in (refuses everything) on http://127.0.0.1:{port}/");
        while (true)
        {
            HttpListenerContext c;
            try { c = http.GetContext(); }
            catch (HttpListenerException) { break; }
            try { Answer(c); }
            catch (Exception e) { Console.Error.WriteLine("answer failed: " + e.Message); }
        }
        return 0;
    }

    static void Answer(HttpListenerContext c)
    {
        var q = c.Request;
        // The body is read (and dropped) so the client is never cut off mid-send.
        using (var r = new StreamReader(q.InputStream, Encoding.UTF8)) r.ReadToEnd();
        string path = q.Url.AbsolutePath.Trim('/');
        // The client's address may carry a prefix (such as /api/), so only the end of the path counts.
        string what = path.EndsWith("trial/start") ? "trial start"
                    : path.EndsWith("trial/verify") ? "trial verify"
                    : path.EndsWith("deactivate") ? "deactivate"
                    : path.EndsWith("activate") ? "activate"
                    : path.EndsWith("validate") ? "validate"
                    : null;
        int status; string error, message;
        if (q.HttpMethod != "POST" || what == null)
        {
            status = what == null ? 404 : 405;
            error = what == null ? "not_found" : "method_not_allowed";
            message = $"This licence server stand-in knows no {q.HttpMethod} /{path}.";
        }
        else
        {
            status = 403;
            error = "refused";
            message = $"The licence server refused the {what}: this is a stand-in that grants no licence or trial.";
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {q.HttpMethod} /{path} -> {status} {error}");
        byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"" + error + "\",\"message\":\"" + Json(message) + "\"}");
        var s = c.Response;
        s.StatusCode = status;
        s.ContentType = "application/json; charset=utf-8";
        s.ContentLength64 = body.Length;
        s.OutputStream.Write(body, 0, body.Length);
        s.Close();
    }

    /// <summary>The inside of a JSON string: quotes, backslashes and control characters escaped.</summary>
    static string Json(string s)
    {
        var b = new StringBuilder();
        foreach (char ch in s)
            b.Append(ch == '"' ? "\\\"" : ch == '\\' ? "\\\\" : ch < ' ' ? $"\\u{(int)ch:x4}" : ch.ToString());
        return b.ToString();
    }
}
