/*
 * Renders every GUI surface offscreen from fixed fixture data, writes PNG images and UTF-8 text
 * dumps into one folder, and finishes with a PASS or FAIL result file. Run steps through each
 * edition, state and palette, building a fresh MainWindow from a Fixture snapshot, and then calls
 * Extras for the dialogs, menus, advanced settings and logs window. Menus and control trees are
 * drawn through TreePainter.Capture and checked with exact pixel probes. A mismatched probe
 * throws, so Run's catch records the failure. Every saved file name goes into one shared list,
 * which becomes the body of result.txt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Cylavel {
	/// <summary>
	/// Developer proof: renders every surface offscreen and writes PNGs plus
	/// text dumps.
	/// </summary>
	internal static class Render {
		/// <summary>
		/// Direct-download runs render these states plus UpdateStates, and store runs render them
		/// plus "other-edition". Each name must be a case in Fixture, or Fixture throws and the
		/// whole run fails.
		/// </summary>
		private static readonly string[] States = new string[] {
			"not-linked", "linked-online", "linked-offline", "linking", "code-entry", "link-failed", "removed"
		};
		/// <summary>
		/// Rendered as full windows only for the direct edition, and reused in Extras for menu
		/// images.
		/// </summary>
		private static readonly string[] UpdateStates = new string[] {
			"update-available", "update-downloading", "update-failed"
		};

		/// <summary>A context menu that paints its items onto any Graphics.</summary>
		private sealed class PrintableMenu : ContextMenuStrip {
			/// <summary>
			/// Supplies ControlBorder for the outline. SaveMenu sets it before calling PaintTo.
			/// </summary>
			internal Palette Colors;
			/// <summary>
			/// The full target size, which can be larger than the menu itself. The fill and the
			/// border are sized to it, so it must be set before PaintTo.
			/// </summary>
			internal Size Canvas;

			/// <summary>
			/// Fills the canvas, paints each item into its own tile, places the tile at the item's
			/// bounds, and draws the border last so it sits on top of the items.
			/// </summary>
			internal void PaintTo(Graphics graphics) {
				using (SolidBrush background = new SolidBrush(BackColor)) { graphics.FillRectangle(background, 0, 0, Canvas.Width, Canvas.Height); }
				// ToolStripItem.OnPaint is protected; invoking it directly draws one item alone, so
				// every item is rendered offscreen and composited.
				MethodInfo paint = typeof(ToolStripItem).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic);
				foreach (ToolStripItem item in this.Items) {
					// Hidden or zero-sized items are skipped, because they have nothing to draw
					// and would need an empty tile.
					if (!item.Available || item.Width <= 0 || item.Height <= 0) { continue; }
					Size size = item.Size;
					using (Bitmap tile = TreePainter.Capture(size, delegate(Graphics g) {
						// Clears the tile to the menu background, so the item paints over the same
						// colour as the canvas around it.
						using (SolidBrush cleared = new SolidBrush(BackColor)) { g.FillRectangle(cleared, 0, 0, size.Width, size.Height); }
						paint.Invoke(item, new object[] { new PaintEventArgs(g, new Rectangle(Point.Empty, size)) });
					})) {
						// Bounds are in menu coordinates, so each tile lands where the layout
						// placed that item.
						graphics.DrawImageUnscaled(tile, item.Bounds.Location);
					}
				}
				// The minus one keeps the right and bottom edges inside the canvas.
				using (Pen border = new Pen(Colors.ControlBorder)) { graphics.DrawRectangle(border, 0, 0, Canvas.Width - 1, Canvas.Height - 1); }
			}
		}

		/// <summary>
		/// Returns 0 on success and 1 on any exception. The host and update checks run before
		/// anything is drawn. The window pass covers 10 direct and 8 store states, each in two
		/// palettes, which gives 36 PNGs, plus two text dumps per state from the light pass.
		/// </summary>
		internal static int Run(string dir) {
			List<string> written = new List<string>();
			// Stays null until the path resolves, so the catch writes its report only when a
			// folder path is known.
			string folder = null;
			try {
				folder = Path.GetFullPath(dir);
				Directory.CreateDirectory(folder);
				Checks.HostChecks();
				Checks.UpdateChecks();

				// The direct edition comes first, so its files are listed before the store
				// edition's.
				foreach (bool store in new bool[] { false, true }) {
					string prefix = store ? "windows-store" : "windows-direct";
					// The store edition swaps the update states for "other-edition".
					foreach (string state in store ? States.Concat(new string[] { "other-edition" }) : States.Concat(UpdateStates)) {
						foreach (Palette palette in new Palette[] { Palette.Light, Palette.Dark }) {
							using (MainWindow window = new MainWindow(palette, Startup.Normal)) {
								window.ShowSnapshot(Fixture(state, store));
								Save(folder, written, prefix + "-" + state + "-" + palette.Name + ".png", window.SaveSurface);
								// Text dumps are written only on the light pass, once per edition
								// and state.
								if (palette != Palette.Light) { continue; }
								Write(folder, written, prefix + "-" + state + ".txt", window.Dump(prefix, state));
								Write(folder, written, prefix + "-menu-" + state + ".txt", window.MenuDump());
							}
						}
					}
				}
				Extras(folder, written);
				// Lists PASS followed by each written name, in write order, on CRLF lines.
				File.WriteAllText(Path.Combine(folder, "result.txt"), "PASS\r\n" + string.Join("\r\n", written) + "\r\n");
				return 0;
			} catch (Exception error) {
				// A failure while writing the error report is swallowed, so the return value stays
				// 1.
				try {
					if (folder != null) {
						File.WriteAllText(Path.Combine(folder, "error.txt"), error.ToString());
						File.WriteAllText(Path.Combine(folder, "result.txt"), "FAIL\r\nerror.txt\r\n");
					}
				} catch (Exception) { }
				return 1;
			}
		}

		/// <summary>
		/// The callback writes the file itself. The name is recorded only after it returns, so a
		/// save that throws never appears in result.txt.
		/// </summary>
		private static void Save(string folder, List<string> written, string name, Action<string> save) {
			save(Path.Combine(folder, name));
			written.Add(name);
		}

		private static void Write(string folder, List<string> written, string name, string text) {
			// UTF8Encoding(false) writes no byte order mark.
			File.WriteAllText(Path.Combine(folder, name), text, new UTF8Encoding(false));
			written.Add(name);
		}

		/// <summary>Every visible proof pixel must match its requirement exactly.</summary>
		internal static void Expect(Bitmap image, Point at, Color want, string what) {
			// Clamps the probe point into the image, so a probe at (4,4) on a 3x3 image reads
			// (2,2). Only RGB is compared, and alpha is ignored.
			Color got = image.GetPixel(Math.Min(image.Width - 1, Math.Max(0, at.X)), Math.Min(image.Height - 1, Math.Max(0, at.Y)));
			if (got.R != want.R || got.G != want.G || got.B != want.B) {
				throw new Exception(string.Format(System.Globalization.CultureInfo.InvariantCulture,
					"Offscreen rendering: {0} at {1},{2} is #{3:X2}{4:X2}{5:X2}, expected #{6:X2}{7:X2}{8:X2}",
					what, at.X, at.Y, got.R, got.G, got.B, want.R, want.G, want.B));
			}
		}

		/// <summary>Every GUI state is reachable as initial data, never by clicking.</summary>
		internal static Snapshot Fixture(string state, bool store) {
			// Every timestamp is relative to this value, so durations stay fixed. For example,
			// RunningSinceMs is 120000 ms earlier, which is two minutes.
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// The defaults describe a fully set-up machine, and the unlinked states below turn
			// some of these flags off.
			Snapshot data = new Snapshot {
				Store = store,
				MachineName = "Studio",
				NowMs = now,
				FirewallReady = true,
				PriorityInstalled = true,
				ControllerInstalled = true,
				ControllerSetupAvailable = true
			};
			// Builds a fresh unlinked direct-download HostInfo on each call.
			Func<HostInfo> direct = delegate() {
				HostInfo info = new HostInfo();
				info.version = "0.1.65-windows";
				info.apiBase = "https://service.example";
				info.accountState = "not-linked";
				info.maxFps = 120;
				info.maxBitrateKbps = 100000;
				return info;
			};
			// Builds a fresh linked HostInfo, which the linked, update and removed cases then
			// adjust.
			Func<HostInfo> linked = delegate() {
				HostInfo info = new HostInfo();
				info.version = "0.1.65-windows";
				info.apiBase = "https://service.example";
				info.paired = true;
				info.signalingConfigured = true;
				info.deviceId = "fixture-device";
				info.deviceName = "Studio";
				info.accountEmail = "alex@example.com";
				info.accountState = "linked";
				info.autostart = true;
				info.maxFps = 120;
				info.maxBitrateKbps = 100000;
				return info;
			};
			switch (state) {
				case "not-linked":
				case "linking":
				case "code-entry":
				case "link-failed":
					data.Info = direct();
					// Unlinked states also show the firewall as not ready and the controller
					// driver as missing.
					data.FirewallReady = false;
					data.ControllerInstalled = false;
					if (state == "linking") { data.Info.link = new LinkInfo { state = "waiting", url = "https://service.example/app/link", startedAtMs = now }; }
					if (state == "code-entry") { data.CodeEntry = true; }
					if (state == "link-failed") { data.AccountError = "This link expired. Choose Sign in to link to try again."; }
					break;
				case "linked-online":
				case "update-available":
				case "update-downloading":
				case "update-failed":
					data.Info = linked();
					data.Running = true;
					data.RunningSinceMs = now - 120000;
					data.Runtime = new RuntimeInfo();
					data.Runtime.deviceId = "fixture-device";
					data.Runtime.updatedAtMs = now;
					data.Runtime.lastHeartbeatMs = now;
					data.Runtime.signalingReady = true;
					data.Runtime.reachability = new ReachabilityInfo();
					data.Runtime.reachability.state = "anywhere";
					data.Runtime.reachability.method = "upnp";
					data.Runtime.reachability.port = 47821;
					// All three update states share an update from 0.1.65 to 0.1.66. Downloading
					// adds the phase and 42 percent, failed adds the error text and the retry
					// flag, and update-available gets only the update info.
					if (state.StartsWith("update-", StringComparison.Ordinal)) {
						data.Info.update = new UpdateInfo();
						data.Info.update.available = true;
						data.Info.update.latest = "0.1.66";
						data.Info.update.current = "0.1.65";
						data.Info.update.checkedAtMs = now;
						if (state == "update-downloading") {
							data.UpdatePhase = UpdateStage.Downloading;
							data.UpdatePercent = 42;
							data.UpdateVersion = "0.1.66";
						}
						if (state == "update-failed") {
							data.UpdateError = "The update could not be verified, so it was not installed. Please try again later.";
							data.UpdateRetry = true;
						}
					}
					break;
				// Linked, but with no Running flag or Runtime, so those stay at their defaults.
				case "linked-offline":
					data.Info = linked();
					break;
				case "removed":
					data.Info = linked();
					data.Info.accountState = "removed";
					data.Info.autostart = false;
					break;
				case "other-edition":
					data.Info = direct();
					data.LegacyInstalled = true;
					break;
				default:
					// Run catches this and reports FAIL.
					throw new ArgumentException("Unknown state " + state);
			}
			return data;
		}

		/// <summary>
		/// Every dialog, the menu, the advanced settings and the logs window are rendered offscreen too.
		/// </summary>
		private static void Extras(string folder, List<string> written) {
			// Each entry produces one dialog image per palette. Only unlink uses the destructive
			// style with Cancel as the default button.
			var confirms = new[] {
				new { Name = "unlink", Title = "Unlink this computer?", Text = "Studio will be removed from alex@example.com and can no longer be reached. You can link it again any time.", Action = "Unlink", Style = ButtonStyle.Destructive, CancelDefault = true },
				new { Name = "quit", Title = "Quit Cylavel?", Text = "This computer will be offline until you open Cylavel again.", Action = "Quit", Style = ButtonStyle.Primary, CancelDefault = false },
				new { Name = "firewall", Title = "Allow through Windows Firewall?", Text = "Cylavel needs incoming UDP connections so your other devices can connect directly. This replaces UDP block rules for Cylavel only; other apps and rules stay unchanged. Windows asks for administrator approval.", Action = "Allow", Style = ButtonStyle.Primary, CancelDefault = false },
				new { Name = "gpu-priority", Title = "Install GPU priority?", Text = "A small Cylavel service keeps the stream smooth while games use the graphics card. Windows asks for administrator approval.", Action = "Install", Style = ButtonStyle.Primary, CancelDefault = false },
				new { Name = "controller-driver", Title = "Install the controller driver?", Text = "The ViGEmBus driver lets controllers from your other devices work on this computer. Windows asks for administrator approval.", Action = "Install", Style = ButtonStyle.Primary, CancelDefault = false },
				new { Name = "update", Title = "Update now?", Text = Dashboard.UpdateQuestion(1, true), Action = "Update", Style = ButtonStyle.Primary, CancelDefault = false }
			};
			foreach (Palette palette in new Palette[] { Palette.Light, Palette.Dark }) {
				foreach (var confirm in confirms) {
					// Only the dialog's Content tree is painted, through SaveTree, which also
					// probes its background.
					using (ThemedDialog dialog = new ThemedDialog(
						confirm.Title, confirm.Text, confirm.Action, confirm.Style, "Cancel", confirm.CancelDefault, palette)) {
						Save(folder, written, "windows-dialog-" + confirm.Name + "-" + palette.Name + ".png",
							delegate(string file) { SaveTree(dialog.Content, palette, file); });
					}
				}
				// Menu images always use direct-edition fixtures, because store is passed as
				// false.
				foreach (string state in new string[] { "linked-online", "not-linked" }.Concat(UpdateStates)) {
					Save(folder, written, "windows-menu-" + state + "-" + palette.Name + ".png", delegate(string file) {
						SaveMenu(Dashboard.Build(Fixture(state, false)), palette, file);
					});
				}
				// A minimal HostInfo is enough for the advanced settings window.
				HostInfo info = new HostInfo();
				info.encoderPreference = "auto";
				info.maxFps = 120;
				info.maxBitrateKbps = 100000;
				using (AdvancedWindow window = new AdvancedWindow(info, true, palette)) {
					Save(folder, written, "windows-advanced-" + palette.Name + ".png", delegate(string file) { SaveTree(window.Content, palette, file); });
				}
				// The source callbacks return null and an empty string, and the shown content
				// comes from ShowFixture instead.
				using (LogWindow logs = new LogWindow(
					delegate() { return null; },
					delegate() { return ""; },
					true, palette)) {
					TimeZoneInfo zone = TimeZoneInfo.Local;
					DateTime today = DateTime.Today;
					// Log lines are stamped with the current UTC time in invariant culture, then
					// formatted with the local zone and today's date.
					string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
					// The sample covers INFO, WARN, ERROR and DEBUG lines, plus untimestamped
					// continuation lines after the error.
					List<LogRow> rows = HostLog.Format(new string[] {
						stamp + ".000000Z  INFO host \"Studio\" online as fixture",
						stamp + ".100000Z  INFO viewer hello session=b8511121",
						stamp + ".200000Z  WARN audio loopback stream restarted",
						stamp + ".300000Z ERROR Failed to write packet: network unreachable",
						"Caused by:", "    0: network unreachable",
						stamp + ".400000Z DEBUG encoder settled at 120 fps",
						stamp + ".500000Z  INFO viewer left session=b8511121"
					}, zone, today);
					logs.ShowFixture(
						"Cylavel 0.1.65 · Online · ready to connect\r\n" +
						"Edition: direct download\r\nAccount: linked to alex@example.com\r\n" +
						"Windows firewall profiles: 2\r\nApp UDP rule ready (does not prove router/network connectivity).\r\n" +
						"GPU priority: installed\r\nController driver: not installed", rows,
						"Last 8 lines of host.log · local time · newest at the bottom · live, checked 12:00:00");
					Save(folder, written, "windows-diagnostics-" + palette.Name + ".png", logs.SaveImage);
				}
			}
		}

		/// <summary>The menu is built as MainWindow fills it and drawn via its own renderer.</summary>
		private static void SaveMenu(WindowModel model, Palette palette, string file) {
			// Pixel units keep the menu font at 12 pixels whatever the screen DPI.
			using (Font font = new Font("Segoe UI", 12f, GraphicsUnit.Pixel)) {
				using (PrintableMenu menu = new PrintableMenu()) {
					menu.ShowImageMargin = false;
					menu.Renderer = new MenuRenderer(palette);
					menu.BackColor = palette.Card;
					menu.Font = font;
					menu.Colors = palette;
					MainWindow.FillMenu(menu.Items, model, palette, null);
					// Sizing and then laying out the menu gives every item valid Bounds before the
					// canvas is measured.
					menu.Size = menu.GetPreferredSize(Size.Empty);
					menu.PerformLayout();
					// The canvas is at least the menu size, widened to the furthest item edge plus
					// 2. For example, items ending at 180 on a 170-wide menu give a width of 182.
					Size canvas = new Size(
						Math.Max(menu.Width, menu.Items.Cast<ToolStripItem>().Max(delegate(ToolStripItem i) { return i.Bounds.Right; }) + 2),
						Math.Max(menu.Height, menu.Items.Cast<ToolStripItem>().Max(delegate(ToolStripItem i) { return i.Bounds.Bottom; }) + 2));
					menu.Canvas = canvas;
					using (Bitmap image = TreePainter.Capture(canvas, menu.PaintTo)) {
						image.Save(file, ImageFormat.Png);
						// Proof pixels: on an item body and on a separator.
						ToolStripItem item = menu.Items[3];
						// The probe sits 4 pixels inside the item's right edge, at mid-height, and
						// must exactly match the Card colour.
						Expect(image, new Point(item.Bounds.Right - 4, item.Bounds.Top + item.Bounds.Height / 2), palette.Card,
							"the menu background (" + canvas.Width + "x" + canvas.Height + ", item " + item.Bounds + ")");
						Rectangle line = menu.Items[2].Bounds;
						// Scans the whole column at the middle of the separator's bounds, because
						// the drawn line may sit on any row inside them.
						if (!Enumerable.Range(line.Top, line.Height).Any(delegate(int y) { return image.GetPixel(line.Left + line.Width / 2, y).ToArgb() == palette.Separator.ToArgb(); })) {
							throw new Exception("Offscreen rendering: the menu separator is not in the palette's separator colour");
						}
					}
				}
			}
		}

		private static void SaveTree(Control root, Palette palette, string file) {
			// Captures the tree at the root's size, and probes (4,4) before saving, so a
			// background mismatch throws before any PNG is written.
			using (Bitmap image = TreePainter.Capture(root.Size, delegate(Graphics graphics) { TreePainter.Paint(root, graphics); })) {
				Expect(image, new Point(4, 4), palette.Background, "the dialog background");
				image.Save(file, ImageFormat.Png);
			}
		}
	}
}
