using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Cylavel
{
    internal sealed class MainWindow : ThemedForm
    {
        private const string CouldNotOpenBrowser = "Could not open your browser. Please try again.";
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHDefExtractIcon(string iconFile, int index, uint flags, out IntPtr large, out IntPtr small, uint sizes);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        private readonly Startup startup;
        private readonly Panel scroller;
        private readonly Surface surface;
        private readonly Card updateCard;
        private readonly Card one;
        private readonly Card two;
        private readonly Card setup;
        private readonly TextLine updateTitle;
        private readonly TextLine updateDetail;
        private readonly TextLine updateLine;
        private readonly LinkButton updateLink;
        private readonly FlatButton updateAction;
        private readonly TextLine oneTitle;
        private readonly TextLine oneStatus;
        private readonly TextLine oneReach;
        private readonly TextLine oneDetail;
        private readonly TextLine oneError;
        private readonly FlatButton start;
        private readonly FlatButton stop;
        private readonly TextLine twoTitle;
        private readonly TextLine twoDetail;
        private readonly TextLine twoError;
        private readonly LinkButton twoLink;
        private readonly CodeField code;
        private readonly FlatButton codeButton;
        private readonly FlatButton twoAction;
        private readonly TextLine setupTitle;
        private readonly TextLine setupLine;
        private readonly SetupRow[] rows;
        private readonly CheckRow login;
        private readonly FlatButton advanced;
        private readonly FlatButton diagnostics;
        private readonly TextLine optionsLine;
        private readonly Rule rule;
        private readonly FlatButton connect;
        private readonly FlatButton dashboard;
        private readonly TextLine version;
        private readonly TextLine hint;
        private readonly Timer timer;
        private readonly Timer countdown;
        private readonly Timer updateTimer;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip trayMenu;
        private readonly ThemedTips tips;
        private string shownSignature;
        private IntPtr trayIcon;
        private LogWindow logWindow;
        private WindowModel model;
        private Action exit;
        private HostInfo info;
        private string statusError;
        private string hostError;
        private string accountError;
        private string setupError;
        private string optionsError;
        private bool busy;
        private bool readAgain;
        private bool allowClose;
        private bool positioned;
        private bool autoStarted;
        private bool borderlessAsked;
        private Task reading;
        private bool legacyInstalled;
        private bool firewallReady;
        private bool priorityInstalled;
        private bool controllerInstalled;
        private bool codeEntry;
        private bool checkingCode;
        private bool finishing;
        private bool unlinking;
        private bool expectLink;
        private DateTime finishingSince;
        private Process watched;
        private DateTime watchedSince;
        private int quickExits;
        private int hiddenTicks;
        private DateTime? restartAt;
        private bool stopping;
        private bool stopRequested;
        private UpdateStage updateStage;
        private string updateError;
        private string updateVersion;
        private int? updatePercent;
        private CancellationTokenSource download;
        private bool updatePrompt;
        private bool updateHostWasRunning;
        private bool updateRetry;
        private Task updateCheck;
        private long lastUpdateCheckMs;

        internal MainWindow(Startup startup, string accountError) : this(null, startup) { this.accountError = accountError; }

        internal MainWindow(Palette fixedPalette, Startup startup = Startup.Normal) : base(fixedPalette)
        {
            this.startup = startup;
            Text = "Cylavel";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            scroller = new Panel { AutoScroll = true };
            surface = new Surface();
            updateCard = new Card();
            one = new Card();
            two = new Card();
            setup = new Card();
            updateTitle = new TextLine("title", Face.CardTitle, Ink.Text) { MiddleEllipsis = true };
            updateDetail = new TextLine("text", Face.Body, Ink.Muted);
            updateLine = new TextLine("error", Face.Body, Ink.Error) { MaxLines = 3 };
            updateLink = new LinkButton();
            updateAction = new FlatButton("Update", ButtonStyle.Primary);
            oneTitle = new TextLine("title", Face.CardTitle, Ink.Text) { MiddleEllipsis = true };
            oneStatus = new TextLine("status", Face.Status, Ink.Muted) { Dot = true, Wrap = false };
            oneReach = new TextLine("reach", Face.Body, Ink.Success) { Glyph = "\uE774" };
            oneDetail = new TextLine("text", Face.Body, Ink.Muted);
            oneError = new TextLine("error", Face.Body, Ink.Error) { MaxLines = 3 };
            start = new FlatButton("Start host", ButtonStyle.Primary);
            stop = new FlatButton("Stop host", ButtonStyle.Secondary);
            twoTitle = new TextLine("title", Face.CardTitle, Ink.Text) { MiddleEllipsis = true };
            twoDetail = new TextLine("text", Face.Body, Ink.Muted);
            twoError = new TextLine("error", Face.Body, Ink.Error) { MaxLines = 3 };
            twoLink = new LinkButton();
            code = new CodeField();
            codeButton = new FlatButton("Link", ButtonStyle.Primary);
            twoAction = new FlatButton("Sign in to link…", ButtonStyle.Primary);
            setupTitle = new TextLine("title", Face.CardTitle, Ink.Text) { Text = "Setup" };
            setupLine = new TextLine("error", Face.Body, Ink.Error) { MaxLines = 3 };
            rows = new SetupRow[3] { new SetupRow(), new SetupRow(), new SetupRow() };
            login = new CheckRow { Text = "Start Cylavel when I sign in" };
            advanced = new FlatButton("Advanced…", ButtonStyle.Secondary);
            diagnostics = new FlatButton("Diagnostics…", ButtonStyle.Secondary);
            optionsLine = new TextLine("error", Face.Body, Ink.Error) { MaxLines = 3 };
            rule = new Rule();
            connect = new FlatButton("Connect to a computer…", ButtonStyle.Secondary);
            dashboard = new FlatButton("Open dashboard", ButtonStyle.Secondary);
            version = new TextLine("text", Face.Small, Ink.Muted) { Wrap = false };
            hint = new TextLine("hint", Face.Small, Ink.Muted);

            surface.Controls.AddRange(new Control[] { updateCard, one, two, setup, login, advanced, diagnostics, optionsLine, rule,
                connect, dashboard, version, hint });
            updateCard.Controls.AddRange(new Control[] { updateAction, updateTitle, updateDetail, updateLine, updateLink });
            one.Controls.AddRange(new Control[] { start, stop, oneTitle, oneStatus, oneReach, oneDetail, oneError });
            two.Controls.AddRange(new Control[] { twoAction, twoTitle, twoDetail, twoError, code, codeButton, twoLink });
            setup.Controls.Add(setupTitle);
            foreach (SetupRow row in rows) setup.Controls.AddRange(new Control[] { row.Line, row.Label, row.Status, row.Button });
            setup.Controls.Add(setupLine);
            scroller.Controls.Add(surface);
            scroller.Dock = DockStyle.Fill;
            Controls.Add(scroller);
            scroller.HandleCreated += (s, e) => Theme.ScrollBars(scroller, Colors);

            advanced.Command = Command.Advanced; diagnostics.Command = Command.Diagnostics; connect.Command = Command.ConnectViewer; dashboard.Command = Command.OpenDashboard;
            foreach (FlatButton button in new[] { updateAction, start, stop, twoAction, codeButton, advanced, diagnostics, connect, dashboard })
                button.Click += OnCommand;
            foreach (SetupRow row in rows) row.Button.Click += OnCommand;
            twoLink.Click += OnCommand;
            updateLink.Click += OnCommand;
            code.Submitted += (s, e) => Execute(Command.Link);
            login.CheckedChanged += (s, e) => ToggleStartAtSignIn();

            ApplyColors();
            if (Offscreen) return;
            tips = new ThemedTips(() => Colors, () => Fonts);
            tray = new NotifyIcon();
            trayMenu = new ContextMenuStrip { ShowImageMargin = false, Renderer = new MenuRenderer(Colors) };
            trayMenu.Opening += (s, e) => { Repaint(); RefreshSoon(); };
            tray.ContextMenuStrip = trayMenu;
            tray.Text = "Cylavel";
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Restore(); };
            tray.DoubleClick += (s, e) => Restore();
            tray.BalloonTipClicked += (s, e) => Restore();
            tray.Icon = SmallIcon() ?? Icon;
            timer = new Timer { Interval = 2000 };
            timer.Tick += async (s, e) =>
            {
                bool linking = info != null && info.link != null && info.link.state == "waiting";
                if (!Visible && !linking && !finishing && ++hiddenTicks % 5 != 0) return;
                await RefreshInfo();
            };
            countdown = new Timer { Interval = 500 };
            countdown.Tick += (s, e) => RestartTick();
            if (!PackagedApp.Active)
            {
                updateTimer = new Timer { Interval = 20000 };
                updateTimer.Tick += async (s, e) =>
                {
                    updateTimer.Interval = 21600000;
                    await CheckUpdates();
                };
            }
            Shown += async (s, e) =>
            {
                RequestBorderlessOnce();
                await RefreshInfo();
                StartIfLinked();
                CheckUpdateOnOpen();
            };
            FormClosing += (s, e) =>
            {
                if (allowClose) return;
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideToTray(); }
                else allowClose = true;
            };
            FormClosed += (s, e) =>
            {
                tray.Visible = false;
                if (logWindow != null && !logWindow.IsDisposed) logWindow.Close();
                if (exit != null) exit();
            };

            Repaint();
        }

        internal void Begin(Action exitApp)
        {
            exit = exitApp;
            if (!IsHandleCreated) CreateHandle();
            tray.Visible = true;
            timer.Start();
            if (updateTimer != null) updateTimer.Start();
            Theme.Follow();
            if (startup == Startup.AfterUpdate && !PackagedApp.Active) ReadAfterUpdate();
            if (startup == Startup.SignIn) BeginInvoke((Action)SignInStart);
            else
            {
                Show();
                if (startup == Startup.Update && !PackagedApp.Active) BeginInvoke((Action)OnUpdateSignal);
            }
        }

        private async void SignInStart()
        {
            await RefreshInfo();
            if (IsDisposed || model == null) return;
            int state = model.One.State;
            if (state == 1 || state == 3 || state == 4 || state == 6) Restore();
            else StartIfLinked();
        }

        private void StartIfLinked()
        {
            if (autoStarted || stopRequested || updateStage != UpdateStage.None || updatePrompt) return;
            if (info == null || !info.paired || info.linkConfirmationPending || info.accountState == "removed" || !info.signalingConfigured || legacyInstalled || restartAt != null || HostRunning()) return;
            autoStarted = true;
            Execute(Command.StartHost);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (positioned) return;
            positioned = true;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.X + Math.Max(0, (area.Width - Width) / 2), area.Y + Math.Max(0, (area.Height - Height) / 2));
        }

        protected override void ApplyColors()
        {
            base.ApplyColors();
            scroller.BackColor = surface.BackColor = Colors.Background;
            updateCard.BackColor = one.BackColor = two.BackColor = setup.BackColor = Colors.Card;
            Theme.ScrollBars(scroller, Colors);
            if (trayMenu != null)
            {
                trayMenu.Renderer = new MenuRenderer(Colors);
                trayMenu.BackColor = Colors.Card;
                foreach (ToolStripItem item in trayMenu.Items) item.ForeColor = item is ToolStripSeparator ? Colors.Separator : Colors.Text;
            }
        }

        protected override void Relayout()
        {
            if (model != null) Arrange();
        }

        private void Repaint()
        {
            if (IsDisposed || Offscreen) return;
            Apply(Dashboard.Build(Live()));
        }

        private Snapshot Live()
        {
            Process[] processes = Host.Processes();
            long runningSince = 0;
            try
            {
                if (processes.Length > 0)
                    runningSince = new DateTimeOffset(processes[0].StartTime.ToUniversalTime()).ToUnixTimeMilliseconds();
            }
            catch { }
            foreach (Process process in processes) process.Dispose();
            int? delay = restartAt == null ? (int?)null : Math.Max(1, (int)Math.Ceiling((restartAt.Value - DateTime.UtcNow).TotalSeconds));
            return new Snapshot
            {
                Info = info, StatusError = statusError, Runtime = info == null ? null : Host.Runtime(info),
                Running = processes.Length > 0, RunningSinceMs = runningSince, NowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Store = PackagedApp.Active, LegacyInstalled = legacyInstalled, Stopping = stopping, RestartIn = delay,
                Busy = busy || finishing, UpdatePhase = updateStage, UpdateVersion = updateVersion, UpdatePercent = updatePercent,
                UpdateError = updateError, UpdateRetry = updateRetry, CodeEntry = codeEntry, CheckingCode = checkingCode,
                Finishing = finishing, Unlinking = unlinking, AccountError = accountError, HostError = hostError,
                SetupError = setupError, OptionsError = optionsError, FirewallReady = firewallReady,
                PriorityInstalled = priorityInstalled, ControllerInstalled = controllerInstalled,
                ControllerSetupAvailable = Setup.ControllerSetupAvailable(), MachineName = Environment.MachineName
            };
        }

        internal WindowModel ShowSnapshot(Snapshot snapshot)
        {
            WindowModel result = Dashboard.Build(snapshot);
            Apply(result);
            return result;
        }

        private void Apply(WindowModel m)
        {
            model = m;
            CardTwoModel u = m.Update;
            updateCard.Present = u != null;
            SetLine(updateTitle, u == null ? null : u.Title);
            SetLine(updateDetail, u == null ? null : u.Detail);
            SetLine(updateLine, u == null ? null : u.Error);
            SetButton(updateAction, u == null ? null : u.Button);
            updateLink.Present = u != null && u.Link != null;
            if (updateLink.Present) { updateLink.Text = u.Link; updateLink.Command = u.LinkCommand; updateLink.Enabled = u.LinkEnabled; }
            CardOneModel o = m.One;
            oneTitle.Text = o.Title; oneStatus.Text = o.Status; oneStatus.Ink = o.Dot;
            oneReach.Present = o.Reach != null;
            if (o.Reach != null) { oneReach.Text = o.Reach; oneReach.Ink = o.ReachInk; oneReach.Glyph = o.ReachWarning ? "\uE7BA" : "\uE774"; }
            SetLine(oneDetail, o.Detail); SetLine(oneError, o.Error);
            SetButton(start, o.Button != null && o.Button.Command == Command.StartHost ? o.Button : null);
            SetButton(stop, o.Button != null && o.Button.Command == Command.StopHost ? o.Button : null);
            CardTwoModel t = m.Two;
            twoTitle.Text = t.Title; SetLine(twoDetail, t.Detail); SetLine(twoError, t.Error);
            twoLink.Present = t.Link != null;
            if (t.Link != null) { twoLink.Text = t.Link; twoLink.Command = t.LinkCommand; twoLink.Enabled = t.LinkEnabled; }
            code.Present = t.CodeRow; code.Enabled = t.CodeEnabled;
            SetButton(codeButton, t.CodeRow ? t.CodeButton : null);
            SetButton(twoAction, t.Button);
            setup.Present = m.Setup != null;
            for (int i = 0; i < rows.Length; i++)
            {
                SetupRow row = rows[i];
                SetupRowModel item = m.Setup != null && i < m.Setup.Count ? m.Setup[i] : null;
                row.Present = row.Line.Present = row.Label.Present = row.Status.Present = item != null;
                if (item == null) { row.Button.Present = false; continue; }
                row.Label.Text = item.Label;
                row.Status.Text = item.Status; row.Status.Ink = item.Ready ? Ink.Success : Ink.Warning;
                SetButton(row.Button, item.Button);
                if (tips != null && tips.GetToolTip(row.Label) != item.Tip) tips.SetToolTip(row.Label, item.Tip);
            }
            SetLine(setupLine, m.Setup != null ? m.SetupError : null);
            login.SetQuietly(m.StartAtSignIn); login.Enabled = m.StartAtSignInEnabled;
            advanced.Enabled = m.AdvancedEnabled;
            diagnostics.Enabled = connect.Enabled = dashboard.Enabled = m.NavigationEnabled;
            SetLine(optionsLine, m.OptionsError);
            SetLine(version, m.Version);
            hint.Text = m.Hint;
            ApplyMenu(m);
            Arrange();
            string signature = Dump("", "");
            if (signature != shownSignature) { shownSignature = signature; surface.Invalidate(true); }
        }

        private static void SetLine(TextLine line, string text)
        {
            line.Present = !string.IsNullOrEmpty(text);
            if (line.Present) line.Text = text;
        }

        private static void SetButton(FlatButton button, ButtonModel spec)
        {
            button.Present = spec != null;
            if (spec == null) return;
            button.Text = spec.Text; button.Style = spec.Style; button.Command = spec.Command; button.Enabled = spec.Enabled;
            button.Invalidate();
        }

        private void ApplyMenu(WindowModel m)
        {
            if (trayMenu == null) return;
            EventHandler click = (s, e) => { if (((ToolStripItem)s).Tag is Command c) Execute(c); };
            FillMenu(trayMenu.Items, m, Colors, click);
            tray.Text = m.Tooltip;
        }

        internal static void FillMenu(ToolStripItemCollection items, WindowModel m, Palette palette, EventHandler click)
        {
            if (items.Count != m.Menu.Count)
            {
                items.Clear();
                foreach (MenuItemModel spec in m.Menu)
                {
                    if (spec.Separator) { items.Add(new ToolStripSeparator()); continue; }
                    ToolStripMenuItem item = new ToolStripMenuItem { Padding = new Padding(4, 3, 8, 3) };
                    if (click != null) item.Click += click;
                    items.Add(item);
                }
            }
            for (int i = 0; i < m.Menu.Count; i++)
            {
                if (items[i] is ToolStripSeparator)
                    items[i].ForeColor = palette.Separator;
                else if (items[i] is ToolStripMenuItem item)
                    { item.Text = m.Menu[i].Text; item.Enabled = m.Menu[i].Enabled; item.Tag = m.Menu[i].Command; item.ForeColor = palette.Text; }
            }
        }

        private int Stack(TextLine line, int x, int y, int width, int gap)
        {
            if (!line.Present) return y;
            y += gap;
            int height = line.Measure(width);
            line.SetBounds(x, y, width, height);
            return y + height;
        }

        private void Arrange()
        {
            int left = S(20), width = S(560), row = S(32), y = S(20);
            if (updateCard.Present) y = ArrangeUpdate(y) + S(12);
            y = ArrangeOne(y) + S(12);
            y = ArrangeTwo(y) + S(12);
            if (setup.Present) y = ArrangeSetup(y) + S(12);
            int diagnosticsWidth = diagnostics.PreferredWidth, advancedWidth = advanced.PreferredWidth;
            diagnostics.SetBounds(left + width - diagnosticsWidth, y, diagnosticsWidth, row);
            advanced.SetBounds(diagnostics.Left - S(8) - advancedWidth, y, advancedWidth, row);
            login.SetBounds(left, y, Math.Max(1, Math.Min(login.PreferredWidth, advanced.Left - S(8) - left)), row);
            y += row;
            y = Stack(optionsLine, left, y, width, S(8));
            y += S(12);
            rule.SetBounds(left, y, width, S(1));
            y += S(1) + S(12);
            int connectWidth = connect.PreferredWidth, dashboardWidth = dashboard.PreferredWidth;
            connect.SetBounds(left, y, connectWidth, row);
            dashboard.SetBounds(left + connectWidth + S(8), y, dashboardWidth, row);
            if (version.Present) { int h = version.Measure(width), w = version.NaturalWidth; version.SetBounds(left + width - w, y + (row - h) / 2, w, h); }
            y += row;
            y = Stack(hint, left, y, width, S(8));
            y += S(20);
            surface.SetBounds(0, 0, S(600), y);
            FitWindow(y);
        }

        private int ArrangeCard(Card card, int top, FlatButton side, Func<int, int, int> stack)
        {
            int pad = S(16), meta = S(528), column = meta;
            if (side != null)
            {
                int width = side.PreferredWidth;
                side.SetBounds(pad + meta - width, pad, width, S(32));
                column = meta - width - S(16);
            }
            int height = Math.Max(stack(pad, column), side != null ? pad + S(32) : 0) + pad;
            card.SetBounds(S(20), top, S(560), height);
            return top + height;
        }

        private int ArrangeOne(int top) => ArrangeCard(one, top, start.Present ? start : (stop.Present ? stop : null), (pad, width) =>
        {
            int y = Stack(oneTitle, pad, pad, width, 0);
            y = Stack(oneStatus, pad, y, width, S(6));
            y = Stack(oneReach, pad, y, width, S(4));
            y = Stack(oneDetail, pad, y, width, S(4));
            return Stack(oneError, pad, y, width, S(8));
        });

        private int ArrangeUpdate(int top) => ArrangeCard(updateCard, top, updateAction.Present ? updateAction : null, (pad, width) =>
        {
            int y = Stack(updateTitle, pad, pad, width, 0);
            y = Stack(updateDetail, pad, y, width, S(4));
            y = Stack(updateLine, pad, y, width, S(8));
            if (updateLink.Present)
            {
                y += S(8);
                int height = Fonts.Line(Face.Body);
                updateLink.SetBounds(pad, y, Math.Min(width, updateLink.PreferredWidth), height);
                y += height;
            }
            return y;
        });

        private int ArrangeTwo(int top) => ArrangeCard(two, top, twoAction.Present ? twoAction : null, (pad, width) =>
        {
            int y = Stack(twoTitle, pad, pad, width, 0);
            y = Stack(twoDetail, pad, y, width, S(4));
            y = Stack(twoError, pad, y, width, S(8));
            if (code.Present)
            {
                y += S(12);
                code.SetBounds(pad, y, S(140), S(32));
                code.Arrange();
                int buttonWidth = codeButton.PreferredWidth;
                codeButton.SetBounds(pad + S(140) + S(8), y, buttonWidth, S(32));
                y += S(32);
            }
            if (twoLink.Present)
            {
                y += S(8);
                int height = Fonts.Line(Face.Body);
                twoLink.SetBounds(pad, y, Math.Min(width, twoLink.PreferredWidth), height);
                y += height;
            }
            return y;
        });

        private int ArrangeSetup(int top)
        {
            int pad = S(16), width = S(528), rowH = S(36), line = Fonts.Line(Face.Body);
            int y = Stack(setupTitle, pad, pad, width, 0) + S(8);
            int indent = (int)Hairline;
            foreach (SetupRow row in rows)
            {
                if (!row.Present) continue;
                row.Line.SetBounds(indent, y, S(560) - 2 * indent, S(1));
                y += S(1);
                int right = pad + width;
                if (row.Button.Present)
                {
                    int buttonWidth = row.Button.PreferredWidth;
                    row.Button.SetBounds(right - buttonWidth, y + (rowH - S(32)) / 2, buttonWidth, S(32));
                    right -= buttonWidth + S(8);
                }
                row.Label.Measure(S(172)); row.Label.SetBounds(pad, y + (rowH - line) / 2, S(172), line);
                int statusX = pad + S(180);
                row.Status.Measure(Math.Max(1, right - statusX));
                row.Status.SetBounds(statusX, y + (rowH - line) / 2, Math.Max(1, right - statusX), line);
                y += rowH;
            }
            y = Stack(setupLine, pad, y, width, S(8));
            setup.SetBounds(S(20), top, S(560), y + pad);
            return top + y + pad;
        }

        private void FitWindow(int content)
        {
            if (Offscreen) return;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            int chrome = Height - ClientSize.Height, available = Math.Max(S(200), area.Height - S(40) - chrome);
            bool overflows = content > available;
#if MONO
            Size target = new Size(S(600) + (overflows ? SystemInformation.VerticalScrollBarWidth : 0), Math.Min(content, available));
#else
            Size target = new Size(S(600) + (overflows ? SystemInformation.GetVerticalScrollBarWidthForDpi(DeviceDpi) : 0), Math.Min(content, available));
#endif
            if (ClientSize != target) ClientSize = target;
        }

        private void OnCommand(object sender, EventArgs e)
        {
            object command = sender is FlatButton b ? b.Command : ((LinkButton)sender).Command;
            if (command is Command c) Execute(c);
        }

        private async void Execute(Command command)
        {
            try
            {
                if (Offscreen) return;
                if (updateStage != UpdateStage.None && command != Command.CancelUpdate && command != Command.OpenWindow && command != Command.Quit
                    && command != Command.Diagnostics && command != Command.ConnectViewer && command != Command.OpenDashboard) return;
                switch (command)
                {
                    case Command.CancelUpdate:
                        if (updateStage == UpdateStage.Downloading && download != null) download.Cancel();
                        break;
                    case Command.UpdateLater:
                        if (!PackagedApp.Active) await Act(Area.Update, async () =>
                        {
                            HostResult result = await Host.Exec("update later --json", null, 25000);
                            if (result.ExitCode != 0 || !result.Ok) throw new Exception(result.Message);
                            if (info != null && info.update != null) info.update.snoozed = true;
                            updateVersion = null; updateRetry = false;
                        });
                        break;
                    case Command.Update:
                        Restore();
                        await BeginUpdate();
                        break;
                    case Command.StartHost: await Act(Area.Host, async () => { StartSupervised(); await Task.Delay(1200); }); break;
                    case Command.StopHost: await StopHost(); break;
                    case Command.SignIn: await SignIn(); break;
                    case Command.CancelLink: await Act(Area.Account, async () => { expectLink = false; await Host.Run("link cancel --json", 25000); }); break;
                    case Command.OpenLinkPage:
                        if (!OpenBrowser(info != null && info.link != null ? info.link.url : null)) ShowError(Area.Account, CouldNotOpenBrowser);
                        break;
                    case Command.UseCode:
                        codeEntry = true; accountError = null; Repaint(); code.Focus(); break;
                    case Command.SignInInstead:
                        codeEntry = false; accountError = null; Repaint(); break;
                    case Command.Link: await Pair(); break;
                    case Command.Unlink: await Unlink(); break;
                    case Command.AllowFirewall:
                        if (!Confirm("Allow through Windows Firewall?", "Cylavel needs incoming UDP connections so your other devices can connect directly. This replaces UDP block rules for Cylavel only; other apps and rules stay unchanged. Windows asks for administrator approval.", "Allow")) break;
                        await Act(Area.Setup, () => Firewall.Request());
                        break;
                    case Command.InstallPriority:
                        if (!Confirm("Install GPU priority?", "A small Cylavel service keeps the stream smooth while games use the graphics card. Windows asks for administrator approval.", "Install")) break;
                        await Act(Area.Setup, async () =>
                        {
                            if (!await Setup.Elevated(Setup.PriorityTool, "install", 0) || !Setup.PriorityInstalled()) throw new Exception("The GPU priority service was not installed. Please try again.");
                        });
                        break;
                    case Command.InstallController:
                        if (!Confirm("Install the controller driver?", "The ViGEmBus driver lets controllers from your other devices work on this computer. Windows asks for administrator approval.", "Install")) break;
                        await Act(Area.Setup, async () =>
                        {
                            if (!await Setup.Elevated(Setup.ControllerSetup, "/exenoui /qn /norestart", 0, 3010, 1641) || !Setup.ControllerInstalled()) throw new Exception("The controller driver was not installed. Please try again.");
                        });
                        break;
                    case Command.Advanced: await ShowAdvanced(); break;
                    case Command.Diagnostics: ShowLogs(); break;
                    case Command.ConnectViewer: OpenViewer(); break;
                    case Command.OpenDashboard:
                        if (!OpenBrowser(DashboardUrl())) ShowError(Area.Options, CouldNotOpenBrowser);
                        break;
                    case Command.OpenWindow: Restore(); break;
                    case Command.Quit: QuitFromMenu(); break;
                }
            }
            catch (Exception exception) { ShowError(Area.Options, exception.Message); }
        }

        private IWin32Window VisibleOwner { get { return Visible ? this : null; } }

        private bool Confirm(string title, string text, string action) { return ThemedDialog.Confirm(VisibleOwner, title, text, action, ButtonStyle.Primary, false); }

        private async Task Act(Area area, Func<Task> action)
        {
            if (busy || updateStage != UpdateStage.None) return;
            busy = true; SetError(area, null); Repaint();
            string failure = null;
            try { await action(); }
            catch (Exception exception) { failure = string.IsNullOrWhiteSpace(exception.Message) ? "Something went wrong. Please try again." : exception.Message.Trim(); }
            busy = false;
            SetError(area, failure);
            await RefreshInfo();
            Repaint();
            Balloon(failure);
        }

        private void ShowError(Area area, string text) { SetError(area, text); Repaint(); Balloon(text); }

        private void Balloon(string failure) { if (failure != null && !Visible && !IsDisposed) tray.ShowBalloonTip(10000, "Cylavel", failure.Length > 250 ? failure.Substring(0, 249) + "…" : failure, ToolTipIcon.Error); }

        private void SetError(Area area, string text)
        {
            switch (area)
            {
                case Area.Host: hostError = text; break;
                case Area.Account: accountError = text; break;
                case Area.Setup: setupError = text; break;
                case Area.Update: updateError = text; break;
                default: optionsError = text; break;
            }
        }

        internal static bool ViewerWindowsOpen()
        {
            string viewer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cylavel-client.exe");
            Process[] processes = Process.GetProcessesByName("cylavel-client");
            try
            {
                foreach (Process process in processes)
                    try { if (!process.HasExited && string.Equals(process.MainModule.FileName, viewer, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
            }
            finally { foreach (Process process in processes) process.Dispose(); }
            return false;
        }

        private Task CheckUpdates()
        {
            if (Offscreen || PackagedApp.Active || IsDisposed || updateStage != UpdateStage.None) return Task.FromResult(0);
            if (updateCheck != null) return updateCheck;
            Task task = CheckUpdateOnce();
            if (!task.IsCompleted) updateCheck = task;
            return task;
        }

        internal static void ResetUpdateOffer(string previousVersion, string latest, bool available, ref string version, ref string error, ref bool retry)
        {
            if (available && (version ?? previousVersion) == latest) return;
            version = null; error = null; retry = false;
        }

        private async Task CheckUpdateOnce()
        {
            lastUpdateCheckMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            try
            {
                HostResult result = await Host.Exec("update check --json", null, 25000).ConfigureAwait(true);
                if (IsDisposed || updateStage != UpdateStage.None || result.ExitCode != 0 || !result.Ok) return;
                ResetUpdateOffer(info != null && info.update != null ? info.update.latest : null, result.Text("latest"), result.Flag("available") == true, ref updateVersion, ref updateError, ref updateRetry);
                await RefreshInfo().ConfigureAwait(true);
                if (IsDisposed) return;
                Repaint();
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (statusError == null && updateStage == UpdateStage.None && Dashboard.UpdateNoticeDue(info, Visible, Preferences.UpdateNoticeVersion, Preferences.UpdateNoticeAtMs, now))
                {
                    tray.ShowBalloonTip(10000, "Cylavel", "Cylavel " + Dashboard.ShortVersion(info.update.latest) + " is available. Open Cylavel to update.", ToolTipIcon.Info);
                    Preferences.SaveUpdateNotice(info.update.latest, now);
                }
            }
            catch { }
            finally { updateCheck = null; }
        }

        private async void CheckUpdateOnOpen()
        {
            if (Offscreen || PackagedApp.Active) return;
            long last = Math.Max(lastUpdateCheckMs, info != null && info.update != null ? info.update.checkedAtMs : 0);
            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - last > 3600000) await CheckUpdates();
        }

        private async void OnUpdateSignal()
        {
            Restore();
            if (!PackagedApp.Active) await CheckUpdates();
        }

        private void ReadAfterUpdate()
        {
            bool wasRunning = Preferences.UpdateHostWasRunning;
            Preferences.UpdateHostWasRunning = false;
            stopRequested = !wasRunning;
            autoStarted = false;
        }

        private async void OnAfterUpdateSignal()
        {
            if (!PackagedApp.Active) ReadAfterUpdate();
            Restore();
            await RefreshInfo();
            StartIfLinked();
        }

        private async Task BeginUpdate()
        {
            if (Offscreen || PackagedApp.Active || busy || finishing || updatePrompt || updateStage != UpdateStage.None) return;
            updatePrompt = true; updateError = null; Repaint();
            bool accepted = false;
            try
            {
                if (updateCheck != null) await updateCheck.ConfigureAwait(true);
                await RefreshInfo().ConfigureAwait(true);
                if (IsDisposed || busy || finishing || !Dashboard.HasUpdate(info) || statusError != null) return;
                bool viewers = ViewerWindowsOpen();
                if (info.viewers > 0 || viewers)
                {
                    if (!Confirm("Update now?", Dashboard.UpdateQuestion(info.viewers, viewers), "Update")) return;
                }
                accepted = true;
            }
            catch (Exception) { ShowError(Area.Update, "The update could not be installed. Download it from cylavel.example/download instead."); return; }
            finally { updatePrompt = false; }
            if (!accepted || IsDisposed || busy || finishing) return;

            updateVersion = info.update.latest; updateHostWasRunning = HostRunning(); updateError = null; updateRetry = false; updatePercent = null;
            updateStage = UpdateStage.Downloading; info.update.snoozed = false;
            CancellationTokenSource source = new CancellationTokenSource();
            download = source;
            Progress<int?> progress = new Progress<int?>(percent =>
            {
                if (!IsDisposed && download == source && !source.IsCancellationRequested && updateStage == UpdateStage.Downloading)
                {
                    updatePercent = percent;
                    Repaint();
                }
            });
            Repaint();
            HostResult result = null;
            try { result = await Host.Download(source.Token, progress).ConfigureAwait(true); }
            catch (OperationCanceledException) { }
            catch (Exception) { }
            bool cancelled = source.IsCancellationRequested;
            download = null; source.Dispose();
            if (IsDisposed) return;
            if (cancelled) { updateStage = UpdateStage.None; Repaint(); return; }
            string failure = Host.DownloadError(result);
            if (failure == null && (string.IsNullOrEmpty(result.Text("path")) || result.Text("version") != updateVersion)) failure = "The update could not be installed. Download it from cylavel.example/download instead.";
            if (failure != null) { updateStage = UpdateStage.None; updateRetry = true; ShowError(Area.Update, failure); return; }

            updateStage = UpdateStage.Installing; Repaint();
            Preferences.UpdateHostWasRunning = updateHostWasRunning;
            bool launched = false;
            try { using (Process started = Process.Start(new ProcessStartInfo(result.Text("path"), "/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE=1") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory })) launched = started != null; }
            catch (Exception) { }
            if (!launched)
            {
                Preferences.UpdateHostWasRunning = false;
                updateStage = UpdateStage.None; updateRetry = true;
                ShowError(Area.Update, "The update could not be installed. Download it from cylavel.example/download instead.");
                return;
            }
            try { await StopForChange(); }
            catch (Exception) { }
            QuitNow(false);
        }

        private async Task SignIn() => await Act(Area.Account, async () =>
        {
            codeEntry = false;
            if (HostRunning() || restartAt != null) await StopForChange();
            if (info != null && info.paired && info.accountState == "removed")
                try { await Host.Run("unpair", 25000); } catch (Exception) { }
            string url = null;
            try
            {
                HostResult result = await Host.Exec("link begin --json", null, 25000);
                if (result.ExitCode == 0 && result.Ok) url = result.Text("url");
            }
            catch (Exception) { }
            if (!IsWebUrl(url)) throw new Exception("Could not start linking. Please try again.");
            if (!OpenBrowser(url))
            {
                try { await Host.Run("link cancel --json", 25000); } catch (Exception) { }
                throw new Exception(CouldNotOpenBrowser);
            }
            expectLink = true;
        });

        private async Task Pair()
        {
            if (busy) return;
            string value = code.Value.Trim().ToUpperInvariant();
            if (!Regex.IsMatch(value, "^[A-Z0-9]{6}$")) { accountError = "Enter the six-character code from Add computer in your dashboard."; Repaint(); code.Focus(); return; }
            bool linked = false;
            checkingCode = true;
            await Act(Area.Account, async () =>
            {
                try
                {
                    if (HostRunning() || restartAt != null) await StopForChange();
                    HostResult result = await Host.Exec("pair " + value + " --json", null, 25000);
                    if (result.ExitCode != 0 || (result.Json != null && !result.Ok)) throw new Exception(result.Message);
                    linked = true; code.Value = ""; codeEntry = false;
                }
                finally { checkingCode = false; }
                await RefreshInfo();
                StartSupervised();
                await Task.Delay(1200);
            });
            if (linked) Restore();
        }

        private async Task Unlink()
        {
            if (busy || model == null) return;
            string account = model.One.Title, email = info != null && !string.IsNullOrEmpty(info.accountEmail) ? info.accountEmail : "your Cylavel account";
            if (!ThemedDialog.Confirm(VisibleOwner, "Unlink this computer?", account + " will be removed from " + email + " and can no longer be reached. You can link it again any time.", "Unlink", ButtonStyle.Destructive, true)) return;
            await Act(Area.Account, async () =>
            {
                unlinking = true; Repaint();
                try
                {
                    await StopForChange();
                    HostResult result = await Host.Exec("unlink --json", null, 25000);
                    if (result.ExitCode != 0 || !result.Ok) throw new Exception(result.Message);
                    string warning = result.Text("error");
                    if (result.Flag("removedFromAccount") == false && !string.IsNullOrWhiteSpace(warning)) throw new Exception(warning);
                }
                finally { unlinking = false; }
            });
        }

        private async Task StopForChange()
        {
            CancelRestart();
            stopRequested = true;
            if (!HostRunning()) return;
            stopping = true;
            try { await Task.Run(() => Host.Stop()); }
            finally { stopping = false; }
        }

        private async Task StopHost() => await Act(Area.Host, async () =>
        {
            Repaint();
            await StopForChange();
        });

        private async Task ShowAdvanced()
        {
            if (busy || info == null) return;
            using (AdvancedWindow window = new AdvancedWindow(info, HostRunning(), null))
            {
            if (window.ShowDialog(VisibleOwner) != DialogResult.OK) return;
            string arguments = window.Arguments;
            await Act(Area.Options, async () =>
            {
                await Host.Run(arguments, 25000);
                if (!HostRunning()) return;
                await StopForChange();
                StartSupervised();
                await Task.Delay(1200);
            });
            }
        }

        private async void ToggleStartAtSignIn()
        {
            if (Offscreen || info == null) return;
            bool on = login.Checked;
            await Act(Area.Options, () => Host.Run("autostart " + (on ? "enable" : "disable"), 25000));
        }

        private async void RefreshSoon()
        {
            await RefreshInfo();
        }

        private Task RefreshInfo()
        {
            if (Offscreen || IsDisposed) return Task.FromResult(0);
            if (reading != null) { readAgain = true; return reading; }
            Task loop = ReadLoop();
            if (!loop.IsCompleted) reading = loop;
            return loop;
        }

        private async Task ReadLoop()
        {
            try
            {
                do { readAgain = false; await ReadOnce(); } while (readAgain && !IsDisposed);
            }
            finally { reading = null; }
            if (!IsDisposed) Repaint();
        }

        private async Task ReadOnce()
        {
            try
            {
                info = await Host.Info();
                statusError = null;
            }
            catch (Exception exception)
            {
                statusError = string.IsNullOrWhiteSpace(exception.Message) ? HostResult.NoAnswer : exception.Message.Trim();
            }
            if (IsDisposed) return;
            if (PackagedApp.Active) legacyInstalled = PackagedApp.HasLegacyInstallation;
            else if (Visible) { firewallReady = Firewall.Ready(); priorityInstalled = Setup.PriorityInstalled(); controllerInstalled = Setup.ControllerInstalled(); }
            Adopt();
            await FollowLink();
        }

        private async Task FollowLink()
        {
            if (info == null) return;
            if (info.linkConfirmationPending)
            {
                if (busy) return;
                busy = true;
                try
                {
                    await StopForChange();
                    Restore();
                    string email = info.accountEmail ?? "";
                    email = email.Trim();
                    bool confirm = email.Length != 0 && ThemedDialog.Confirm(VisibleOwner, "Link this computer to " + email + "?", "This account will be able to connect to this computer.", "Link", ButtonStyle.Primary, false);
                    HostResult result = await Host.Exec(confirm ? "link confirm --json" : "unlink --json", confirm ? info.deviceId : null, 25000);
                    if (result.ExitCode != 0 || !result.Ok) throw new Exception("Could not confirm the link. Please try again.");
                    expectLink = confirm;
                    finishing = false;
                    codeEntry = false; accountError = null;
                    if (email.Length == 0) accountError = "Could not verify the linked account. Please try again.";
                    info = await Host.Info();
                }
                catch (Exception exception) { ShowError(Area.Account, exception.Message); return; }
                finally { busy = false; }
            }
            LinkInfo link = info.link;
            bool paired = info.paired && info.accountState != "removed";
            if (link != null && link.state == "waiting") expectLink = true;
            if (paired && (expectLink || finishing))
            {
                expectLink = false; finishing = false; codeEntry = false; accountError = null; autoStarted = true;
                Restore();
                try { StartSupervised(); }
                catch (Exception exception) { ShowError(Area.Host, exception.Message); }
                return;
            }
            if (link != null && (link.state == "failed" || link.state == "expired"))
            {
                string message = link.state == "expired" ? Dashboard.ExpiredHere
                    : string.IsNullOrWhiteSpace(link.error) ? Dashboard.CouldNotLink : link.error.Trim();
                expectLink = finishing = false;
                info.link = null;
                ShowError(Area.Account, message);
                try { await Host.Run("link cancel --json", 25000); }
                catch (Exception) { }
            }
            else if (finishing && (DateTime.UtcNow - finishingSince).TotalSeconds > 40) OnLinkUnanswered(Dashboard.TimedOut);
        }

        private void OnLinking()
        {
            if (info != null && info.paired && info.accountState != "removed") return;
            finishing = true; finishingSince = DateTime.UtcNow; accountError = null; Repaint();
        }

        private void OnLinkUnanswered(string text)
        {
            finishing = false;
            if (info != null && info.paired && info.accountState != "removed") { Repaint(); return; }
            ShowError(Area.Account, text);
        }

        private void OnShowSignal() { if (finishing) { finishing = false; expectLink = true; } Restore(); RefreshSoon(); }

        private static bool HostRunning() { Process[] processes = Host.Processes(); bool running = processes.Length > 0; foreach (Process p in processes) p.Dispose(); return running; }

        private void Adopt()
        {
            if (stopping) return;
            Process[] processes = Host.Processes();
            try
            {
                if (processes.Length == 0 || (watched != null && processes.Any(p => p.Id == watched.Id))) return;
                Watch(processes[0]);
                processes[0] = null;
                stopRequested = false;
                CancelRestart();
            }
            finally { foreach (Process p in processes) if (p != null) p.Dispose(); }
        }

        private void Watch(Process process)
        {
            if (watched != null) { watched.Exited -= OnHostExited; watched.Dispose(); }
            watched = process;
            try { watchedSince = process.StartTime.ToUniversalTime(); }
            catch (Exception) { watchedSince = DateTime.UtcNow; }
            try { process.EnableRaisingEvents = true; process.Exited += OnHostExited; }
            catch (Exception) { }
        }

        private void OnHostExited(object sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke((Action)(() => HostExited((Process)sender))); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void HostExited(Process process)
        {
            if (!ReferenceEquals(process, watched)) return;
            int code = -1;
            try { code = process.ExitCode; }
            catch (Exception) { }
            watched = null;
            process.Exited -= OnHostExited;
            process.Dispose();
            if (stopRequested || IsDisposed) { Repaint(); return; }
            if (code == 78 || HostRunning()) { RefreshSoon(); return; }
            if ((DateTime.UtcNow - watchedSince).TotalMinutes >= 5) quickExits = 0;
            int delay = Supervision.Delay(quickExits, code);
            quickExits++;
            restartAt = DateTime.UtcNow.AddSeconds(delay);
            countdown.Start();
            Repaint();
        }

        private void RestartTick()
        {
            if (restartAt == null) { countdown.Stop(); return; }
            if (DateTime.UtcNow < restartAt.Value) { Repaint(); return; }
            restartAt = null;
            countdown.Stop();
            try { StartSupervised(); }
            catch (Exception exception) { ShowError(Area.Host, exception.Message); }
            RefreshSoon();
        }

        private void CancelRestart()
        {
            restartAt = null;
            if (countdown != null) countdown.Stop();
        }

        private void StartSupervised()
        {
            if (info != null && info.linkConfirmationPending) return;
            CancelRestart();
            if (info != null && info.paired && !info.signalingConfigured) throw new Exception(Dashboard.NoConnectionSettings);
            stopRequested = false;
            Process process = Host.Start(true);
            if (process == null) return;
            if (watched != null && watched.Id == process.Id) { process.Dispose(); return; }
            Watch(process);
        }

        private async void RequestBorderlessOnce()
        {
            if (Offscreen || startup == Startup.Link || borderlessAsked) return;
            borderlessAsked = true;
            if (!PackagedApp.BorderlessSupported || PackagedApp.BorderlessAllowed || Preferences.BorderlessRequested) return;
            Preferences.BorderlessRequested = true;
            await PackagedApp.RequestBorderless();
        }

        internal void Listen(WaitHandle show, WaitHandle quit, WaitHandle linking, WaitHandle timedOut, WaitHandle unanswered, WaitHandle update, WaitHandle afterUpdate)
        {
            new Thread(() =>
            {
                try
                {
                    WaitHandle[] handles = { show, quit, linking, timedOut, unanswered, update, afterUpdate };
                    Action[] actions = { OnShowSignal, () => QuitNow(true),
                        OnLinking, () => OnLinkUnanswered(Dashboard.TimedOut),
                        () => OnLinkUnanswered(HostResult.NoAnswer), OnUpdateSignal, OnAfterUpdateSignal };
                    int index;
                    do
                    {
                        index = WaitHandle.WaitAny(handles);
                        while (!IsHandleCreated && !IsDisposed) Thread.Sleep(50);
                        if (IsDisposed) return;
                        BeginInvoke(actions[index]);
                    } while (index != 1);
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }) { IsBackground = true, Name = "Cylavel dashboard signals" }.Start();
        }

        private void Restore()
        {
            if (IsDisposed) return;
            bool wasHidden = !Visible;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            if (wasHidden) { RefreshSoon(); CheckUpdateOnOpen(); }
        }

        private void HideToTray()
        {
            Hide();
            if (Preferences.TrayNoticeShown) return;
            tray.ShowBalloonTip(10000, "Cylavel keeps running in the notification area", "Open it again from its icon next to the clock (it may be under ^), or start Cylavel again. Quit it from the icon’s menu.", ToolTipIcon.Info);
            Preferences.TrayNoticeShown = true;
        }

        private void QuitFromMenu()
        {
            if (HostRunning() || restartAt != null)
            {
                if (!Confirm("Quit Cylavel?", "This computer will be offline until you open Cylavel again.", "Quit")) return;
            }
            QuitNow(true);
        }

        private void QuitNow(bool stopHost)
        {
            if (download != null) download.Cancel();
            CancelRestart();
            stopRequested = true;
            if (stopHost) try { Host.Stop(); } catch (Exception) { }
            allowClose = true;
            tray.Visible = false;
            Close();
            if (exit != null) exit();
        }

        private void ShowLogs()
        {
            if (logWindow == null || logWindow.IsDisposed)
                logWindow = new LogWindow(() => info, DiagnosticsSummary, false, null);
            if (logWindow.WindowState == FormWindowState.Minimized) logWindow.WindowState = FormWindowState.Normal;
            logWindow.Show(); logWindow.Activate();
        }

        private string DiagnosticsSummary()
        {
            string current = Dashboard.ShortVersion(info == null ? null : info.version);
            string edition = PackagedApp.Active ? PackagedApp.EditionNote(PackagedApp.Family).Split(new[] { "\r\n" }, StringSplitOptions.None)[0] : "Edition: direct download";
            string account = model != null && model.Linked ? (!string.IsNullOrEmpty(info.accountEmail) ? "Account: linked to " + info.accountEmail : "Account: linked") : "Account: not linked";
            return "Cylavel " + (current ?? "(version not known yet)") + " · " + (model == null ? "Checking…" : model.One.Status) + "\r\n" + edition + "\r\n" + account;
        }

        private Icon SmallIcon()
        {
            try
            {
                int width = SystemInformation.SmallIconSize.Width;
                if (SHDefExtractIcon(Application.ExecutablePath, 0, 0, out IntPtr large, out IntPtr small, (uint)((width << 16) | 32)) != 0) return null;
                if (large != IntPtr.Zero) DestroyIcon(large);
                if (small == IntPtr.Zero) return null;
                trayIcon = small;
                return Icon.FromHandle(small);
            }
            catch (Exception) { return null; }
        }

        private void OpenViewer()
        {
            try { using (Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cylavel-client.exe")) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory })) { } }
            catch (Exception exception) { optionsError = "Could not open Cylavel Viewer: " + exception.Message; Repaint(); }
        }

        private string DashboardUrl()
        {
            string api = info == null ? null : info.apiBase;
            return IsWebUrl(api) ? api.TrimEnd('/') + "/dashboard" : "https://cylavel.example/dashboard";
        }

        internal static bool IsWebUrl(string url)
        {
            return !string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        private static bool OpenBrowser(string url)
        {
            if (!IsWebUrl(url)) return false;
#if MONO
            // Mono's shell execute cannot open a URL; xdg-open opens the desktop's browser, or $BROWSER where it is set.
            try { using (Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false })) { } return true; }
#else
            try { using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } return true; }
#endif
            catch (Exception) { return false; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (timer != null) timer.Dispose();
                if (countdown != null) countdown.Dispose();
                if (updateTimer != null) updateTimer.Dispose();
                if (download != null) download.Cancel();
                if (tray != null) tray.Dispose();
                if (trayMenu != null) trayMenu.Dispose();
                if (tips != null) tips.Dispose();
                if (logWindow != null) logWindow.Dispose();
                if (watched != null) { watched.Exited -= OnHostExited; watched.Dispose(); watched = null; }
            }
            if (trayIcon != IntPtr.Zero) { DestroyIcon(trayIcon); trayIcon = IntPtr.Zero; }
            base.Dispose(disposing);
        }

        internal Size ContentSize { get { return surface.Size; } }

        internal IEnumerable<Control> AllControls()
        {
            Func<Control, IEnumerable<Control>> walk = null;
            walk = parent => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(walk(child)));
            return walk(surface);
        }

        internal WindowModel Model { get { return model; } }

        internal string Dump(string platform, string state)
        {
            List<string> lines = new List<string>();
            lines.Add(string.Format(CultureInfo.InvariantCulture, "# {0} {1} {2}x{3}", platform, state, (int)Math.Round(surface.Width / Fonts.Scale), (int)Math.Round(surface.Height / Fonts.Scale)));
            if (updateCard.Present)
            {
                lines.Add("card update");
                DumpCard(lines, updateCard, updateAction.Present ? updateAction : null);
            }
            lines.Add("card this-computer");
            DumpCard(lines, one, start.Present ? start : (stop.Present ? stop : null));
            lines.Add("card account");
            DumpCard(lines, two, twoAction.Present ? twoAction : null);
            if (setup.Present)
            {
                lines.Add("card setup");
                foreach (SetupRow row in rows.Where(r => r.Present)) lines.Add("  row: " + row.Label.Text + " | " + row.Status.Text + "[" + Tone(row.Status.Ink) + "]" + (row.Button.Present ? " | " + row.Button.Text : ""));
                if (setupLine.Present) lines.Add("  " + Describe(setupLine));
            }
            lines.Add("options");
            foreach (Element element in new Element[] { login, advanced, diagnostics, optionsLine })
                if (element.Present) lines.Add("  " + Describe(element));
            lines.Add("footer");
            foreach (Element element in new Element[] { connect, dashboard, version, hint })
                if (element.Present) lines.Add("  " + Describe(element));
            return string.Join("\n", lines) + "\n";
        }

        private static void DumpCard(List<string> lines, Card card, Element side)
        {
            IEnumerable<Element> children = card.Controls.OfType<Element>().Where(e => e.Present && e != side && !(e is Rule))
                .OrderBy(e => e.Top).ThenBy(e => e.Left);
            foreach (Element child in children) lines.Add("  " + Describe(child));
            if (side != null) lines.Add("  " + Describe(side));
        }

        private static string Describe(Element e)
        {
            if (e is TextLine text) return text.Role + (text.Role == "status" || text.Role == "reach" ? "[" + Tone(text.Ink) + "]" : "") + ": " + text.Text;
            if (e is FlatButton b) return "button[" + b.Style.ToString().ToLowerInvariant() + (b.Enabled ? "" : ",disabled") + "]: " + b.Text;
            if (e is LinkButton l) return "link" + (l.Enabled ? "" : "[disabled]") + ": " + l.Text;
            if (e is CodeField f) return "field: " + (f.Value.Length == 0 ? f.Placeholder : f.Value);
            if (e is CheckRow k) return "checkbox[" + (k.Checked ? "on" : "off") + (k.Enabled ? "" : ",disabled") + "]: " + k.Text;
            return e.GetType().Name;
        }

        private static string Tone(Ink ink)
        {
            switch (ink)
            {
                case Ink.Success: return "success";
                case Ink.Warning: return "warning";
                case Ink.Error: return "error";
                case Ink.Muted: return "muted";
                case Ink.Primary: return "primary";
                default: return "text";
            }
        }

        internal string MenuDump()
        {
            List<string> lines = model.Menu.Select(item => item.Separator ? "separator" : (item.Enabled ? "item: " : "item[disabled]: ") + item.Text).ToList();
            lines.Add("tooltip: " + model.Tooltip);
            return string.Join("\n", lines) + "\n";
        }

        internal void SaveSurface(string file)
        {
            using (Bitmap image = TreePainter.Capture(surface.Size, graphics => TreePainter.Paint(surface, graphics)))
            {
                Render.Expect(image, new Point(S(4), S(4)), Colors.Background, "the window background");
                foreach (Card card in new[] { updateCard, one, two, setup }.Where(c => c.Present))
                    Render.Expect(image, new Point(card.Left + S(6), card.Top + card.Height / 2), Colors.Card, "a card");
                foreach (FlatButton button in AllControls().OfType<FlatButton>().Where(b => b.Present && b.Parent is Element && ((Element)b.Parent).Present))
                {
                    Point point = TreePainter.Origin(button, surface);
                    Color fill = !button.Enabled ? Colors.DisabledFill : (button.Style == ButtonStyle.Primary ? Colors.Primary : (button.Style == ButtonStyle.Destructive ? Colors.Error : Colors.SecondaryFill));
                    Render.Expect(image, new Point(point.X + S(4), point.Y + button.Height / 2), fill, "the button " + button.Text);
                }
                image.Save(file, ImageFormat.Png);
            }
        }

        private enum Area { Host, Account, Setup, Options, Update }

        private sealed class SetupRow
        {
            internal bool Present;
            internal readonly Rule Line = new Rule();
            internal readonly TextLine Label = new TextLine("row", Face.Body, Ink.Text) { Wrap = false };
            internal readonly TextLine Status = new TextLine("row", Face.Body, Ink.Success) { Wrap = false };
            internal readonly FlatButton Button = new FlatButton("Allow…", ButtonStyle.Secondary);
        }
    }
}
