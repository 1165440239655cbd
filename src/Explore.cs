using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Calsavel {
	// The backbone of the product: every single thing Calsavel can do, exposed as a small page
	// (HTML) the user reads and acts from, every capability with an exact "Ask the Tutor" question and, where
	// it helps, an Example.
	public static class Explore {
		// One thing Calsavel can do. Ask is the exact question the Tutor takes; Example the curated study to open.
		public sealed record Cap(string Group, string Title, string Text, string Ask, string Example = null);

		// The capability list. "simulate" and "get" group the rows; within, the order is below.
		static readonly Cap[] AllCaps = new Cap[] {
			new Cap("simulate", "Flow inside a part",
				"Ducts, pipes, housings, manifolds: the pressure drop and its loss coefficient, how the flow splits between outlets, where it separates.",
				"How do I set up the flow inside a part?", "expansion"),
			new Cap("simulate", "Flow around a part",
				"Wind, drag and lift, the wake behind a part; wind loads to EN 1991-1-4 over the ground, with the terrain's roughness.",
				"How do I simulate the wind on a part?", "silo"),
			new Cap("simulate", "Laminar and turbulent flow",
				"Picked automatically from the Reynolds number, or chosen yourself (laminar, k-ω SST and others).",
				"Which turbulence model should I use?"),
			new Cap("simulate", "Steady or unsteady flow",
				"The settled state, or flow that changes in time: vortex shedding behind a pole, a jet that flaps, peak loads.",
				"When do I need a transient run?"),
			new Cap("simulate", "Heat transfer",
				"For flow inside a part: heated faces and components, heat through solid bodies, contact and coatings, natural convection, radiation, the room around the part and the sun on it.",
				"How do I simulate the cooling of a part?", "heatsink"),
			new Cap("simulate", "Porous media",
				"Filters, screens and perforated plates, from a datasheet's pressure drop or the plate's open area: the flow passes through the body.",
				"How do I model a filter or a perforated plate?", "filter"),
			new Cap("simulate", "Fans",
				"At an inlet or inside the part on a work plane, from the fan's curve (Calsavel reads it from the datasheet for you).",
				"How do I add a fan from its datasheet?"),
			new Cap("simulate", "Flow sweeps and parameter studies",
				"The pressure drop against the flow (the system curve); a dimension of the part varied, and the best case found.",
				"How do I vary a dimension and find the best?", "diameter"),
			new Cap("simulate", "Assemblies",
				"An assembly becomes one part with each component a body (Inventor's Derive), and is studied like any part.",
				"How do I simulate an assembly?"),

			new Cap("get", "Numbers you can trust",
				"Every result with its ± and a plain verdict (good enough for engineering use, or what to improve); study quality checks and AI Checks of the set-up and the result.",
				"How sure is my result?"),
			new Cap("get", "Measurements",
				Edition.Heat
					? "The flow through any boundary or across any pipe, the pressure lost between two places, the force and heat of a body, its heat transfer coefficient."
					: "The flow through any boundary or across any pipe, the pressure lost between two places, the force on a body.",
				"How do I measure the flow through a branch?", "expansion"),
			new Cap("get", "The 3D view and pictures",
				(Edition.Heat ? "Velocity, pressure and temperature" : "Velocity and pressure")
					+ " on cuts anywhere, vectors, streamlines and moving particles, the mesh; pictures for the report.",
				"How do I make a cut through the flow?"),
			new Cap("get", "Videos",
				"For flow around a part: a turntable, a cut sweeping through the wake, streamlines growing.",
				"How do I make a video of the flow?"),
			new Cap("get", "Reports",
				"A 2-page summary or a full technical report, written for you from the run's numbers and pictures, in six languages.",
				"How do I make a report?"),
			new Cap("get", "Compare",
				"Two runs or two designs side by side, with what differs between them.",
				"How do I compare two designs?"),
		};

		// The capabilities this build actually has (Heat-only groups hidden in the shared build).
		public static Cap[] All => AllCaps
			.Where(c => (Edition.Heat || c.Title != "Heat transfer") && (Edition.Porous || c.Title != "Porous media"))
			.ToArray();

		// ---- the page ----

		static string Page() {
			// Titles and texts are HTML-encoded so characters like "&" or "<" cannot break the
			// markup.
			string E(string t) => System.Net.WebUtility.HtmlEncode(t);
			string A(string action) => "calsavel://" + action;

			var s = new StringBuilder();
			s.Append("<!doctype html><html><head><meta charset='utf-8'><style>\n"
				+ "body{font-family:'Segoe UI',sans-serif;font-size:14px;color:#1f2937;margin:0;padding:18px 22px;background:#fff}\n"
				+ "h1{font-size:20px;margin:0 0 4px} .lead{color:#4b5563;margin:0 0 14px;line-height:1.45}\n"
				+ "h2{font-size:12px;letter-spacing:.06em;text-transform:uppercase;color:#6b7280;margin:18px 0 6px}\n"
				+ ".row{display:flex;gap:14px;align-items:flex-start;padding:9px 0;border-top:1px solid #eef1f5}\n"
				+ ".t{flex:1} .t b{display:block;font-size:14.5px;margin-bottom:2px} .t span{color:#4b5563;line-height:1.4}\n"
				+ ".acts{white-space:nowrap;padding-top:2px} a{color:#1e60b0;text-decoration:none;margin-left:12px} a:hover{text-decoration:underline}\n"
				+ "a.ex{color:#2e7d32} .tell{margin-top:20px;padding-top:12px;border-top:1px solid #e5e7eb;color:#4b5563}\n"
				+ "</style></head><body>");
			s.Append("<h1>Explore CalsavelCFD</h1><p class='lead'>What Calsavel does. To learn more about anything here, ask the CFD Tutor: click <i>Ask the Tutor</i> on a line, or type your own question in its bar. <i>Example</i> opens a finished study with a short guided tour.</p>");

			// This array fixes the order of the sections on the page.
			var groups = new (string Key, string Title)[] { ("simulate", "What you can simulate"), ("get", "What you get out") };
			foreach (var g in groups) {
				s.Append($"<h2>{E(g.Title)}</h2>");
				// Rows keep their order from AllCaps. A Cap whose Group is not in groups is never
				// shown.
				foreach (var c in All.Where(x => x.Group == g.Key)) {
					s.Append($"<div class='row'><div class='t'><b>{E(c.Title)}</b><span>{E(c.Text)}</span></div><div class='acts'>");
					// The Example link appears only when the row names one and Examples reports it
					// available. The Ask link is always shown.
					if (c.Example != null && Examples.Available(c.Example))
						s.Append($"<a class='ex' href='{A("example/" + c.Example)}'>Example ›</a>");
					// EscapeDataString keeps spaces, "?" and quotes in the question from breaking
					// the href. Act reverses it after "ask/".
					s.Append($"<a href='{A("ask/" + Uri.EscapeDataString(c.Ask))}'>Ask the Tutor ›</a></div></div>");
				}
			}
			// The inline margins override the 12px left margin that the stylesheet gives every
			// link.
			s.Append($"<p class='tell'><a href='{A("examples")}' style='margin-left:0'>All examples ›</a> &nbsp;·&nbsp; Missing something you need? <a href='{A("tell")}' style='margin-left:4px'>Tell us ›</a></p></body></html>");
			return s.ToString();
		}

		static Form current;

		// Open the (single) Explore window. onExample(key) is called when a row's Example link is chosen.
		public static void Show(Action<string> onExample) {
			// Only one Explore window at a time. A second call brings the open one forward, and
			// nothing is rebuilt.
			if (current != null && !current.IsDisposed) { current.Activate(); return; }
			var f = Ui.NewForm("Explore CalsavelCFD");
			f.AutoSize = false;                                              // don't let the page shrink the window
			f.AutoSizeMode = AutoSizeMode.GrowOnly;
			f.MinimumSize = new System.Drawing.Size(Ui.Px(600), Ui.Px(480));
			f.ClientSize = new System.Drawing.Size(Ui.Px(760), Ui.Px(720));
			f.StartPosition = FormStartPosition.CenterScreen;
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calsavel", "explore.html");
			// Creates the Calsavel folder under LocalApplicationData so the write has somewhere to
			// go.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// The page is rewritten on every open. That way the edition flags and example
			// availability shown are the current ones.
			Disk.WriteAllText(path, Page(), Encoding.UTF8);
			var view = Web.Page(path, a => Act(f, a, onExample), null);
			view.Dock = DockStyle.Fill;
			f.Controls.Add(view);
			current = f;
			// Clearing current lets the next Show build a fresh window.
			f.FormClosed += (s, e) => current = null;
			f.Show(Ui.Owner);
			Log.Write("explore: opened");
		}

		// One click from the page: a row asks the Tutor, an Example link opens that example (onExample routes
		// it home: opens the model and starts the guided tour), "All examples" opens the picker.
		static void Act(Form f, string a, Action<string> onExample) {
			// Every action is wrapped so a failure is only logged. Nothing is thrown back into the
			// page's click handler.
			try {
				if (a.StartsWith("ask/")) {
					// Substring(4) drops "ask/". The question was escaped for the link, so it is
					// unescaped here to get back the exact text, e.g. "How%20do%20I…" becomes "How
					// do I…".
					var q = Uri.UnescapeDataString(a.Substring(4));
					Log.Write("explore: ask " + q);
					TutorBar.AskFromExplore(q);
				} else if (a.StartsWith("example/")) {
					// Substring(8) drops "example/", leaving the key that was put in the link.
					var key = a.Substring(8);
					Log.Write("explore: example " + key);
					// The window closes before onExample runs, so Explore is gone when the example
					// opens.
					f.Close();
					onExample?.Invoke(key);
				} else if (a == "examples") {
					var ex = Examples.Pick();
					// Pick returns null when nothing is chosen. Explore then stays open.
					if (ex != null) { f.Close(); onExample?.Invoke(ex.Key); }
				} else if (a == "tell") {
					var t = Ui.Ask("tell us", "What do you need Calsavel to do? (a sentence is enough: it goes to the Calsavel team with the next diagnostics)", "");
					// Empty or whitespace-only answers are not recorded. Others are stored
					// trimmed.
					if (!string.IsNullOrWhiteSpace(t)) { Coming.Record("tell-us", t.Trim()); Ui.Notice("note", "Thank you: noted.", true, f); }
				}
			} catch (Exception e) { Log.Write("explore: " + e.Message); }
		}

		// Shown once, to someone who has never opened Explore: has the flag, then marks it set. (true on the
		// very first call, after that false; so the caller can route a first run to Explore.)
		public static bool FirstTime() {
			try {
				var us = UserSettings.Load();
				// A settings file without the dictionary still works. It is created on the spot.
				us.Windows ??= new Dictionary<string, string>();
				// Only the exact value "1" counts as seen. Any other stored value is treated as
				// unseen and overwritten.
				if (us.Windows.TryGetValue("explore.seen", out var v) && v == "1") return false;
				us.Windows["explore.seen"] = "1";
				// Save comes before returning true. If it throws, the catch returns false, so a
				// failed save never reports a first run.
				us.Save();
				return true;
			} catch { return false; }   // can't read settings: never block opening Calsavel
		}

		// For the headless dump: the capability list, one line each.
		public static string TestDump() => string.Join("\n", All.Select(c => $"{c.Group} · {c.Title} · ask '{c.Ask}'" + (c.Example != null ? " · example " + c.Example : "")));
	}
}
