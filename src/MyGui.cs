/*
 * Keeps a global list of gadgets and draws them as a tree with one shared renderer. Every MyGadget
 * constructor adds the new object to MyGui.Gadgets. A gadget that is also placed in another
 * gadget's Controls list is drawn only through that parent, and its Location is taken as relative
 * to the parent. MyGui.Reset must run before Render so that Renderer is set, and it also lets each
 * gadget rebuild renderer-bound data such as fonts. Each paint first advances the gadget's fade,
 * which changes Alpha and Visible; the progress bar, loading spinner and label then draw with that
 * Alpha, in coordinates relative to Renderer.Origin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ScrollZoomWindow
{
    public static class MyGui
    {
        /// <summary>
        /// Receives every gadget as it is constructed, roots and children alike. Render works out
        /// which ones are roots by scanning the Controls lists.
        /// </summary>
        public static List<MyGadget> Gadgets { get; private set; }
        /// <summary>
        /// Null until the first Reset. Render and RenderGadget use it without a null check.
        /// </summary>
        public static Rendering.IRenderer Renderer { get; private set; }

        static MyGui()
        {
            Gadgets = new List<MyGadget>();
        }

        /// <summary>
        /// Stores the renderer first, then walks every registered gadget and, recursively, its
        /// Controls. A child is registered too, so it is reached once from the list and once
        /// through its parent.
        /// </summary>
        public static void Reset(Rendering.IRenderer r)
        {
            Renderer = r;
            foreach (var g in Gadgets)
                ResetGadget(g);
        }

        /// <summary>
        /// Clears the scaling and rotation left by image drawing so that gadgets draw in plain
        /// screen pixels. Children, also registered, are drawn only under their parent.
        /// </summary>
        public static void Render()
        {
            Renderer.Scaling = new SizeF(1, 1);
            Renderer.Rotation = 0;

            // A gadget is a root when no registered gadget lists it in Controls, and a root is
            // drawn at its own Location. For example, a panel at (10, 20) holding a label is drawn
            // here once, and the label is drawn only via the panel. Each candidate is checked
            // against every gadget, so this scan grows with the square of the gadget count.
            foreach (var g in Gadgets.Where(g => !Gadgets.Any(p => p.Controls.Contains(g))))
                RenderGadget(g, g.Location);
        }

        /// <summary>
        /// Depth-first: each gadget is reset before its children.
        /// </summary>
        private static void ResetGadget(MyGadget g)
        {
            g.Reset(Renderer);

            if (g.Controls.Count > 0)
            {
                foreach (var child in g.Controls)
                    ResetGadget(child);
            }

        }

        /// <summary>
        /// loc is the absolute position, found by adding each child's Location to its parent's
        /// absolute position. A parent at (10, 20) with a child at Location (5, 5) gives an origin
        /// of (15, 25). Origin is set before OnPaint so each gadget draws around (0, 0). An
        /// invisible gadget skips its whole subtree, and its own fade does not advance because
        /// OnPaint is not called.
        /// </summary>
        private static void RenderGadget(MyGadget g, Point loc)
        {
            if (g.Visible)
            {
                Renderer.Origin = loc;
                g.OnPaint(Renderer);
                if (g.Controls.Count > 0)
                {
                    foreach (var child in g.Controls)
                        RenderGadget(child, new Point(loc.X + child.Location.X, loc.Y + child.Location.Y));
                }
            }
        }

        public static void OnMouseOver(object sender, MouseEventArgs e)
        {
        }

        public static void OnMouseDown(object sender, MouseEventArgs e)
        {
        }

        public static void OnMouseClick(object sender, MouseEventArgs e)
        {
        }
    }

    /// <summary>
    /// Base gadget that holds layout, colors and fade state, registers itself globally when
    /// constructed, and advances its fade in OnPaint. The subclasses call base.OnPaint before
    /// drawing so that Alpha is current.
    /// </summary>
    public class MyGadget
    {
        public virtual bool AllowDrop { get; set; }
        public virtual Color BackColor { get; set; }
        public Rectangle Bounds { get; set; }
        public Size Size { get; set; }
        public Point Location { get; set; }
        public List<MyGadget> Controls { get; set; }
        public bool Enabled { get; set; }
        public virtual Font Font { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public MyGadget Parent { get; set; }
        public Color Color { get; set; }
        public Color BorderColor { get; set; }
        public bool BorderEnabled { get; set; }
        public float BorderWidth { get; set; }
        public float Alpha { get; set; }

        public bool FadeEnabled { get; set; }
        public int FadeInTime { get; set; }
        public int FadeOutTime { get; set; }

        public bool Visible { get; set; }
        public int FadeDelay { get; set; }

        /// <summary>
        /// Defaults are visible, fully opaque (Alpha 1), white text on a fully transparent white
        /// background, and 1000 ms each for fade-in, fade-out and the fade-out delay. The last step
        /// adds this object to MyGui.Gadgets, so constructing a gadget is enough to make it render
        /// as a root.
        /// </summary>
        public MyGadget(string text)
        {
            this.Text = text;
            this.Font = new Font("Arial", 12, FontStyle.Regular);
            this.Name = string.Empty;
            this.Visible = true;
            this.Parent = null;
            this.Color = Color.White;
            this.BackColor = Color.FromArgb(0, Color.White);
            this.Controls = new List<MyGadget>();
            this.Alpha = 1.0f;
            this.FadeInTime = 1000;
            this.FadeOutTime = 1000;
            this.FadeDelay = 1000;

            MyGui.Gadgets.Add(this);
        }

        public virtual void Reset(Rendering.IRenderer r)
        {
        }

        /// <summary>
        /// Fade start time in milliseconds, computed from DateTime.UtcNow ticks by FadeIn and
        /// FadeOut.
        /// </summary>
        double _fadeTime;
        /// <summary>
        /// At most one of these is true: FadeIn and FadeOut each set one and clear the other, and
        /// OnPaint clears the active one when its fade ends. They are volatile so that a paint
        /// running on another thread reads the latest values.
        /// </summary>
        volatile bool _fadeIn, _fadeOut;

        /// <summary>
        /// Alpha rises from 0 over the next paints. Visible is set at once so that RenderGadget
        /// calls OnPaint and the fade can advance.
        /// </summary>
        public void FadeIn()
        {
            _fadeIn = true;
            _fadeOut = false;
            // Milliseconds since year 1 in UTC, so a fade may run across midnight.
            _fadeTime = TimeSpan.FromTicks(DateTime.UtcNow.Ticks).TotalMilliseconds; 
            Visible = true;
        }

        /// <summary>
        /// Leaves Visible and Alpha unchanged, so the gadget keeps drawing through FadeDelay and
        /// the fade and is hidden only when Alpha reaches 0.
        /// </summary>
        public void FadeOut()
        {
            _fadeIn = false;
            _fadeOut = true;
            _fadeTime = TimeSpan.FromTicks(DateTime.UtcNow.Ticks).TotalMilliseconds;
        }

        /// <summary>
        /// Fade state advances only here, so it updates once per paint but follows wall-clock time
        /// rather than the number of paints.
        /// </summary>
        public virtual void OnPaint(Rendering.IRenderer renderer)
        {
            if (_fadeIn)
            {
                var now = TimeSpan.FromTicks(DateTime.UtcNow.Ticks).TotalMilliseconds;
                var diff = now - _fadeTime;
                diff = Math.Min(diff, _fadeTime);
                // Alpha grows linearly with elapsed time. With FadeInTime 1000, a paint 250 ms
                // after FadeIn gives 0.25, and any paint at 1000 ms or later gives 1 and ends the
                // fade.
                Alpha = Math.Min(1, (float)diff / FadeInTime);
                if (Alpha > 0)
                {
                    Visible = true;
                    if (Alpha == 1)
                        _fadeIn = false;
                }
            }
            else if (_fadeOut)
            {
                var now = TimeSpan.FromTicks(DateTime.UtcNow.Ticks).TotalMilliseconds;
                var diff = now - _fadeTime;
                // The current Alpha is held for FadeDelay ms; while diff is still zero or
                // negative, Alpha is not touched.
                diff -= FadeDelay;
                if (diff > 0)
                {
                    // With FadeDelay 1000 and FadeOutTime 1000, a paint 1500 ms after FadeOut
                    // gives 1 - 500/1000 = 0.5. From 2000 ms on, Alpha is clamped at 0, the fade
                    // ends and the gadget hides.
                    Alpha = Math.Max(0, 1 - (float)diff / FadeOutTime);
                    if (Alpha == 0)
                    {
                        _fadeOut = false;
                        Visible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Draws relative to the renderer Origin set by MyGui.RenderGadget, and resets blending,
        /// scale and rotation because the renderer is shared state. Each color's own alpha is
        /// multiplied by the gadget's fade Alpha, so A 128 at Alpha 0.5 gives about 0.25.
        /// </summary>
        public static void DrawGadgetBackground(MyGadget g, Rendering.IRenderer renderer)
        {
            renderer.Blending = Rendering.BlendMode.AlphaBlend;
            renderer.Scaling = new SizeF(1, 1);
            renderer.Rotation = 0;

            // 罫線描画
            if (g.BorderEnabled)
            {
                renderer.Alpha = g.BorderColor.A / 255.0f * g.Alpha;
                renderer.Color = g.BorderColor;
                // The border is a filled rectangle BorderWidth larger on every side, and the
                // background drawn next covers its middle. With an opaque BackColor only the edge
                // shows as a frame; with the default transparent BackColor the whole area shows
                // the border color.
                renderer.DrawFilledRectangle(-g.BorderWidth, -g.BorderWidth, g.Size.Width + g.BorderWidth * 2, g.Size.Height + g.BorderWidth * 2);
            }

            // 背景描画
            renderer.Alpha = (g.BackColor.A / 255.0f) * g.Alpha;
            renderer.Color = g.BackColor;
            renderer.DrawFilledRectangle(0, 0, g.Size.Width, g.Size.Height);
        }
    }

    /// <summary>
    /// Bar made of 5-pixel cells, filled in proportion to Value within Minimum to Maximum, with
    /// Text drawn centered above it.
    /// </summary>
    public class MyProgressBar : MyGadget
    {
        private int _value;
        public int Value
        {
            get { return _value; }
            set
            {
                // Clamped into the range when set. It is not re-clamped when Minimum or Maximum
                // change later.
                _value = Math.Max(Math.Min(Maximum, value), Minimum);
            }
        }

        private int _minimum;
        public int Minimum
        {
            get { return _minimum; }
            set
            {
                // Minimum cannot rise above Maximum, and Maximum cannot fall below Minimum, so the
                // order of assignment matters. Moving from 0–100 to 200–300 by setting Minimum
                // first leaves Minimum at 100; setting Maximum = 300 first and then Minimum = 200
                // works.
                _minimum = Math.Min(_maximum, value);
            }
        }

        private int _maximum;
        public int Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = Math.Max(_minimum, value);
            }
        }

        public MyProgressBar()
            : base("")
        {
            // Sets the fields directly, bypassing the setters' mutual clamping. Value starts at 0.
            _minimum = 0;
            _maximum = 100;
        }

        public MyProgressBar(string text)
            : base(text)
        {
            _minimum = 0;
            _maximum = 100;
        }

        //***************************************************************
        #region For Render

        /// <summary> Renderer毎に持つ小物 </summary>
        private Rendering.IFont _internalFont;
        private SizeF _textSize = new SizeF();
        private bool _dirty = true;

        /// <summary>
        /// Loads the renderer-side font and measures Text only while _dirty is set. Reset sets
        /// _dirty, so after switching renderers MyGui.Reset must run before the next paint to
        /// reload the font.
        /// </summary>
        public void UpdateInternal(Rendering.IRenderer renderer)
        {
            if (_dirty)
            {
                _internalFont = renderer.LoadFont(Font.Name, Font.Size, Font.Style);
                _textSize = renderer.MeasureString(Text, _internalFont);
                _dirty = false;
            }
        }
        #endregion

        public override void Reset(Rendering.IRenderer renderer)
        {
            _dirty = true;
            UpdateInternal(renderer);
        }

        public override void OnPaint(Rendering.IRenderer renderer)
        {
            base.OnPaint(renderer);

            //***************************************************************
            // 論理オブジェクトからの値取得
            //***************************************************************
            UpdateInternal(renderer);
            // Text is re-measured on every paint, so Text changes show without Reset; only the
            // font waits for Reset.
            _textSize = renderer.MeasureString(Text, _internalFont);


            renderer.Blending = Rendering.BlendMode.AlphaBlend;
            renderer.Scaling = new SizeF(1, 1);
            renderer.Rotation = 0;

            // テキスト描画用領域確保
            renderer.Alpha = BackColor.A / 255.0f * Alpha;
            renderer.Color = BackColor;
            // Fills a panel 5 px beyond the bar on each side that also reaches up over the label.
            // With Size.Height 20 and a text height of 14, it covers y from -21 to 30.
            renderer.DrawFilledRectangle(
                -5,
                -_textSize.Height - 2 - 5,
                Size.Width + 10,
                Size.Height + 10 + _textSize.Height + 2 + 5);

            // 罫線描画
            if (BorderEnabled)
            {
                renderer.Alpha = BorderColor.A / 255.0f * Alpha;
                renderer.Color = BorderColor;
                renderer.LineWidth = BorderWidth;
                renderer.DrawRectangle(new RectangleF(0, 0, Size.Width, Size.Height));
                // Sets the line width back to 1 so that later outline drawing on the shared
                // renderer is not thickened.
                renderer.LineWidth = 1;
            }

            // プログレスバーの描画間隔
            {
                var realWidth = Size.Width;
                var realHeight = Size.Height;
                var val = Value;
                var interval = 5;
                // Number of whole cells that fit after subtracting BorderWidth; a width of 100
                // with BorderWidth 1 gives 19.
                int intervalCount = (int)((realWidth - BorderWidth) / interval);
                // The fraction is Value's distance above Minimum over the range; at Value 50 of
                // 0 to 100 it gives 10 of 20 cells.
                int viewableInterval = (int)(intervalCount * ((float)(val - Minimum) / (Maximum - Minimum)));



                // ゲージ描画
                renderer.Alpha = Color.A / 255.0f * Alpha;
                renderer.Color = Color;
                for (int i = 0; i < viewableInterval; i++)
                {
                    // Cell i starts at x = 2 + 5i and is 3 px wide, which leaves 2 px gaps, and it
                    // is inset 2 px from top and bottom.
                    renderer.DrawFilledRectangle((2 + i * interval), 2, interval - 2, realHeight - 4);
                }
                if(val == Maximum)
                {
                    // At Maximum, the strip after the last cell is filled too, so a full bar
                    // reaches Size.Width - 2. With width 100 and 19 cells, lastWidth = 100 - 97 -
                    // 2 = 1, drawn at x 97.
                    var lastWidth = realWidth - (2 + interval * viewableInterval)-2;
                    renderer.DrawFilledRectangle((2 + viewableInterval * interval), 2, lastWidth, realHeight - 4);

                }

                // ゲージ枠ラベル描画
                renderer.DrawText(Text, Size.Width / 2 - _textSize.Width / 2.0f, -_textSize.Height - 2, _internalFont);
            }
            
        }
    }

    /// <summary>
    /// Spinner of 12 dots on a 50-pixel circle around the renderer origin: a bright head followed
    /// by a trail that darkens and shrinks, with Text centered on the same point.
    /// </summary>
    public class LoadingInfo : MyGadget
    {
        public LoadingInfo()
            : base("LOADING")
        {
            // OnPaint draws centered on (0, 0) and does not read this Size.
            Size = new Size(100, 100);
            Font = new Font("Arial", 10.0f, FontStyle.Bold);
        }

        public virtual ContentAlignment TextAlign { get; set; }
        public virtual bool AutoSize { get; set; }

        //***************************************************************
        #region For Render

        /// <summary> Renderer毎に持つ小物 </summary>
        private Rendering.IFont _internalFont;
        private SizeF _textSize = new SizeF();
        private bool _dirty = true;

        public void UpdateInternal(Rendering.IRenderer renderer)
        {
            if (_dirty)
            {
                _internalFont = renderer.LoadFont(Font.Name, Font.Size, Font.Style);
                _textSize = renderer.MeasureString(Text, _internalFont);
                _dirty = false;
            }
        }
        #endregion

        public override void Reset(Rendering.IRenderer renderer)
        {
            _dirty = true;
            UpdateInternal(renderer);
        }

        public SizeF TextSize { get { return _textSize; } private set { _textSize = value; } }

        /// <summary>
        /// Head position in dot steps. It advances 0.3 per paint and wraps at 12, so the head moves
        /// one dot every 3 to 4 paints and laps the circle in about 40 paints.
        /// </summary>
        private float LoadingCount = 0.0f;
        
        public override void OnPaint(Rendering.IRenderer renderer)
        {
            base.OnPaint(renderer);

            //***************************************************************
            // 論理オブジェクトからの値取得
            //***************************************************************
            UpdateInternal(renderer);
            TextSize = renderer.MeasureString(Text, _internalFont);


            renderer.Blending = Rendering.BlendMode.AlphaBlend;
            renderer.Scaling = new SizeF(1, 1);
            renderer.Rotation = 0;

            // 背景描画
            {
                // 背景描画
                renderer.Alpha = Color.A / 255.0f * Alpha;
                renderer.Color = Color;
                var center = new PointF(0, 0);

                var count = 12;
                var interval = 360 / count;

                LoadingCount += 0.30f;
                if (LoadingCount >= count)
                {
                    LoadingCount = 0;
                }

                // Head index. The loop walks backwards from it, so i = 0 is the head.
                int dot = (int)LoadingCount;

                for (int i = 0; i < count; i++)
                {
                    var x = -Util.Math2.Sin(dot * interval) * 50.0f;
                    var y = +Util.Math2.Cos(dot * interval) * 50.0f;

                    var weight = 1.0f-(float)i / count;
                    // i = 0 gives weight 1, size 12 and gray 255; i = 11 gives weight 1/12, size
                    // 6.5 and gray 112.
                    var size = 12.0f * (0.5f + 0.5f*weight);
                    var halfSize = size * 0.5f;

                    var c = 100 + (int)(weight*155.0);

                    renderer.Color = Color.FromArgb(100, 100, 100);
                    // Each dot is a gray-100 oval with a second oval in the trail shade drawn 1 px
                    // inside it.
                    renderer.DrawOval(center.X + x-halfSize, center.Y + y-halfSize, size, size);

                    renderer.Color = Color.FromArgb(c,c,c);
                    renderer.DrawOval(center.X + x-(halfSize-1), center.Y + y-(halfSize-1), size-2, size-2);

                    // Wraps from 0 to 11 so the trail continues around the circle behind the head.
                    dot--;
                    if(dot < 0)
                    {
                        dot = count - 1;
                    }
                    
                }

                renderer.Color = Color.White;
                // Drawn in white, centered on the origin; the renderer Alpha set above from Color
                // still applies.
                renderer.DrawText(Text, -TextSize.Width / 2, -TextSize.Height / 2, _internalFont);
            }


        }
    }
    
    /// <summary>
    /// Multi-line label that splits Text on '\n', measures each line, resizes itself when AutoSize
    /// is on, draws the shared background, then places the block and each line according to
    /// TextAlign.
    /// </summary>
    public class MyLabel : MyGadget
    {
        public MyLabel(string text)
            : base(text)
        {
            // Starting size only. Because AutoSize is on by default, the first paint replaces it
            // with the measured text size.
            Size = new Size(200, 30);
            this.AutoSize = true;
            this.TextAlign = ContentAlignment.TopLeft;
        }

        public virtual ContentAlignment TextAlign { get; set; }
        public virtual bool AutoSize { get; set; }

        //***************************************************************
        #region For Render

        /// <summary> Renderer毎に持つ小物 </summary>
        private Rendering.IFont _internalFont;
        private SizeF _textSize = new SizeF();
        private bool _dirty = true;

        public void UpdateInternal(Rendering.IRenderer renderer)
        {
            if (_dirty)
            {
                _internalFont = renderer.LoadFont(Font.Name, Font.Size, Font.Style);
                _textSize = renderer.MeasureString(Text, _internalFont);
                _dirty = false;
            }
        }
        #endregion

        public override void Reset(Rendering.IRenderer renderer)
        {
            _dirty = true;
            UpdateInternal(renderer);
        }

        public SizeF TextSize { get { return _textSize; } private set { _textSize = value; } }
        public override void OnPaint(Rendering.IRenderer renderer)
        {
            base.OnPaint(renderer);

            //***************************************************************
            // 論理オブジェクトからの値取得
            //***************************************************************
            UpdateInternal(renderer);
            var strs = Text.Split('\n');
            // Deferred query: each Max, each Sum and the drawing loop enumerate it again, calling
            // MeasureString again for every line.
            var lines = strs.Select(line => new { Text = line, Width = renderer.MeasureString(line, _internalFont).Width, Height = renderer.MeasureString(line, _internalFont).Height });
            float maxWidth = lines.Max(li => li.Width);
            // Drawing advances by 1.2 times each line's height, so the block adds that spacing
            // to every line but the last.
            float maxHeight = lines.Sum(li => li.Height) + lines.Take(strs.Length - 1).Sum(li => li.Height * 0.2f);
            // Three lines of height 10 give 30 + 2 × 2 = 34, which matches where the drawing loop
            // ends.
            TextSize = new SizeF(maxWidth, maxHeight);
            if (AutoSize)
            {
                // Adds 10 px of width and 5 px of height padding and truncates, so text of 83.6 ×
                // 34 gives a Size of 93 × 39. This runs on every paint and overrides any Size set
                // elsewhere.
                Size = new Size((int)_textSize.Width + 10, (int)_textSize.Height + 5);
            }

            // Called after Size is updated so the background matches the new box.
            MyGadget.DrawGadgetBackground(this, renderer);

            // テキスト描画
            renderer.Alpha = (Color.A / 255.0f) * Alpha;
            renderer.Color = Color;

            float offsetY = 0;
            switch (TextAlign)
            {
                case ContentAlignment.TopLeft:
                case ContentAlignment.TopCenter:
                case ContentAlignment.TopRight:
                    offsetY = 0;
                    break;
                case ContentAlignment.MiddleLeft:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.MiddleRight:
                    // Vertical placement of the whole block. Size.Height / 2 is integer division:
                    // Height 30 with a block height of 34 gives 15 - 17 = -2, so a block taller
                    // than the label starts above it.
                    offsetY = Size.Height / 2 - _textSize.Height / 2.0f;
                    break;
                case ContentAlignment.BottomLeft:
                case ContentAlignment.BottomCenter:
                case ContentAlignment.BottomRight:
                    offsetY = Size.Height - _textSize.Height;
                    break;

            }

            foreach (var li in lines)
            {
                float offsetX = 0;
                switch (this.TextAlign)
                {
                    case ContentAlignment.TopLeft:
                    case ContentAlignment.MiddleLeft:
                    case ContentAlignment.BottomLeft:
                        offsetX = 0;
                        break;
                    case ContentAlignment.TopRight:
                    case ContentAlignment.MiddleRight:
                    case ContentAlignment.BottomRight:
                        offsetX = Size.Width - li.Width;
                        break;
                    case ContentAlignment.TopCenter:
                    case ContentAlignment.MiddleCenter:
                    case ContentAlignment.BottomCenter:
                        // Each line is aligned by its own width: a 50 px line in a 200 px label
                        // gets x 75 when centered, or x 150 when right-aligned.
                        offsetX = Size.Width / 2 - li.Width / 2.0f;
                        break;
                }
                renderer.DrawText(li.Text, offsetX, offsetY, _internalFont);
                // Advances by 1.2 line heights, the same spacing the block height assumed.
                offsetY += li.Height * 1.2f;
            }
        }
    }


}
