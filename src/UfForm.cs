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
		start.Enabled = false;
		Controls.AddRange(new Control[] { host, speed, start, stop, paper });
	}

	void TextChangedInBox() {
		string text = host.Box.Text.Replace("\r\n", "\n");
		int words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
		paper.WordInfo = words > 0 ? words + " ord" : "";
		paper.Content = text;
		start.Enabled = text.Trim().Length > 0;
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
