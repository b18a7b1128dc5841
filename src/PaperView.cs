/*
 * Draws a page that reveals a text as it is typed or, when a target window is set, a dark live
 * panel with a preview area, window picker and countdown. On demand during OnPaint, Relayout
 * word-wraps the content into Line ranges. Typed then splits each line into an inked part and a
 * ghost part, with a caret at the boundary. Each paint recomputes the picker and focus hit
 * rectangles, and the mouse handlers read them, so clicks are tested against the last frame's
 * geometry. Animate eases the hover, mode, scroll and countdown values that the painters read, and
 * reports whether another frame is wanted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TypeFlow
{
    class PaperView : Ctl
    {
        /// <summary>
        /// Full text; typed counts how many leading characters are drawn as already written.
        /// </summary>
        string text = "";
        readonly List<Line> lines = new List<Line>();
        /// <summary>
        /// Maps a word or single character to its pixel width in Ui.Paper, filled by WordWidth.
        /// </summary>
        readonly Dictionary<string, int> widthCache = new Dictionary<string, int>();
        /// <summary>
        /// Wrap width that lines was built for; -1 marks the layout stale so the next paint
        /// rebuilds it.
        /// </summary>
        int layoutWidth = -1;
        int typed;
        public enum PaperMode { Idle, Live, Done }
        PaperMode mode = PaperMode.Idle;

        public string TargetTitle = "";
        public bool HasTarget;
        public bool PickerEnabled = true;
        public Bitmap TargetIcon;
        public bool TargetMinimized;
        /// <summary>
        /// Width of one space, derived in Relayout and used both for wrapping and for prefix
        /// widths.
        /// </summary>
        float spaceW;
        /// <summary>
        /// scroll is the drawn offset; Animate eases it toward scrollTarget, which the wheel and
        /// live auto-scroll set.
        /// </summary>
        float scroll, scrollTarget;
        /// <summary>
        /// Fade values eased toward 1 while the mode is Live or Done respectively, and toward 0
        /// otherwise.
        /// </summary>
        float liveT, doneT;
        /// <summary>
        /// Start of the blink phase; the Mode and Typed setters reset it so the caret reappears at
        /// once.
        /// </summary>
        double blinkStart;
        /// <summary>
        /// Caret visibility seen by the previous Animate call, used to detect a blink flip that
        /// needs a repaint.
        /// </summary>
        bool lastBlink;
        string docName = "";

        public static int ShadowMargin { get { return Ui.D(14); } }
        /// <summary>
        /// Steady in Live mode; otherwise on for the first half of each second after blinkStart,
        /// e.g. 0.7 s later gives (int)1.4 = 1, odd, so hidden.
        /// </summary>
        bool CaretVisible { get { return mode == PaperMode.Live || ((int)((Anim.Time - blinkStart) * 2)) % 2 == 0; } }
        int TopBarH { get { return Ui.D(38); } }

        public PaperView() { Cursor = Cursors.Default; }

        /// <summary>
        /// Set only while the live panel paints; paper mode sets it to Rectangle.Empty.
        /// </summary>
        public Rectangle ThumbArea { get; private set; }

        /// <summary>
        /// Pill bounds written by PaintPicker on each paint and read by the mouse handlers and
        /// PickerAnchor.
        /// </summary>
        RectangleF pickerRect;
        bool pickerOver;
        float pickerT;
        public event EventHandler PickerClick;
        public event EventHandler FocusClick;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Hover flags only drive the eased pickerT and focusHoverT in Animate; painting
            // follows on the next frames.
            pickerOver = PickerEnabled && pickerRect.Contains(e.Location);
            focusOver = HasTarget && focusRect.Contains(e.Location);
            Cursor = pickerOver || focusOver ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); pickerOver = focusOver = false; }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            // The picker is tested first and returns, so a click in an overlapping area never also
            // raises FocusClick.
            if (PickerEnabled && pickerRect.Contains(e.Location) && PickerClick != null) { PickerClick(this, EventArgs.Empty); return; }
            if (HasTarget && focusRect.Contains(e.Location)) { if (FocusClick != null) FocusClick(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Only a changed value restamps countdownAt, which restarts the arc and number pop;
        /// setting the same number again does not.
        /// </summary>
        public int Countdown { get { return countdown; } set { if (value != countdown) { countdown = value; countdownAt = Anim.Time; Invalidate(); } } }
        int countdown;
        double countdownAt;
        float countdownT;

        void PaintCountdown(Graphics g, RectangleF body)
        {
            // Nothing is drawn once the countdown is over and its fade has finished; during the
            // fade-out only the dim layer and ring track remain.
            if (countdown <= 0 && countdownT < 0.01f) return;
            // Age is capped at one second, so the arc below shrinks from 360 degrees to 0 over one
            // second, e.g. 270 degrees at 0.25 s.
            float age = (float)Math.Min(1, Anim.Time - countdownAt);
            float pop = Anim.EaseOut(Math.Min(1f, age / 0.35f));
            float cx = body.X + body.Width / 2, cy = body.Y + body.Height / 2, r = Ui.F(62);
            using (var dim = new SolidBrush(Color.FromArgb((int)(150 * countdownT), 4, 5, 8))) g.FillRectangle(dim, body);

            var ring = new RectangleF(cx - r, cy - r, r * 2, r * 2);
            Ui.Glow(g, ring, r, Pal.Blue2, (int)(60 * countdownT), Ui.F(18), 8);
            using (var track = new Pen(Pal.A(Color.White, (int)(22 * countdownT)), Ui.F(4))) g.DrawEllipse(track, ring);
            if (countdown <= 0) return;
            using (var fill = new LinearGradientBrush(ring, Pal.Blue, Pal.Cyan, 45f))
            using (var pen = new Pen(fill, Ui.F(4)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                float sweep = 360f * (1 - age);
                // At or near the end of the second the sweep is under a degree and the arc is
                // skipped.
                if (sweep > 1) g.DrawArc(pen, ring, -90, sweep);
            }
            string n = countdown.ToString();
            // The number starts at 1.35 times size while pop is 0 and settles at 1.0 when pop
            // reaches 1.
            float scale = 1.35f - 0.35f * pop;
            using (var big = new Font(Ui.Head.FontFamily, Ui.F(58) * scale, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                var s = Ui.Measure(g, n, big);
                Ui.Text(g, n, big, Pal.A(Pal.Ink, (int)(255 * pop * countdownT)), (int)(cx - s.Width / 2), (int)(cy - s.Height / 2));
            }
            string sub = HasTarget ? "TypeFlow växlar till fönstret" : "Klicka där texten ska hamna";
            var sz = Ui.Measure(g, sub, Ui.Label);
            Ui.Text(g, sub, Ui.Label, Pal.A(Pal.Label, (int)(255 * countdownT)), (int)(cx - sz.Width / 2), (int)(ring.Bottom + Ui.F(18)));
        }

        /// <summary>
        /// A point 4 units below the pill's bottom-left corner, based on the rectangle from the
        /// last paint.
        /// </summary>
        public Point PickerAnchor { get { return new Point((int)pickerRect.X, (int)pickerRect.Bottom + Ui.D(4)); } }

        void PaintPicker(Graphics g, RectangleF bar, bool dark)
        {
            string title = HasTarget ? TargetTitle : "Välj fönster att skriva i";
            var font = Ui.Value;
            float icon = Ui.F(16), gap = Ui.F(8), chevron = Ui.F(22);
            float maxText = bar.Width * 0.55f;
            while (title.Length > 4 && Ui.Measure(g, title, font).Width > maxText) title = title.Substring(0, title.Length - 2);
            // An ellipsis is added only when the loop actually shortened the title.
            if (title != (HasTarget ? TargetTitle : "Välj fönster att skriva i")) title = title.TrimEnd() + "…";
            float textW = Ui.Measure(g, title, font).Width;
            float pillH = Ui.F(26);
            // Pill width is left padding + icon + gap + title + gap + chevron area, and this
            // rectangle becomes the click target.
            pickerRect = new RectangleF(bar.X + Ui.F(8), bar.Y + (bar.Height - pillH) / 2, Ui.F(10) + icon + gap + textW + gap + chevron, pillH);

            var pill = dark ? Color.FromArgb(24, 27, 36) : Color.FromArgb(226, 231, 241);
            var pillHi = dark ? Color.FromArgb(33, 37, 49) : Color.FromArgb(214, 221, 235);
            var border = dark ? Color.FromArgb(48, 53, 68) : Color.FromArgb(204, 211, 226);
            var ink = dark ? Pal.Ink : Color.FromArgb(52, 61, 84);
            // A disabled picker keeps drawing but mixes its ink 60% toward a muted colour.
            if (!PickerEnabled) ink = Pal.Mix(ink, dark ? Pal.Faint : Pal.PaperMut, 0.6f);
            Ui.FillRound(g, Pal.Mix(pill, pillHi, pickerT), pickerRect, pillH / 2);
            Ui.StrokeRound(g, Pal.Mix(border, Pal.A(Pal.Cyan, 170), pickerT * 0.6f), pickerRect, pillH / 2, 1f);

            var ir = new RectangleF(pickerRect.X + Ui.F(10), pickerRect.Y + (pillH - icon) / 2, icon, icon);
            // Without a target icon a small window glyph is drawn with a pen instead.
            if (HasTarget && TargetIcon != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(TargetIcon, ir);
            }
            else using (var frame = new Pen(dark ? Pal.Cyan : Pal.Caret, Ui.F(1.4f)))
            {
                var f = RectangleF.Inflate(ir, -Ui.F(1.5f), -Ui.F(2.5f));
                using (var fr = Ui.Round(f, Ui.F(2))) g.DrawPath(frame, fr);
                g.DrawLine(frame, f.X, f.Y + Ui.F(3.5f), f.Right, f.Y + Ui.F(3.5f));
            }
            Ui.Text(g, title, font, ink, (int)(ir.Right + gap), (int)(pickerRect.Y + (pillH - font.Height) / 2));
            float ex = pickerRect.Right - Ui.F(13), ey = pickerRect.Y + pillH / 2;
            // The chevron turns cyan on hover only on the dark panel; the factor is 0 on paper.
            using (var chev = new Pen(Pal.Mix(ink, Pal.Cyan, pickerT * (dark ? 1 : 0)), Ui.F(1.4f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(chev, new[] { new PointF(ex - Ui.F(3.5f), ey - Ui.F(1.5f)), new PointF(ex, ey + Ui.F(2)), new PointF(ex + Ui.F(3.5f), ey - Ui.F(1.5f)) });
        }

        /// <summary>
        /// Set by PaintFocusPill on the live panel and emptied in paper mode, so focus clicks only
        /// land while a target is shown.
        /// </summary>
        RectangleF focusRect;
        bool focusOver;
        float focusHoverT;

        /// <summary>
        /// Paints the dark live panel: glows, top bar with picker, focus pill, counter and LIVE
        /// dot, then the preview body with hint, countdown and a sweeping highlight.
        /// </summary>
        void PaintLiveBadge(Graphics g, RectangleF shell, float rad)
        {
            Ui.Glow(g, new RectangleF(shell.X + Ui.F(8), shell.Y + Ui.F(12), shell.Width - Ui.F(16), shell.Height - Ui.F(8)), rad, Color.Black, 90, Ui.F(12), 7);
            if (liveT > 0.01f) Ui.Glow(g, shell, rad, Pal.Blue, (int)(60 * liveT), Ui.F(10), 7);
            if (doneT > 0.01f) Ui.Glow(g, shell, rad, Pal.CaretDone, (int)(45 * doneT), Ui.F(8), 6);

            using (var clip = Ui.Round(shell, rad))
            {
                using (var back = new LinearGradientBrush(new RectangleF(shell.X, shell.Y - 1, shell.Width, shell.Height + 2), Color.FromArgb(13, 15, 21), Color.FromArgb(6, 7, 10), 90))
                    g.FillPath(back, clip);
                var old = g.Clip;
                // Drawing is clipped to the rounded shell; the previous clip is restored and
                // disposed at the end.
                g.SetClip(clip, CombineMode.Intersect);

                var bar = new RectangleF(shell.X, shell.Y, shell.Width, TopBarH + Ui.F(4));
                using (var chrome = new SolidBrush(Color.FromArgb(18, 20, 28))) g.FillRectangle(chrome, bar);
                using (var line = new Pen(Color.FromArgb(34, 255, 255, 255), 1f)) g.DrawLine(line, bar.X, bar.Bottom - 0.5f, bar.Right, bar.Bottom - 0.5f);

                // PaintFocusPill positions itself from pickerRect, so PaintPicker must run first.
                PaintPicker(g, bar, true);
                PaintFocusPill(g, bar);
                var bounds = Rectangle.Round(bar);
                var inner = new Rectangle(bounds.X + Ui.D(16), bounds.Y, bounds.Width - Ui.D(32), bounds.Height);
                string info = typed + " / " + text.Length + " tecken";
                var isz = Ui.Measure(g, info, Ui.Small);
                Ui.Text(g, info, Ui.Small, Pal.Mut, inner, HorizontalAlignment.Right);

                // Pulse value between 0 and 1 with a 1.4 second period, used for the dot's glow.
                float ph = 0.5f + 0.5f * (float)Math.Sin(Anim.Time * Math.PI * 2 / 1.4);
                Color dot = mode == PaperMode.Live ? Pal.Green : (mode == PaperMode.Done ? Pal.CaretDone : Color.FromArgb(70, 80, 106));
                // The dot sits 16 units left of the right-aligned counter text, using the
                // counter's measured width.
                var d = new RectangleF(inner.Right - isz.Width - Ui.F(16), inner.Y + inner.Height / 2f - Ui.F(3.5f), Ui.F(7), Ui.F(7));
                if (mode == PaperMode.Live) Ui.Glow(g, d, Ui.F(3.5f), dot, (int)(90 + 90 * ph), Ui.F(5), 5);
                using (var b = new SolidBrush(dot)) g.FillEllipse(b, d);
                int lsw = Ui.Measure(g, "LIVE", Ui.Kbd).Width;
                Ui.Text(g, "LIVE", Ui.Kbd, mode == PaperMode.Live ? Pal.Green : Pal.Faint, (int)(d.X - Ui.F(7) - lsw), inner.Y + (inner.Height - Ui.Kbd.Height) / 2);

                var bodyLive = new RectangleF(shell.X, bar.Bottom, shell.Width, shell.Bottom - bar.Bottom);
                int pad = Ui.D(14);
                // The preview area is the body inset by pad on every side.
                ThumbArea = new Rectangle((int)bodyLive.X + pad, (int)bodyLive.Y + pad, (int)bodyLive.Width - pad * 2, (int)bodyLive.Height - pad * 2);
                string hint = TargetMinimized ? "Fönstret är minimerat. Det öppnas automatiskt när TypeFlow börjar skriva." : "Laddar förhandsvisning…";
                // The hint is shown only when no countdown is visible, so the two never overlap.
                if (countdown <= 0 && countdownT < 0.01f)
                    TextRenderer.DrawText(g, hint, Ui.Label, Rectangle.Inflate(Rectangle.Round(bodyLive), -Ui.D(40), 0), Pal.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                PaintCountdown(g, bodyLive);
                if (liveT > 0.01f)
                {
                    // t runs 0 to 1 every 2.2 s, sliding the strip from fully left of the bar (X =
                    // bar.X - sw) to fully right of it.
                    float t = (float)((Anim.Time % 2.2) / 2.2);
                    float sw = bar.Width * 0.4f;
                    var sweep = new RectangleF(bar.X - sw + (bar.Width + sw) * t, bar.Bottom - Ui.F(2), sw, Ui.F(2));
                    using (var b = new LinearGradientBrush(new RectangleF(sweep.X - 1, sweep.Y, sweep.Width + 2, sweep.Height), Color.Transparent, Color.Transparent, 0f))
                    {
                        b.InterpolationColors = new ColorBlend { Colors = new[] { Pal.A(Pal.Cyan, 0), Pal.A(Pal.Cyan, (int)(200 * liveT)), Pal.A(Pal.Cyan, 0) }, Positions = new[] { 0f, 0.5f, 1f } };
                        g.FillRectangle(b, sweep);
                    }
                }
                g.Clip = old;
                old.Dispose();
            }
            Ui.StrokeRound(g, Color.FromArgb(30, 255, 255, 255), shell, rad, 1f);
        }

        void PaintFocusPill(Graphics g, RectangleF bar)
        {
            string label = "Fokus";
            var font = Ui.Value;
            float h = Ui.F(26);
            float tw = Ui.Measure(g, label, font).Width;
            // Placed 8 units right of the picker pill, so its position depends on the current
            // title width.
            focusRect = new RectangleF(pickerRect.Right + Ui.F(8), bar.Y + (bar.Height - h) / 2, Ui.F(30) + tw + Ui.F(12), h);
            // Colours blend twice: first by hover, then toward a cyan tint by focusOnT, which
            // follows FocusZoom.
            Color fill = Pal.Mix(Pal.Mix(Color.FromArgb(22, 25, 34), Color.FromArgb(31, 35, 47), focusHoverT), Color.FromArgb(14, 38, 48), focusOnT);
            Ui.FillRound(g, fill, focusRect, h / 2);
            Color ring = Pal.Mix(Pal.Mix(Pal.Line2, Pal.LineHover, focusHoverT), Pal.A(Pal.Cyan, 170), focusOnT);
            Ui.StrokeRound(g, ring, focusRect, h / 2, 1f);
            Color ink = Pal.Mix(Pal.Mix(Pal.Label, Pal.Ink, focusHoverT), Pal.Cyan, focusOnT);
            float cx = focusRect.X + Ui.F(15), cy = focusRect.Y + h / 2;
            // Crosshair icon: a circle plus four short ticks running from radius i out to radius
            // o.
            using (var pen = new Pen(ink, Ui.F(1.4f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                float r = Ui.F(4.2f);
                g.DrawEllipse(pen, cx - r, cy - r, r * 2, r * 2);
                float o = Ui.F(6.5f), i = Ui.F(4.8f);
                g.DrawLine(pen, cx - o, cy, cx - i, cy); g.DrawLine(pen, cx + i, cy, cx + o, cy);
                g.DrawLine(pen, cx, cy - o, cx, cy - i); g.DrawLine(pen, cx, cy + i, cx, cy + o);
            }
            Ui.Text(g, label, font, ink, (int)(focusRect.X + Ui.F(26)), (int)(focusRect.Y + (h - Ui.Value.Height) / 2));
        }

        /// <summary>
        /// Null becomes an empty string so the bar text can concatenate it.
        /// </summary>
        public string DocName { get { return docName; } set { docName = value ?? ""; Invalidate(); } }

        public PaperMode Mode
        {
            get { return mode; }
            // Restarting blinkStart makes the caret visible immediately after a mode change.
            set { if (mode != value) { mode = value; blinkStart = Anim.Time; Invalidate(); } }
        }

        /// <summary>
        /// Inset by ShadowMargin on all sides, and lifted up to 2 units as liveT rises toward 1.
        /// </summary>
        RectangleF Shell
        {
            get
            {
                int m = ShadowMargin;
                return new RectangleF(m, m - Ui.F(2) * liveT, Width - m * 2, Height - m * 2);
            }
        }

        public string Content
        {
            get { return text; }
            // Null is treated as empty; a changed text marks the layout stale and clamps typed to
            // the new length.
            set
            {
                var v = value ?? "";
                if (v == text) return;
                text = v;
                layoutWidth = -1;
                if (typed > text.Length) typed = text.Length;
                Invalidate();
            }
        }

        public int Typed
        {
            get { return typed; }
            set
            {
                // Clamped to the text, e.g. length 10 with value 15 stores 10 and -3 stores 0.
                int v = Math.Max(0, Math.Min(text.Length, value));
                if (v == typed) return;
                typed = v;
                blinkStart = Anim.Time;
                Invalidate();
            }
        }

        /// <summary>
        /// Drives focusOnT, which tints the focus pill when on.
        /// </summary>
        public bool FocusZoom = true;
        float focusOnT = 1f;
        /// <summary>
        /// When not empty, it is shown after docName in the paper top bar.
        /// </summary>
        public string WordInfo = "";

        /// <summary>
        /// Returns true while any eased value still reports movement, a countdown is running, the
        /// caret blink flipped, or the mode is Live.
        /// </summary>
        protected override bool Animate()
        {
            bool live = Anim.Approach(ref liveT, mode == PaperMode.Live ? 1 : 0, 8);
            bool done = Anim.Approach(ref doneT, mode == PaperMode.Done ? 1 : 0, 8);
            // The non-short-circuit |= makes every Approach call run each tick, so all values
            // advance together.
            bool others = Anim.Approach(ref scroll, scrollTarget, 10);
            others |= Anim.Approach(ref pickerT, pickerOver ? 1 : 0, 14);
            others |= Anim.Approach(ref focusHoverT, focusOver ? 1 : 0, 14);
            others |= Anim.Approach(ref focusOnT, FocusZoom ? 1 : 0, 14);
            others |= Anim.Approach(ref countdownT, countdown > 0 ? 1 : 0, 10);
            // A running countdown keeps frames coming so the arc keeps shrinking.
            others |= countdown > 0;
            bool vis = CaretVisible;
            bool blinkEdge = vis != lastBlink;
            lastBlink = vis;
            return live || done || others || blinkEdge || mode == PaperMode.Live;
        }

        /// <summary>
        /// Measures a string once in Ui.Paper and reuses the result; past 20000 entries the cache
        /// is emptied wholesale rather than trimmed.
        /// </summary>
        int WordWidth(Graphics g, string s)
        {
            int w;
            if (widthCache.TryGetValue(s, out w)) return w;
            w = Ui.Measure(g, s, Ui.Paper).Width;
            if (widthCache.Count > 20000) widthCache.Clear();
            widthCache[s] = w;
            return w;
        }

        /// <summary>
        /// Width of text[start..end): trailing spaces are trimmed and counted as spaceW each, e.g.
        /// "ab  " gives width("ab") + 2*spaceW.
        /// </summary>
        float PrefixWidth(Graphics g, int start, int end)
        {
            if (end <= start) return 0;
            var s = text.Substring(start, end - start);
            var body = s.TrimEnd(' ');
            return (body.Length > 0 ? Ui.Measure(g, body, Ui.Paper).Width : 0) + (s.Length - body.Length) * spaceW;
        }

        /// <summary>
        /// Greedy word wrap: each word plus its following spaces is placed on the current line, and
        /// a new line starts when the word would pass maxW. With maxW 100, spaceW 5 and three
        /// 40-pixel words "aaa bbb ccc": x goes 45, then 90, then ccc would reach 130, so Line(0,8)
        /// closes and Line(8,11) follows.
        /// </summary>
        void Relayout(Graphics g, int maxW)
        {
            lines.Clear();
            layoutWidth = maxW;
            // Space width is the difference between "x x" and "xx", avoiding measuring a lone
            // space.
            spaceW = Ui.Measure(g, "x x", Ui.Paper).Width - Ui.Measure(g, "xx", Ui.Paper).Width;
            int n = text.Length, i = 0, start = 0;
            float x = 0;
            while (i < n)
            {
                // A newline ends the line without including the '\n', and the next line starts
                // after it.
                if (text[i] == '\n') { lines.Add(new Line(start, i)); i++; start = i; x = 0; continue; }
                int ws = i;
                while (i < n && text[i] != ' ' && text[i] != '\n') i++;
                int we = i;
                while (i < n && text[i] == ' ') i++;
                float ww = we > ws ? WordWidth(g, text.Substring(ws, we - ws)) : 0;
                // Only wraps when the line already has content, so a word is never pushed off an
                // empty line.
                if (x > 0 && x + ww > maxW) { lines.Add(new Line(start, ws)); start = ws; x = 0; }
                // A word wider than the whole line is split character by character, and x
                // continues from the last partial line.
                if (ww > maxW)
                {
                    int j = ws; float acc = 0;
                    while (j < we)
                    {
                        float cw = WordWidth(g, text.Substring(j, 1));
                        if (acc > 0 && acc + cw > maxW) { lines.Add(new Line(start, j)); start = j; acc = 0; }
                        acc += cw; j++;
                    }
                    x = acc + (i - we) * spaceW;
                }
                else x += ww + (i - we) * spaceW;
            }
            // The last line is added unconditionally, so lines is never empty after a layout;
            // empty text yields Line(0,0).
            lines.Add(new Line(start, n));
        }

        /// <summary>
        /// Binary search for the last line whose Start is at or before pos; with starts 0 and 8,
        /// pos 7 gives 0 and pos 8 gives 1.
        /// </summary>
        int LineOf(int pos)
        {
            int lo = 0, hi = lines.Count - 1, res = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (lines[mid].Start <= pos) { res = mid; lo = mid + 1; } else hi = mid - 1;
            }
            return res;
        }

        /// <summary>
        /// Content height (padding above and below plus all lines) minus the visible height below
        /// the top bar, never negative.
        /// </summary>
        float MaxScroll { get { float h = PadY * 2 + lines.Count * LineH; return Math.Max(0, h - (Shell.Height - TopBarH)); } }
        int PadX { get { return Ui.D(36); } }
        int PadY { get { return Ui.D(28); } }
        float LineH { get { return Ui.Paper.Size * 1.8f; } }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One notch of 120 scrolls three lines, clamped between 0 and MaxScroll.
            scrollTarget = Math.Max(0, Math.Min(MaxScroll, scrollTarget - e.Delta / 120f * LineH * 3));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Ui.Hq(g);
            var shell = Shell;
            float rad = Ui.F(14);

            // With a target set, only the live panel is drawn.
            if (HasTarget)
            {
                PaintLiveBadge(g, shell, rad);
                return;
            }
            ThumbArea = Rectangle.Empty;

            Ui.Glow(g, new RectangleF(shell.X + Ui.F(8), shell.Y + Ui.F(12), shell.Width - Ui.F(16), shell.Height - Ui.F(8)), rad, Color.Black, 80, Ui.F(12), 7);
            if (liveT > 0.01f) Ui.Glow(g, new RectangleF(shell.X + Ui.F(10), shell.Y + Ui.F(14), shell.Width - Ui.F(20), shell.Height - Ui.F(10)), rad, Color.FromArgb(38, 73, 170), (int)(70 * liveT), Ui.F(12), 7);
            if (doneT > 0.01f) Ui.Glow(g, shell, rad, Pal.CaretDone, (int)(40 * doneT), Ui.F(8), 6);

            using (var clip = Ui.Round(shell, rad))
            {
                using (var paper = new SolidBrush(Pal.Paper)) g.FillPath(paper, clip);
                var old = g.Clip;
                g.SetClip(clip, CombineMode.Intersect);

                var bar = new RectangleF(shell.X, shell.Y, shell.Width, TopBarH);
                using (var top = new SolidBrush(Pal.PaperTop)) g.FillRectangle(top, bar);
                using (var sep = new Pen(Pal.PaperLine, 1f)) g.DrawLine(sep, bar.X, bar.Bottom - 0.5f, bar.Right, bar.Bottom - 0.5f);
                var bounds = Rectangle.Round(bar);
                var inner = new Rectangle(bounds.X + Ui.D(16), bounds.Y, bounds.Width - Ui.D(32), bounds.Height);
                string info = typed + " / " + text.Length + " tecken";
                Ui.Text(g, info, Ui.Small, Pal.PaperMut, inner, HorizontalAlignment.Right);
                Ui.Text(g, WordInfo.Length > 0 ? docName + "  ·  " + WordInfo : docName, Ui.Small, Pal.PaperMut, inner, HorizontalAlignment.Center);
                PaintPicker(g, bar, false);
                // Emptied so focus clicks cannot hit in paper mode.
                focusRect = RectangleF.Empty;

                var body = new RectangleF(shell.X, bar.Bottom, shell.Width, shell.Bottom - bar.Bottom);
                g.SetClip(body, CombineMode.Intersect);

                // Wrap width never drops below 50 pixels.
                int maxW = Math.Max(50, (int)body.Width - PadX * 2);
                // Rebuilds after a text change or a resize; lines must be non-empty because
                // lines[cl] is read below.
                if (layoutWidth != maxW || lines.Count == 0) Relayout(g, maxW);
                int cl = LineOf(typed);
                float lh = LineH;
                if (mode == PaperMode.Live)
                {
                    float caretY = PadY + cl * lh;
                    // Keeps the caret line near 55% of the body, e.g. caretY 388 with body height
                    // 400 and line height 36 gives 388 - 200.2 = 187.8 before clamping.
                    scrollTarget = Math.Max(0, Math.Min(MaxScroll, caretY - (body.Height - lh) * 0.55f));
                }
                else if (scrollTarget > MaxScroll) scrollTarget = MaxScroll;

                float x0 = body.X + PadX;
                float baseY = body.Y + PadY - scroll;
                int textH = Ui.Paper.Height;
                // Starts one line above the first visible line, so a partly scrolled-off line is
                // still drawn.
                int first = Math.Max(0, (int)((scroll - PadY) / lh) - 1);
                for (int i = first; i < lines.Count; i++)
                {
                    float y = baseY + i * lh;
                    if (y > body.Bottom) break;
                    var ln = lines[i];
                    int ay = (int)(y + (lh - textH) / 2);
                    // Empty lines draw no text but still take their vertical slot.
                    if (ln.End <= ln.Start) continue;
                    // Lines fully typed are inked and lines not yet reached are ghosted; only the
                    // caret's line is split.
                    if (typed >= ln.End) Ui.Text(g, text.Substring(ln.Start, ln.End - ln.Start), Ui.Paper, Pal.PaperInk, (int)x0, ay);
                    else if (typed <= ln.Start) Ui.Text(g, text.Substring(ln.Start, ln.End - ln.Start), Ui.Paper, Pal.Ghost, (int)x0, ay);
                    else
                    {
                        Ui.Text(g, text.Substring(ln.Start, typed - ln.Start), Ui.Paper, Pal.PaperInk, (int)x0, ay);
                        // The ghost part starts where the typed prefix ends, measured the same way
                        // the caret is placed.
                        float pw = PrefixWidth(g, ln.Start, typed);
                        Ui.Text(g, text.Substring(typed, ln.End - typed), Ui.Paper, Pal.Ghost, (int)(x0 + pw), ay);
                    }
                }

                if (liveT > 0.01f)
                {
                    float t = (float)((Anim.Time % 2.2) / 2.2);
                    float sw = body.Width * 0.64f;
                    var sweep = new RectangleF(body.X - sw + (body.Width + sw) * t, body.Y, sw, body.Height);
                    using (var b = new LinearGradientBrush(new RectangleF(sweep.X - 1, sweep.Y, sweep.Width + 2, sweep.Height), Color.Transparent, Color.Transparent, 0f))
                    {
                        b.InterpolationColors = new ColorBlend { Colors = new[] { Pal.A(Pal.Cyan, 0), Pal.A(Pal.Cyan, (int)(14 * liveT)), Pal.A(Pal.Cyan, 0) }, Positions = new[] { 0f, 0.5f, 1f } };
                        g.FillRectangle(b, sweep);
                    }
                }
                PaintCountdown(g, body);

                var caretLine = lines[cl];
                // Typed is capped at the line end so the caret never goes past the last character
                // of its line.
                float xc = x0 + PrefixWidth(g, caretLine.Start, Math.Min(typed, caretLine.End));
                float ch = Ui.Paper.Size * 1.15f;
                float cy = baseY + cl * lh + (lh - ch) / 2;
                float alpha = CaretVisible ? 1f : 0f;
                // The caret colour blends toward the Done colour as doneT rises.
                Color caretColor = Pal.Mix(Pal.Caret, Pal.CaretDone, doneT);
                if (alpha > 0)
                {
                    var rect = new RectangleF(xc + Ui.F(1), cy, Ui.F(2.5f), ch);
                    Ui.Glow(g, rect, Ui.F(1), caretColor, (int)(90 * alpha), Ui.F(5), 5);
                    Ui.FillRound(g, caretColor, rect, Ui.F(1));
                }
                g.Clip = old;
                old.Dispose();
            }

            Ui.StrokeRound(g, Color.FromArgb(26, 255, 255, 255), shell, rad, 1f);
        }

        /// <summary>
        /// A half-open character range [Start, End) of one wrapped line; wrapped lines keep their
        /// trailing spaces, newline-ended lines exclude the '\n'.
        /// </summary>
        struct Line
        {
            public int Start, End;
            public Line(int s, int e) { Start = s; End = e; }
        }
    }
}
