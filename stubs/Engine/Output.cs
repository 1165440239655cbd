// Stand-in for the solver engine and its job watcher: the plain file writers its pictures and
// reports need, with no imaging or office library - a PNG encoder, a flat-shaded triangle raster,
// a text-only PDF and a minimal Word file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Calsavel.Engine;

sealed class Image
{
    public readonly int W, H;
    public readonly byte[] Rgb;
    readonly double[] z;
    public Image(int w, int h) { W = w; H = h; Rgb = Enumerable.Repeat((byte)255, w * h * 3).ToArray(); z = Enumerable.Repeat(double.MaxValue, w * h).ToArray(); }

    public void Set(int x, int y, (byte r, byte g, byte b) c) { if (x < 0 || y < 0 || x >= W || y >= H) return; int o = 3 * (y * W + x); Rgb[o] = c.r; Rgb[o + 1] = c.g; Rgb[o + 2] = c.b; }

    /// <summary>Cool to warm over t in 0..1.</summary>
    public static (byte, byte, byte) Ramp(double t)
    {
        t = double.IsNaN(t) ? 0 : Math.Max(0, Math.Min(1, t));
        double[][] s = { new[] { 0.23, 0.30, 0.75 }, new[] { 0.35, 0.70, 0.90 }, new[] { 0.55, 0.85, 0.45 }, new[] { 0.98, 0.85, 0.30 }, new[] { 0.85, 0.20, 0.15 } };
        double u = t * (s.Length - 1); int i = (int)Math.Min(s.Length - 2, u); double v = u - i;
        byte C(int k) => (byte)(255 * (s[i][k] + v * (s[i + 1][k] - s[i][k])));
        return (C(0), C(1), C(2));
    }

    /// <summary>Triangles seen along view (orthographic), each in the colour of its value, shaded by
    /// how squarely it faces the viewer; the nearest wins.</summary>
    public static Image Render(List<(Tri t, double v)> tris, V view, V up, int size = 640)
    {
        view = view.Unit; V right = V.Cross(view, up).Unit; up = V.Cross(right, view);
        var img = new Image(size, size * 3 / 4);
        if (tris.Count == 0) return img;
        double lo = tris.Min(x => x.v), hi = tris.Max(x => x.v);
        double x0 = 1e300, x1 = -1e300, y0 = 1e300, y1 = -1e300;
        foreach (var (t, _) in tris) foreach (var p in new[] { t.A, t.B, t.C })
            { x0 = Math.Min(x0, V.Dot(p, right)); x1 = Math.Max(x1, V.Dot(p, right)); y0 = Math.Min(y0, V.Dot(p, up)); y1 = Math.Max(y1, V.Dot(p, up)); }
        double sc = 0.9 * Math.Min(img.W / Math.Max(x1 - x0, 1e-12), img.H / Math.Max(y1 - y0, 1e-12));
        double ox = img.W / 2 - sc * (x0 + x1) / 2, oy = img.H / 2 + sc * (y0 + y1) / 2;
        foreach (var (t, v) in tris)
        {
            var c = Ramp(hi > lo ? (v - lo) / (hi - lo) : 0.5);
            double shade = 0.45 + 0.55 * Math.Abs(V.Dot(t.N, view));
            var col = ((byte)(c.Item1 * shade), (byte)(c.Item2 * shade), (byte)(c.Item3 * shade));
            var pts = new[] { t.A, t.B, t.C }.Select(p => (x: ox + sc * V.Dot(p, right), y: oy - sc * V.Dot(p, up), d: V.Dot(p, view))).ToArray();
            double den = (pts[1].y - pts[2].y) * (pts[0].x - pts[2].x) + (pts[2].x - pts[1].x) * (pts[0].y - pts[2].y);
            if (Math.Abs(den) < 1e-12) continue;
            for (int x = Math.Max(0, (int)pts.Min(p => p.x)); x <= Math.Min(img.W - 1, (int)pts.Max(p => p.x)); x++)
                for (int y = Math.Max(0, (int)pts.Min(p => p.y)); y <= Math.Min(img.H - 1, (int)pts.Max(p => p.y)); y++)
                {
                    double a = ((pts[1].y - pts[2].y) * (x - pts[2].x) + (pts[2].x - pts[1].x) * (y - pts[2].y)) / den;
                    double b = ((pts[2].y - pts[0].y) * (x - pts[2].x) + (pts[0].x - pts[2].x) * (y - pts[2].y)) / den;
                    if (a < -1e-6 || b < -1e-6 || a + b > 1 + 1e-6) continue;
                    double d = a * pts[0].d + b * pts[1].d + (1 - a - b) * pts[2].d;
                    int k = y * img.W + x;
                    if (d < img.z[k]) { img.z[k] = d; img.Set(x, y, col); }
                }
        }
        return img;
    }

    public byte[] Png()
    {
        using var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        var hdr = new byte[13]; Be(hdr, 0, W); Be(hdr, 4, H); hdr[8] = 8; hdr[9] = 2;
        Chunk(ms, "IHDR", hdr);
        var raw = new byte[H * (1 + 3 * W)];
        for (int y = 0; y < H; y++) Buffer.BlockCopy(Rgb, 3 * W * y, raw, y * (1 + 3 * W) + 1, 3 * W);
        using var z = new MemoryStream();
        z.WriteByte(0x78); z.WriteByte(0x9C);
        using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
        uint a = 1, b = 0; foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
        var ad = new byte[4]; Be(ad, 0, (int)((b << 16) | a)); z.Write(ad, 0, 4);
        Chunk(ms, "IDAT", z.ToArray());
        Chunk(ms, "IEND", new byte[0]);
        return ms.ToArray();
    }

    static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
    static uint[] crcTable;
    static void Chunk(Stream s, string type, byte[] data)
    {
        if (crcTable == null) { crcTable = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; crcTable[n] = c; } }
        var len = new byte[4]; Be(len, 0, data.Length); s.Write(len, 0, 4);
        var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); s.Write(td, 0, td.Length);
        uint crc = 0xFFFFFFFF; foreach (var x in td) crc = crcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
        var cb = new byte[4]; Be(cb, 0, (int)(crc ^ 0xFFFFFFFF)); s.Write(cb, 0, 4);
    }
}

static class Docs
{
    /// <summary>A text-only PDF: a title and lines, A4, Helvetica, as many pages as it takes.</summary>
    public static byte[] Pdf(string title, IEnumerable<string> lines)
    {
        static string Esc(string s)
        {
            var t = (s ?? "").Replace("·", "-").Replace("Δ", "d").Replace("±", "+/-").Replace("½", "1/2").Replace("ρ", "rho")
                .Replace("²", "2").Replace("³", "3").Replace("≈", "~").Replace("°", " deg").Replace("–", "-");
            return new string(t.Select(c => c < 128 ? c : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
        var all = new List<string> { title, "" };
        foreach (var l in lines) { var rest = l; while (rest.Length > 95) { int cut = rest.LastIndexOf(' ', 95); if (cut < 40) cut = 95; all.Add(rest.Substring(0, cut)); rest = rest.Substring(cut).TrimStart(); } all.Add(rest); }
        var pages = new List<List<string>>(); for (int i = 0; i < all.Count; i += 50) pages.Add(all.Skip(i).Take(50).ToList());
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
        var kids = new List<int>();
        foreach (var pg in pages)
        {
            var sb = new StringBuilder("BT /F1 10 Tf 50 800 Td 14 TL\n");
            foreach (var l in pg) sb.Append('(').Append(Esc(l)).Append(") Tj T*\n");
            sb.Append("ET");
            objs.Add($"<< /Length {sb.Length} >>\nstream\n{sb}\nendstream");
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R >>");
            kids.Add(objs.Count);
        }
        objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count {kids.Count} >>";
        var o = new StringBuilder("%PDF-1.4\n"); var offs = new List<int>();
        for (int i = 0; i < objs.Count; i++) { offs.Add(o.Length); o.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = o.Length;
        o.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var x in offs) o.Append(x.ToString("D10")).Append(" 00000 n \n");
        o.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(o.ToString());
    }

    /// <summary>A minimal Word document: the title as a heading, a paragraph per line.</summary>
    public static byte[] Docx(string title, IEnumerable<string> lines)
    {
        static string X(string s) => System.Security.SecurityElement.Escape(s ?? "");
        var body = new StringBuilder($"<w:p><w:r><w:rPr><w:b/><w:sz w:val=\"32\"/></w:rPr><w:t>{X(title)}</w:t></w:r></w:p>");
        foreach (var l in lines) body.Append($"<w:p><w:r><w:t xml:space=\"preserve\">{X(l)}</w:t></w:r></w:p>");
        var files = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>",
            ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>",
            ["word/document.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>",
        };
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var f in files) using (var w = new StreamWriter(z.CreateEntry(f.Key).Open(), new UTF8Encoding(false))) w.Write(f.Value);
        return ms.ToArray();
    }

    public static string H(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>A plain page: a title, rows of name/value/note, paragraphs and pictures.</summary>
    public static string Page(string title, IEnumerable<(string name, string value, string note)> rows, IEnumerable<string> paras, IEnumerable<string> pictures, string links = "")
    {
        var s = new StringBuilder("<!doctype html><html><head><meta charset='utf-8'><title>" + H(title) + "</title><style>"
            + "body{font-family:'Segoe UI',sans-serif;font-size:14px;color:#1f2937;margin:18px 22px} h1{font-size:19px}"
            + "table{border-collapse:collapse} td{padding:4px 12px 4px 0;border-top:1px solid #eef1f5;vertical-align:top} td.v{font-weight:bold;color:#1e6ec8}"
            + "p{line-height:1.45} img{max-width:100%;margin:8px 0} a{color:#1e60b0;margin-right:14px}</style></head><body><h1>" + H(title) + "</h1><table>");
        foreach (var r in rows) s.Append($"<tr><td>{H(r.name)}</td><td class='v'>{H(r.value)}</td><td>{H(r.note)}</td></tr>");
        s.Append("</table>");
        foreach (var p in paras) s.Append("<p>").Append(H(p)).Append("</p>");
        foreach (var p in pictures) s.Append($"<img src=\"{H(p)}\" alt=\"{H(p)}\">");
        s.Append(links);
        s.Append("<script>try{window.chrome.webview.postMessage(JSON.stringify({h:document.body.scrollHeight+40}))}catch(e){}</script></body></html>");
        return s.ToString();
    }
}
