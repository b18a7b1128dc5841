namespace TypeFlow {
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>TypeFlow's main window: the text, the speed card, Starta and Stoppa, and the paper.</summary>
class UfForm : Form {
	readonly TextHost host = new TextHost();
	readonly MiniCard speed = new MiniCard { Caption = "Hastighet" };
	readonly FlowButton start = new FlowButton { Text = "Starta", Primary = true };
	readonly FlowButton stop = new FlowButton { Text = "Stoppa", Enabled = false };
	readonly PaperView paper = new PaperView { DocName = "Utkast" };
	readonly ContextMenuStrip speedMenu = new ContextMenuStrip();
	readonly Timer run = new Timer();
	string runText = "";
	int interval = 200;

	public UfForm() {
		Text = "TypeFlow";
		BackColor = Pal.Back;
		ForeColor = Pal.Ink;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(Ui.D(1040f), Ui.D(640f));
		MinimumSize = new Size(Ui.D(760f), Ui.D(520f));
		host.Box.Cue = "Skriv eller klistra in texten som ska skrivas…";
		host.Box.TextChanged += delegate { TextChangedInBox(); };
		speed.Value = "60 ord/min";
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
		Controls.AddRange(new Control[] { host, speed, start, stop, paper });
	}

	void TextChangedInBox() {
		string text = host.Box.Text.Replace("\r\n", "\n");
		int words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
		paper.WordInfo = words > 0 ? words + " ord" : "";
		paper.Content = text;
		paper.Mode = PaperView.PaperMode.Idle;
		paper.Typed = 0;
		start.Enabled = text.Trim().Length > 0;
	}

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
		start.Enabled = !on && paper.Content.Trim().Length > 0;
		stop.Enabled = on;
		host.Box.ReadOnly = on;
		speed.Locked = on;
		paper.PickerEnabled = !on;
		paper.Invalidate();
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
}
