/*
 * Defines four owner-drawn WinForms controls: a pill-shaped action button, a summary card with a
 * chevron, a text box that paints a placeholder, and a rounded shell that hosts that text box. The
 * pill button, card and shell derive from Ctl, whose Animate override each frame OR-s in its own
 * pending fades. Each Paint method reads the eased hover, press and focus values, plus the Primary
 * button's shimmer progress, to blend colours and offsets. The shell also polls its child edit
 * control each animation step for scroll position and line count to draw a scroll thumb.
 */
namespace TypeFlow {
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// 主操作按钮。
/// Primary 为浅蓝渐变药丸，带呼吸光晕与悬浮时的光泽扫过；否则为深色描边药丸。
/// </summary>
class FlowButton : Ctl {
	/// <summary>
	/// Inset kept clear on every side so the glow and the hover lift can paint outside the pill
	/// without being cut off.
	/// </summary>
	public static int ShadowMargin { get { return Ui.D(9f); } }

	public bool Primary;
	/// <summary>
	/// The shimmer advances by Dt/0.75 per step, so a run from 0 to 1.5 lasts about 1.125 s. Only
	/// the first 0.75 s moves the band, and the rest is a pause.
	/// </summary>
	float sheen = 2f; // 2 = 已越过；0→1.5
	/// <summary>
	/// Eases toward 1 when enabled and 0 when disabled, so colours fade rather than switch.
	/// </summary>
	float enabledT = 1f;

	protected override bool Animate() {
		bool c = base.Animate();
		c |= Anim.Approach(ref enabledT, Enabled ? 1f : 0f, 12f);
		bool more = false;
		if (sheen < 1.5f) { sheen += Anim.Dt / 0.75f; more = true; }
		// A Primary button that is enabled always asks for another step, because its glow pulses
		// without pause.
		return c | more | (Primary && Enabled);
	}

	protected override void OnMouseEnter(EventArgs e) {
		base.OnMouseEnter(e);
		// Restarting at 0 replays the sweep on every enter, and a disabled button never starts
		// one.
		if (Enabled) sheen = 0f;
	}

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		Ui.Hq(g);
		int shadow = ShadowMargin;
		// Rises up to 2 scaled pixels while hovered and drops back as press approaches 1.
		float lift = Ui.F(2f) * hover * (1f - press);
		RectangleF r = new RectangleF(shadow, shadow - lift, Width - shadow * 2, Height - shadow * 2);
		float radius = r.Height / 2f;
		if (Primary) {
			// Sine pulse in the range 0 to 1 with a period of 2.8 s. Enabled, glow spans 0.75 to
			// 1.3, giving a halo alpha of about 71 to 123.
			float pulse = 0.5f + 0.5f * (float)Math.Sin(Anim.Time * Math.PI * 2.0 / 2.8);
			float glow = enabledT * (0.75f + 0.25f * pulse + 0.3f * hover);
			RectangleF gr = new RectangleF(r.X + Ui.F(4f), r.Y + Ui.F(5f), r.Width - Ui.F(8f), r.Height);
			Ui.Glow(g, gr, radius, Pal.Blue2, (int)(95 * glow), Ui.F(9f), 8);
			Color top = Pal.Mix(Color.FromArgb(93, 131, 255), Color.FromArgb(108, 144, 255), hover);
			Color bottom = Pal.Mix(Color.FromArgb(53, 99, 246), Color.FromArgb(64, 110, 250), hover);
			// When disabled, both gradient ends blend toward dark navy as enabledT falls.
			top = Pal.Mix(Color.FromArgb(37, 52, 104), top, enabledT);
			bottom = Pal.Mix(Color.FromArgb(30, 44, 92), bottom, enabledT);
			using (GraphicsPath p = Ui.Round(r, radius))
			using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1f, r.Width, r.Height + 2f), top, bottom, 90f))
				g.FillPath(b, p);
			if (sheen < 1.5f && enabledT > 0.5f) {
				// Graphics.Clip returns a copy. The copy is restored and disposed after the band,
				// so later strokes and text are not confined to the pill.
				Region saved = g.Clip;
				using (GraphicsPath clip = Ui.Round(r, radius))
					g.SetClip(clip, CombineMode.Intersect);
				float t = Anim.EaseOut(Math.Min(1f, sheen));
				float w = r.Width * 0.5f;
				// At t = 0 the band's centre sits w left of the pill, and at t = 1 it sits w right
				// of it. At either end the band lies wholly outside the clip.
				float x = r.X - w + (r.Width + w * 2f) * t;
				RectangleF band = new RectangleF(x - w / 2f, r.Y - 4f, w, r.Height + 8f);
				using (LinearGradientBrush s = new LinearGradientBrush(band, Color.Transparent, Color.Transparent, 100f)) {
					ColorBlend cb = new ColorBlend();
					cb.Colors = new Color[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(54, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) };
					cb.Positions = new float[] { 0f, 0.5f, 1f };
					s.InterpolationColors = cb;
					g.FillRectangle(s, band);
				}
				g.Clip = saved;
				saved.Dispose();
			}
			Ui.StrokeRound(g, Pal.A(Color.White, (int)(26 * enabledT + 8)), r, radius, 1f);
			// A faint arc near the top edge, drawn from 200° through 140°, that reads as a
			// highlight.
			using (Pen pp = new Pen(Pal.A(Color.White, (int)(48 * enabledT)), 1f))
				g.DrawArc(pp, r.X + radius * 0.35f, r.Y + 1f, r.Width - radius * 0.7f, radius * 1.2f, 200, 140);
			Color txt = Pal.Mix(Color.FromArgb(150, 160, 195), Color.White, enabledT);
			Ui.Text(g, Text, Ui.Button, txt, Rectangle.Round(r), HorizontalAlignment.Center);
		} else {
			// Hover is scaled by enabledT, so a disabled outline button shows no hover tint.
			Color fill = Pal.Mix(Color.FromArgb(12, 13, 18), Color.FromArgb(21, 23, 31), hover * enabledT);
			Ui.FillRound(g, fill, r, radius);
			Ui.StrokeRound(g, Pal.Mix(Pal.Line2, Pal.LineHover, hover * enabledT), r, radius, 1f);
			Color txt = Pal.Mix(Color.FromArgb(96, 104, 124), Pal.Ink, enabledT);
			Ui.Text(g, Text, Ui.Button, txt, Rectangle.Round(r), HorizontalAlignment.Center);
		}
	}
}

/// <summary>小摘要卡：标题 + 数值 + 下拉箭头。</summary>
class MiniCard : Ctl {
	public string Caption = "";
	string value = "";
	/// <summary>
	/// Only Value repaints on assignment, so changing Caption needs an explicit Invalidate.
	/// </summary>
	public string Value { get { return value; } set { this.value = value; Invalidate(); } }

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		Ui.Hq(g);
		float lift = Ui.F(2f) * hover;
		// The top 2 scaled pixels are reserved so the card can rise into them on hover.
		RectangleF r = new RectangleF(0.5f, Ui.F(2f) - lift + 0.5f, Width - 1.5f, Height - Ui.F(2f) - 1.5f);
		float radius = Ui.F(11f);
		Ui.FillRound(g, Pal.Mix(Pal.Mini, Color.FromArgb(14, 16, 22), hover), r, radius);
		Ui.StrokeRound(g, Pal.Mix(Pal.Line, Color.FromArgb(58, 64, 82), hover), r, radius, 1f);
		int ox = Ui.D(12f);
		Ui.Text(g, Caption, Ui.MiniLabel, Pal.Dim, ox, (int)(r.Y + Ui.F(11f)));
		Ui.Text(g, value, Ui.MiniValue, Pal.Ink, ox, (int)(r.Y + Ui.F(33f)));
		// chevron
		float ccx = r.Right - Ui.F(16f), ccy = r.Y + Ui.F(41f);
		using (Pen p = new Pen(Pal.Mix(Pal.Faint, Pal.Label, hover), Ui.F(1.4f))) {
			p.StartCap = p.EndCap = LineCap.Round;
			g.DrawLines(p, new PointF[] { new PointF(ccx - Ui.F(4f), ccy - Ui.F(2f)), new PointF(ccx, ccy + Ui.F(2f)), new PointF(ccx + Ui.F(4f), ccy - Ui.F(2f)) });
		}
		DrawLockOverlay(g, true);
	}
}

/// <summary>TextBox 外壳 + Ctrl+A 全选；占位符在 WM_PAINT 后于其上绘制。</summary>
class CueTextBox : TextBox {
	public string Cue = "";
	public Color CueColor = Color.FromArgb(92, 102, 124);
	bool wasEmpty = true;

	protected override void WndProc(ref Message m) {
		base.WndProc(ref m);
		// The placeholder is painted after the native paint, so it sits on top. It appears only
		// while the box is empty and a cue is set.
		if (m.Msg == 0x000F /* WM_PAINT */ && TextLength == 0 && Cue.Length > 0) {
			using (Graphics g = CreateGraphics())
				TextRenderer.DrawText(g, Cue, Font, new Rectangle(1, 0, Width - 2, Height), CueColor,
					TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
		}
	}
	protected override void OnTextChanged(EventArgs e) {
		base.OnTextChanged(e);
		bool empty = TextLength == 0;
		// Repaints only when the box flips between empty and non-empty, which is when the
		// placeholder must appear or vanish.
		if (empty != wasEmpty) Invalidate();
		wasEmpty = empty;
	}
	protected override void OnKeyDown(KeyEventArgs e) {
		// Ctrl+A is handled here, and suppressing the key press keeps it from reaching the box as
		// input.
		if (e.Control && e.KeyCode == Keys.A) { SelectAll(); e.SuppressKeyPress = true; return; }
		base.OnKeyDown(e);
	}
}

/// <summary>原创文本宿主：圆角外壳 + 悬浮态 + 焦点蓝环 + 滚动余量。</summary>
class TextHost : Ctl {
	const int EM_GETLINECOUNT = 0x00BA;
	const int EM_GETFIRSTVISIBLELINE = 0x00CE;

	public readonly CueTextBox Box = new CueTextBox();
	float focusT;
	/// <summary>
	/// Starting at -1 makes the first poll always count as a change.
	/// </summary>
	int lastFirst = -1, lastCount = -1;

	public static int Ring { get { return Ui.D(3f); } }

	[DllImport("user32.dll", EntryPoint = "SendMessage")]
	static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

	public TextHost() {
		Cursor = Cursors.IBeam;
		Box.BorderStyle = BorderStyle.None;
		Box.Multiline = true;
		Box.AcceptsReturn = true;
		Box.AcceptsTab = false;
		Box.WordWrap = true;
		Box.ScrollBars = ScrollBars.None;
		Box.BackColor = Pal.Field;
		Box.ForeColor = Color.FromArgb(233, 238, 248);
		Box.Font = Ui.Input;
		Box.MaxLength = 0;
		Box.GotFocus += delegate { Invalidate(); };
		Box.LostFocus += delegate { Invalidate(); };
		// The child receives the mouse events, so it drives the shell's hover flag itself.
		Box.MouseEnter += delegate { over = true; };
		Box.MouseLeave += delegate { over = false; };
		Controls.Add(Box);
	}
	protected override void OnLayout(LayoutEventArgs e) {
		base.OnLayout(e);
		int ring = Ring;
		// Insets the box 12 px left, 16 px right to leave room for the thumb, 10 px top and 8 px
		// bottom, each inside the ring.
		Box.Bounds = new Rectangle(ring + Ui.D(12f), ring + Ui.D(10f), Width - ring * 2 - Ui.D(12f) - Ui.D(16f), Height - ring * 2 - Ui.D(18f));
	}
	protected override void OnMouseDown(MouseEventArgs e) {
		base.OnMouseDown(e);
		Box.Focus();
		// Clicking the shell focuses the box and puts the caret at the end of the text.
		Box.SelectionStart = Box.TextLength;
	}
	protected override bool Animate() {
		bool c = base.Animate();
		c |= Anim.Approach(ref focusT, Box.Focused ? 1f : 0f, 14f);
		bool scroll = false;
		if (Box.IsHandleCreated) {
			int first = (int)SendMessage(Box.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
			int count = (int)SendMessage(Box.Handle, EM_GETLINECOUNT, IntPtr.Zero, IntPtr.Zero);
			// Any change in scroll position or line count reports true so the thumb is redrawn.
			if (first != lastFirst || count != lastCount) { lastFirst = first; lastCount = count; scroll = true; }
		}
		return c | scroll;
	}

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		Ui.Hq(g);
		float ring = Ring;
		RectangleF r = new RectangleF(ring + 0.5f, ring + 0.5f, Width - ring * 2 - 1f, Height - ring * 2 - 1f);
		float radius = Ui.F(11f);
		if (focusT > 0.01f)
			Ui.StrokeRound(g, Pal.A(Pal.Blue, (int)(30 * focusT)), RectangleF.Inflate(r, ring / 2f, ring / 2f), radius + ring / 2f, ring);
		Ui.FillRound(g, Pal.Field, r, radius);
		Color line = Pal.Mix(Pal.Mix(Pal.Line, Color.FromArgb(58, 64, 82), hover), Pal.Blue, focusT);
		Ui.StrokeRound(g, line, r, radius, 1f);
		// 滚动指示：非悬浮也可见。
		int rowH = Math.Max(1, Box.Font.Height);
		int visibleRows = Math.Max(1, Box.Height / rowH);
		if (lastCount > visibleRows) {
			float trackY = r.Y + Ui.F(10f), trackH = r.Height - Ui.F(20f);
			float thumbH = Math.Max(Ui.F(18f), trackH * visibleRows / lastCount);
			float maxFirst = Math.Max(1f, lastCount - visibleRows);
			float p = lastFirst / maxFirst;
			RectangleF thumb = new RectangleF(r.Right - Ui.F(8f), trackY + (trackH - thumbH) * Math.Min(1f, p), Ui.F(3f), thumbH);
			Ui.FillRound(g, Pal.Mix(Color.FromArgb(48, 56, 78), Color.FromArgb(78, 90, 120), hover), thumb, Ui.F(1.5f));
		}
	}
}
}
