namespace TypeFlow {
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>TypeFlow's main window: the text, the speed card, Starta and Stoppa, and the paper.</summary>
class UfForm : Form {
	readonly TextHost host = new TextHost();
	readonly MiniCard speed = new MiniCard { Caption = "Hastighet" };
	readonly FlowButton start = new FlowButton { Text = "Starta", Primary = true };
	readonly FlowButton stop = new FlowButton { Text = "Stoppa", Enabled = false };
	readonly PaperView paper = new PaperView { DocName = "Utkast" };
	readonly ContextMenuStrip speedMenu = new ContextMenuStrip();
	readonly ContextMenuStrip pickerMenu = new ContextMenuStrip();
	readonly Timer run = new Timer();
	readonly Timer preview = new Timer { Interval = 100 };
	string runText = "";
	int interval;
	// The picked window and its DWM thumbnail; both stay zero where no window is picked.
	IntPtr target, thumb;

	public UfForm() {
		Text = "TypeFlow";
		BackColor = Pal.Back;
		ForeColor = Pal.Ink;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(Ui.D(1040f), Ui.D(640f));
		MinimumSize = new Size(Ui.D(760f), Ui.D(520f));
		host.Box.Cue = "Skriv eller klistra in texten som ska skrivas…";
		host.Box.TextChanged += delegate { TextChangedInBox(); };
		SetSpeed(60);
		foreach (int wpm in new int[] { 30, 60, 120 }) {
			int w = wpm;
			speedMenu.Items.Add(w + " ord/min", null, delegate { SetSpeed(w); });
		}
		speed.Click += delegate { if (!speed.Locked) speedMenu.Show(speed, new Point(0, speed.Height)); };
		start.Enabled = false;
		start.Click += delegate { StartRun(); };
		stop.Click += delegate {
			SetRunning(false);
			paper.Countdown = 0;
			paper.Mode = PaperView.PaperMode.Idle;
		};
		run.Tick += delegate { RunTick(); };
		paper.PickerClick += delegate { OpenPicker(); };
		paper.FocusClick += delegate { paper.FocusZoom = !paper.FocusZoom; paper.Invalidate(); };
		preview.Tick += delegate { UpdateThumb(); };
		Controls.AddRange(new Control[] { host, speed, start, stop, paper });
	}

	void TextChangedInBox() {
		string text = host.Box.Text.Replace("\r\n", "\n");
		int words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
		paper.WordInfo = words > 0 ? words + " ord" : "";
		paper.Content = text;
		paper.Mode = PaperView.PaperMode.Idle;
		paper.Typed = 0;
		start.Enabled = HasText;
	}

	// Starta needs more than white space to type.
	bool HasText { get { return paper.Content.Trim().Length > 0; } }

	void SetSpeed(int wordsPerMinute) {
		speed.Value = wordsPerMinute + " ord/min";
		// Five characters a word: 60 ord/min is 300 characters a minute, 200 ms each.
		interval = 60000 / (wordsPerMinute * 5);
	}

	/// <summary>Keeps the paper's text and counts down 3, 2, 1 a second apart before typing it.</summary>
	void StartRun() {
		runText = paper.Content;
		paper.Mode = PaperView.PaperMode.Idle;
		paper.Typed = 0;
		paper.Countdown = 3;
		SetRunning(true);
		run.Interval = 1000;
		run.Start();
	}

	void RunTick() {
		if (paper.Countdown > 0) {
			paper.Countdown--;
			if (paper.Countdown > 0) return;
			if (target != IntPtr.Zero) {
				if (Native.IsIconic(target)) Native.ShowWindow(target, Native.SW_RESTORE);
				Native.SetForegroundWindow(target);
			}
			paper.Mode = PaperView.PaperMode.Live;
			run.Interval = interval;
			return;
		}
		try {
			SendKeys.SendWait(Keystroke(runText[paper.Typed]));
		} catch (ArgumentException) {
			// Mono's SendKeys refuses the braced ( ) [ ] { } that Windows takes; under Mono the
			// keys reach no other program anyway, so the run goes on.
		}
		paper.Typed++;
		if (paper.Typed >= runText.Length) {
			SetRunning(false);
			paper.Mode = PaperView.PaperMode.Done;
		}
	}

	/// <summary>While a run is on, only Stoppa answers; all of it returns when the run ends.</summary>
	void SetRunning(bool on) {
		if (!on) run.Stop();
		start.Enabled = !on && HasText;
		stop.Enabled = on;
		host.Box.ReadOnly = on;
		speed.Locked = on;
		paper.PickerEnabled = !on;
		paper.Invalidate();
	}

	/// <summary>Offers "Inget fönster" and the main window of every other program that shows one.</summary>
	void OpenPicker() {
		pickerMenu.Items.Clear();
		pickerMenu.Items.Add("Inget fönster", null, delegate { SetTarget(IntPtr.Zero, "", null); });
		int self = Process.GetCurrentProcess().Id;
		foreach (Process p in Process.GetProcesses()) {
			if (p.Id == self || p.MainWindowHandle == IntPtr.Zero || p.MainWindowTitle.Length == 0) continue;
			IntPtr h = p.MainWindowHandle;
			string title = p.MainWindowTitle;
			Bitmap icon = IconOf(p);
			pickerMenu.Items.Add(title, icon, delegate { SetTarget(h, title, icon); });
		}
		pickerMenu.Show(paper.PointToScreen(paper.PickerAnchor));
	}

	static Bitmap IconOf(Process p) {
		try {
			using (Icon icon = Icon.ExtractAssociatedIcon(p.MainModule.FileName)) return icon.ToBitmap();
		} catch (Win32Exception) {
			// Windows refuses access to the modules of some processes.
			return null;
		}
	}

	void SetTarget(IntPtr h, string title, Bitmap icon) {
		DropThumb();
		target = h;
		paper.HasTarget = h != IntPtr.Zero;
		paper.TargetTitle = title;
		paper.TargetIcon = icon;
		paper.TargetMinimized = paper.HasTarget && Native.IsIconic(h);
		if (paper.HasTarget) preview.Start(); else preview.Stop();
		paper.Invalidate();
	}

	/// <summary>
	/// Keeps the picked window's thumbnail on the paper's ThumbArea at the source's aspect ratio,
	/// hidden while the countdown's ring shows; with FocusZoom the source is its focused control.
	/// </summary>
	void UpdateThumb() {
		bool minimized = Native.IsIconic(target);
		if (minimized != paper.TargetMinimized) { paper.TargetMinimized = minimized; paper.Invalidate(); }
		if (minimized) { DropThumb(); return; }
		if (thumb == IntPtr.Zero && Native.DwmRegisterThumbnail(Handle, target, out thumb) != 0) return;
		Native.ThumbProps props = new Native.ThumbProps { Flags = Native.TNP_RECTDESTINATION | Native.TNP_VISIBLE | Native.TNP_OPACITY, Opacity = 255 };
		Size size;
		Native.DwmQueryThumbnailSourceSize(thumb, out size);
		Rectangle source = new Rectangle(Point.Empty, size);
		if (paper.FocusZoom) {
			Rectangle focus = FocusedControl();
			if (!focus.IsEmpty) { source = focus; props.Source = Native.Rect.Of(focus); props.Flags |= Native.TNP_RECTSOURCE; }
		}
		Rectangle area = RectangleToClient(paper.RectangleToScreen(paper.ThumbArea));
		props.Visible = paper.Countdown <= 0 && !paper.ThumbArea.IsEmpty && source.Width > 0 && source.Height > 0;
		if (props.Visible) {
			float scale = Math.Min((float)area.Width / source.Width, (float)area.Height / source.Height);
			int w = (int)(source.Width * scale), h = (int)(source.Height * scale);
			props.Destination = Native.Rect.Of(new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h));
		}
		Native.DwmUpdateThumbnailProperties(thumb, ref props);
	}

	/// <summary>The picked window's focused control relative to the window; empty when that is the window itself.</summary>
	Rectangle FocusedControl() {
		Native.GuiThreadInfo info = new Native.GuiThreadInfo();
		info.Size = Marshal.SizeOf(info);
		if (!Native.GetGUIThreadInfo(Native.GetWindowThreadProcessId(target, IntPtr.Zero), ref info)) return Rectangle.Empty;
		if (info.Focus == IntPtr.Zero || info.Focus == target) return Rectangle.Empty;
		Native.Rect w, f;
		Native.GetWindowRect(target, out w);
		Native.GetWindowRect(info.Focus, out f);
		return Rectangle.FromLTRB(f.Left - w.Left, f.Top - w.Top, f.Right - w.Left, f.Bottom - w.Top);
	}

	void DropThumb() {
		if (thumb == IntPtr.Zero) return;
		Native.DwmUnregisterThumbnail(thumb);
		thumb = IntPtr.Zero;
	}

	protected override void OnFormClosed(FormClosedEventArgs e) {
		preview.Stop();
		DropThumb();
		base.OnFormClosed(e);
	}

	/// <summary>One character in SendKeys' form: its codes go in braces, a line break is ENTER.</summary>
	internal static string Keystroke(char c) {
		if (c == '\n') return "{ENTER}";
		if (c == '\t') return "{TAB}";
		return "+^%~(){}[]".IndexOf(c) >= 0 ? "{" + c + "}" : c.ToString();
	}

	/// <summary>
	/// Lays out the drawn shapes first, then grows each control by the margin it paints its
	/// shadow or focus ring into, so the shapes line up on the grid.
	/// </summary>
	protected override void OnLayout(LayoutEventArgs e) {
		base.OnLayout(e);
		int pad = Ui.D(24f), gap = Ui.D(14f);
		int colW = Math.Min(Ui.D(380f), (ClientSize.Width - pad * 2 - gap) / 2);
		int bottom = ClientSize.Height - pad;
		int btnH = Ui.D(46f), cardH = Ui.D(64f);
		Rectangle buttons = new Rectangle(pad, bottom - btnH, colW, btnH);
		Rectangle card = new Rectangle(pad, buttons.Y - gap - cardH, colW, cardH);
		Rectangle text = new Rectangle(pad, pad, colW, card.Y - gap - pad);
		int startW = (colW - gap) * 3 / 5;
		int ring = TextHost.Ring, button = FlowButton.ShadowMargin, shadow = PaperView.ShadowMargin;
		host.Bounds = Rectangle.Inflate(text, ring, ring);
		// The card keeps 2 units on top to rise into on hover.
		speed.Bounds = Rectangle.FromLTRB(card.X, card.Y - Ui.D(2f), card.Right, card.Bottom);
		start.Bounds = Rectangle.Inflate(new Rectangle(buttons.X, buttons.Y, startW, btnH), button, button);
		stop.Bounds = Rectangle.Inflate(new Rectangle(buttons.X + startW + gap, buttons.Y, colW - startW - gap, btnH), button, button);
		paper.Bounds = Rectangle.Inflate(Rectangle.FromLTRB(text.Right + gap * 2, pad, ClientSize.Width - pad, bottom), shadow, shadow);
	}
}
/// <summary>The Windows calls behind the picked window; reached only once a window is picked.</summary>
static class Native {
	public const int SW_RESTORE = 9;
	public const int TNP_RECTDESTINATION = 0x1, TNP_RECTSOURCE = 0x2, TNP_OPACITY = 0x4, TNP_VISIBLE = 0x8;

	[StructLayout(LayoutKind.Sequential)]
	public struct Rect {
		public int Left, Top, Right, Bottom;
		public static Rect Of(Rectangle r) { return new Rect { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom }; }
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct ThumbProps {
		public int Flags;
		public Rect Destination, Source;
		public byte Opacity;
		public bool Visible, SourceClientAreaOnly;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct GuiThreadInfo {
		public int Size, Flags;
		public IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret;
		public Rect CaretRect;
	}

	[DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
	[DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
	[DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
	[DllImport("user32.dll")] public static extern int GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);
	[DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(int threadId, ref GuiThreadInfo info);
	[DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
	[DllImport("dwmapi.dll")] public static extern int DwmRegisterThumbnail(IntPtr destination, IntPtr source, out IntPtr thumb);
	[DllImport("dwmapi.dll")] public static extern int DwmUnregisterThumbnail(IntPtr thumb);
	[DllImport("dwmapi.dll")] public static extern int DwmQueryThumbnailSourceSize(IntPtr thumb, out Size size);
	[DllImport("dwmapi.dll")] public static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref ThumbProps props);
}
}
