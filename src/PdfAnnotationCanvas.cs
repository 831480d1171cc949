using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace renraNor
{
    internal enum PdfAnnotationTool
    {
        Pen,
        Check,
        Text,
        Eraser
    }

    /// <summary>
    /// One PDF page shown at the pixel size of its rendered bitmap, with markings drawn over it.
    /// Markings are kept as separate objects (strokes, check marks, texts) so the eraser removes
    /// whole markings and CreateMergedBitmap can draw them onto a copy of the page. The canvas
    /// does not own PageImage; PdfAnnotationForm disposes it.
    /// </summary>
    internal sealed class PdfAnnotationCanvas : Control
    {
        private const string TextFontName = "맑은 고딕";
        private const float EraserRadius = 8.0f;

        private readonly List<Mark> _marks = new List<Mark>();
        private PdfAnnotationTool _tool;
        private Color _color = Color.Red;
        private float _penWidth = 3.0f;
        private Mark _stroke;
        private TextBox _editor;

        public PdfAnnotationCanvas(Bitmap pageImage, float pagePointWidth, float pagePointHeight)
        {
            PageImage = pageImage ?? throw new ArgumentNullException(nameof(pageImage));
            PagePointWidth = pagePointWidth;
            PagePointHeight = pagePointHeight;

            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            DoubleBuffered = true;
            Size = pageImage.Size;
            BackColor = Color.White;
            SetTool(PdfAnnotationTool.Pen);
        }

        public Bitmap PageImage { get; }

        /// <summary>The source page size in points, used to size the saved PDF page.</summary>
        public float PagePointWidth { get; }

        public float PagePointHeight { get; }

        /// <summary>True once anything is drawn, including text still being typed.</summary>
        public bool HasAnnotations => _marks.Count > 0 || (_editor is not null && _editor.Text.Trim().Length > 0);

        public void SetTool(PdfAnnotationTool tool)
        {
            CommitEditor();
            _tool = tool;
            Cursor = tool == PdfAnnotationTool.Text ? Cursors.IBeam : tool == PdfAnnotationTool.Eraser ? Cursors.Hand : Cursors.Cross;
        }

        public void SetColor(Color color)
        {
            _color = color;
        }

        public void SetPenWidth(float width)
        {
            _penWidth = Math.Max(1.0f, width);
        }

        public void ClearAnnotations()
        {
            CloseEditor();
            _stroke = null;
            _marks.Clear();
            Invalidate();
        }

        /// <summary>Returns a new bitmap of the page with every marking drawn on it; the caller disposes it.</summary>
        public Bitmap CreateMergedBitmap()
        {
            CommitEditor();
            var merged = new Bitmap(PageImage.Width, PageImage.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(merged))
            {
                g.Clear(Color.White);
                g.DrawImage(PageImage, 0, 0, PageImage.Width, PageImage.Height);
                DrawMarks(g);
            }
            return merged;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImage(PageImage, 0, 0, PageImage.Width, PageImage.Height);
            DrawMarks(e.Graphics);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // A click anywhere keeps the text being typed; a Text click then opens a new box.
            CommitEditor();
            switch (_tool)
            {
                case PdfAnnotationTool.Pen:
                    _stroke = new Mark(_color, _penWidth, e.Location);
                    _marks.Add(_stroke);
                    Invalidate(_stroke.GetBounds());
                    break;
                case PdfAnnotationTool.Check:
                    // A check mark is a short three-point stroke: down-right, then long up-right.
                    float size = 24.0f + _penWidth * 3.0f;
                    var check = new Mark(_color, Math.Max(3.0f, _penWidth),
                        new PointF(e.X - size * 0.5f, e.Y),
                        new PointF(e.X - size * 0.15f, e.Y + size * 0.4f),
                        new PointF(e.X + size * 0.6f, e.Y - size * 0.55f));
                    _marks.Add(check);
                    Invalidate(check.GetBounds());
                    break;
                case PdfAnnotationTool.Text:
                    OpenEditor(e.Location);
                    break;
                case PdfAnnotationTool.Eraser:
                    EraseAt(e.Location);
                    break;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            if (_tool == PdfAnnotationTool.Pen && _stroke is not null)
            {
                PointF last = _stroke.Points[_stroke.Points.Count - 1];
                if (last.X == e.X && last.Y == e.Y)
                {
                    return;
                }

                _stroke.Points.Add(e.Location);
                var segment = RectangleF.FromLTRB(Math.Min(last.X, e.X), Math.Min(last.Y, e.Y), Math.Max(last.X, e.X), Math.Max(last.Y, e.Y));
                segment.Inflate(_stroke.Width + 2, _stroke.Width + 2);
                Invalidate(Rectangle.Ceiling(segment));
            }
            else if (_tool == PdfAnnotationTool.Eraser)
            {
                EraseAt(e.Location);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _stroke = null;
        }

        private void DrawMarks(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            foreach (Mark mark in _marks)
            {
                mark.Draw(g);
            }
        }

        private void EraseAt(PointF point)
        {
            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                if (_marks[i].HitTest(point, EraserRadius))
                {
                    Invalidate(_marks[i].GetBounds());
                    _marks.RemoveAt(i);
                }
            }
        }

        private void OpenEditor(Point location)
        {
            // Pixel units keep the text the same size on screen (at any DPI) and in the merged bitmap.
            var font = new Font(TextFontName, 14.0f + _penWidth * 3.0f, FontStyle.Bold, GraphicsUnit.Pixel);
            var editor = new TextBox
            {
                Font = font,
                ForeColor = _color,
                BorderStyle = BorderStyle.FixedSingle,
                Location = location,
                Width = Math.Max(80, Math.Min(260, Width - location.X))
            };
            editor.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    if (e.KeyCode == Keys.Enter)
                    {
                        CommitEditor();
                    }
                    else
                    {
                        CloseEditor();
                    }
                }
            };
            editor.Leave += (_, _) => CommitEditor();
            editor.Disposed += (_, _) => font.Dispose();

            _editor = editor;
            Controls.Add(editor);
            editor.Focus();
        }

        /// <summary>Turns the open text box, if any, into a text marking at the box's position.</summary>
        private void CommitEditor()
        {
            TextBox editor = _editor;
            if (editor is null)
            {
                return;
            }

            string text = editor.Text.Trim();
            if (text.Length > 0)
            {
                // The text is drawn inside the box's border, where the user saw it while typing.
                var mark = new Mark(editor.ForeColor, 0, new PointF(editor.Left + 2, editor.Top + 2))
                {
                    Text = text,
                    FontSize = editor.Font.Size
                };
                _marks.Add(mark);
                Invalidate(mark.GetBounds());
            }

            CloseEditor();
        }

        private void CloseEditor()
        {
            TextBox editor = _editor;
            if (editor is null)
            {
                return;
            }

            // Cleared first: removing the box fires Leave, which calls CommitEditor again.
            _editor = null;
            Controls.Remove(editor);
            editor.Dispose();
        }

        /// <summary>A stroke (two or more points, or one point drawn as a dot) or a text at Points[0].</summary>
        private sealed class Mark
        {
            /// <summary>Text is measured on a bitmap, as it is drawn on the page; marks live on the UI thread.</summary>
            private static readonly Bitmap MeasureSurface = new Bitmap(1, 1);

            public Mark(Color color, float width, params PointF[] points)
            {
                Color = color;
                Width = width;
                Points.AddRange(points);
            }

            public Color Color { get; }
            public float Width { get; }
            public List<PointF> Points { get; } = new List<PointF>();
            public string Text { get; set; }
            /// <summary>Font size in pixels.</summary>
            public float FontSize { get; set; }

            public void Draw(Graphics g)
            {
                if (Text is not null)
                {
                    using var font = new Font(TextFontName, FontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                    using var brush = new SolidBrush(Color);
                    g.DrawString(Text, font, brush, Points[0]);
                    return;
                }

                if (Points.Count == 1)
                {
                    using var dot = new SolidBrush(Color);
                    g.FillEllipse(dot, Points[0].X - Width / 2, Points[0].Y - Width / 2, Width, Width);
                    return;
                }

                using var pen = new Pen(Color, Width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                g.DrawLines(pen, Points.ToArray());
            }

            public Rectangle GetBounds()
            {
                RectangleF bounds;
                if (Text is not null)
                {
                    using Graphics g = Graphics.FromImage(MeasureSurface);
                    using var font = new Font(TextFontName, FontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                    bounds = new RectangleF(Points[0], g.MeasureString(Text, font));
                }
                else
                {
                    float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
                    foreach (PointF p in Points)
                    {
                        left = Math.Min(left, p.X);
                        top = Math.Min(top, p.Y);
                        right = Math.Max(right, p.X);
                        bottom = Math.Max(bottom, p.Y);
                    }
                    bounds = RectangleF.FromLTRB(left, top, right, bottom);
                }

                bounds.Inflate(Width + 2, Width + 2);
                return Rectangle.Ceiling(bounds);
            }

            public bool HitTest(PointF point, float radius)
            {
                if (Text is not null)
                {
                    Rectangle bounds = GetBounds();
                    bounds.Inflate((int)radius, (int)radius);
                    return bounds.Contains(Point.Round(point));
                }

                // Segment 0 is the first point alone, so a one-point dot is hit-tested too.
                for (int i = 0; i < Points.Count; i++)
                {
                    if (Distance(point, Points[Math.Max(0, i - 1)], Points[i]) <= radius + Width / 2)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>Distance from p to the segment a-b.</summary>
            private static float Distance(PointF p, PointF a, PointF b)
            {
                float dx = b.X - a.X, dy = b.Y - a.Y;
                float lengthSquared = dx * dx + dy * dy;
                float t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared));
                float x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
                return (float)Math.Sqrt(x * x + y * y);
            }
        }
    }
}
