/*
 * Draws icons with GDI+ and provides themed WinForms controls. VaultIcons.CreateIcon paints one
 * large icon, at any size, for a literal kind name. CreateImageList builds an 18×18 image list
 * whose keys are strings from StringTable, and GetIconKind maps an ArchiveEntry to one of those
 * same keys so a list view can show the matching image. Both paths share the private Draw helpers,
 * which take a Graphics and a bounding box in pixels. VaultListView turns on double buffering, and
 * PaletteToolStripRenderer with PaletteColorTable paints menus, tool strips and status strips from
 * a ThemePalette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace ArchiveTools {
  public static class VaultIcons {
    /// <summary>
    /// Returns a new square bitmap that the caller owns and must dispose. A kind matching no case
    /// gives a fully transparent bitmap.
    /// </summary>
    public static Bitmap CreateIcon(string kind, int size) {
      Bitmap bmp = new Bitmap(size, size);
      using (Graphics g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        // m is a 12% margin on every side and w is the drawable width left inside it. For size 32
        // that is m = 3.84 and w = 24.32, so "open" puts its folder at y = 3.84 + 2.92 = 6.76 with
        // height 18.97.
        float s = size, m = s * 0.12f, w = s - m * 2f;
        switch (kind) {
          case "open":
            DrawFolder(g, m, m + w * 0.12f, w, w * 0.78f, Color.FromArgb(249, 226, 175), Color.FromArgb(230, 162, 60));
            break;
          case "add":
            DrawArchive(g, m, m, w * 0.84f, w * 0.84f);
            // The badge is centred at 72% of the size with radius 26%, so it overlaps the
            // lower-right corner of the archive, which only fills 84% of w.
            DrawBadge(g, s * 0.72f, s * 0.72f, s * 0.26f, Color.FromArgb(46, 204, 113), StringTable.GetString(36));
            break;
          case "extract":
            DrawFolder(g, m, m + w * 0.24f, w, w * 0.68f, Color.FromArgb(137, 180, 250), Color.FromArgb(30, 102, 245));
            DrawArrow(g, s * 0.5f, m + w * 0.02f, w * 0.45f, Color.FromArgb(166, 227, 161));
            break;
          case "extract_here":
            DrawGradientBox(g, m + w * 0.08f, m + w * 0.25f, w * 0.84f, w * 0.66f, Color.FromArgb(116, 199, 236), Color.FromArgb(32, 159, 181));
            DrawDownArrow(g, s * 0.5f, m + w * 0.02f, w * 0.46f, Color.FromArgb(249, 226, 175));
            break;
          case "test":
            DrawShield(g, m + w * 0.08f, m, w * 0.84f, w, Color.FromArgb(46, 204, 113));
            // Math.Max keeps strokes at least 2px wide on small icons: at size 16, 0.09 × 16 =
            // 1.44, so the pen is 2.
            using (Pen pen = new Pen(Color.White, Math.Max(2f, s * 0.09f))) {
              pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
              // The three points form a check mark over the shield: a short stroke down to the
              // lowest point, then a longer one up to the right.
              g.DrawLines(pen, new[] { new PointF(s * 0.34f, s * 0.52f), new PointF(s * 0.46f, s * 0.65f), new PointF(s * 0.68f, s * 0.37f) });
            }
            break;
          case "view":
            using (Pen pen = new Pen(Color.FromArgb(137, 180, 250), Math.Max(2f, s * 0.08f))) {
            using (SolidBrush iris = new SolidBrush(Color.FromArgb(116, 199, 236)))
            using (SolidBrush pupil = new SolidBrush(Color.FromArgb(24, 24, 37))) {
              GraphicsPath pathEye = new GraphicsPath();
              // The two Béziers run left corner to right corner over the top, then back
              // underneath, giving a closed almond outline; the iris and pupil are centred circles
              // of radius 17% and 8% of the size.
              pathEye.AddBezier(m, s * 0.5f, s * 0.32f, s * 0.16f, s * 0.68f, s * 0.16f, s - m, s * 0.5f);
              pathEye.AddBezier(s - m, s * 0.5f, s * 0.68f, s * 0.84f, s * 0.32f, s * 0.84f, m, s * 0.5f);
              g.DrawPath(pen, pathEye);
              float r = s * 0.17f; g.FillEllipse(iris, s * 0.5f - r, s * 0.5f - r, r * 2f, r * 2f);
              float r2 = s * 0.08f; g.FillEllipse(pupil, s * 0.5f - r2, s * 0.5f - r2, r2 * 2f, r2 * 2f);
              pathEye.Dispose();
            }
            }
            break;
          case "delete":
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(235, 77, 75)))
            using (Pen pen = new Pen(Color.White, Math.Max(1.8f, s * 0.07f))) {
              // The body, lid and handle are drawn in that order from large to small. The three
              // white lines after them are evenly spaced at 38%, 50% and 62% across the body.
              g.FillRectangle(fill, s * 0.24f, s * 0.3f, s * 0.52f, s * 0.56f);
              g.FillRectangle(fill, s * 0.18f, s * 0.2f, s * 0.64f, s * 0.09f);
              g.FillRectangle(fill, s * 0.38f, s * 0.12f, s * 0.24f, s * 0.08f);
              g.DrawLine(pen, s * 0.38f, s * 0.4f, s * 0.38f, s * 0.76f);
              g.DrawLine(pen, s * 0.5f, s * 0.4f, s * 0.5f, s * 0.76f);
              g.DrawLine(pen, s * 0.62f, s * 0.4f, s * 0.62f, s * 0.76f);
            }
            break;
          case "convert":
            using (Pen pen = new Pen(Color.FromArgb(203, 166, 247), Math.Max(2.2f, s * 0.10f)))
            using (Pen pen2 = new Pen(Color.FromArgb(116, 199, 236), Math.Max(2.2f, s * 0.10f))) {
              pen.EndCap = LineCap.ArrowAnchor; pen2.EndCap = LineCap.ArrowAnchor;
              // The rectangle is inset 2px so the arrow caps stay inside the bitmap.
              RectangleF rect = new RectangleF(m + 2f, m + 2f, w - 4f, w - 4f);
              // GDI+ measures angles clockwise from the x axis. The two 145° arcs start half a
              // turn apart (200° and 20°), leaving two 35° gaps where each arrowhead points at the
              // start of the other arc.
              g.DrawArc(pen, rect, 200f, 145f);
              g.DrawArc(pen2, rect, 20f, 145f);
            }
            break;
          case "info":
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(137, 180, 250)))
            using (Font font = new Font(StringTable.GetString(131), s * 0.46f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush text = new SolidBrush(Color.FromArgb(24, 24, 37))) {
              g.FillEllipse(fill, m, m, w, w);
              StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
              // The text rectangle is moved 1px down from the circle to sit the glyph visually
              // centred.
              g.DrawString(StringTable.GetString(9), font, text, new RectangleF(m, m + 1, w, w), format);
              format.Dispose();
            }
            break;
          case "integrate":
            using (SolidBrush c1 = new SolidBrush(Color.FromArgb(203, 166, 247)))
            using (SolidBrush c2 = new SolidBrush(Color.FromArgb(249, 226, 175))) {
              // Each block is 44% of w, so the four corner blocks leave a gap of 12% of w between
              // them in both directions. The colours alternate like a checkerboard.
              float block = w * 0.44f;
              g.FillRectangle(c1, m, m, block, block);
              g.FillRectangle(c2, m + w - block, m, block, block);
              g.FillRectangle(c2, m, m + w - block, block, block);
              g.FillRectangle(c1, m + w - block, m + w - block, block, block);
            }
            break;
          case "theme":
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(249, 226, 175)))
            using (Pen pen = new Pen(Color.FromArgb(250, 179, 135), Math.Max(1.8f, s * 0.07f))) {
              // A pie starting at 90° and sweeping 180° fills the left half of the circle, and the
              // full outline drawn over it shows the unfilled right half.
              g.FillPie(fill, m + 2f, m + 2f, w - 4f, w - 4f, 90f, 180f);
              g.DrawEllipse(pen, m + 2f, m + 2f, w - 4f, w - 4f);
            }
            break;
        }
      }
      return bmp;
    }

    /// <summary>
    /// Adds one image for each of the eleven StringTable keys 342–352. The key is also passed to
    /// MakeSmallIcon, so the image drawn depends on the same string that later looks it up. The
    /// list holds 32-bit colour so the transparent backgrounds survive.
    /// </summary>
    public static ImageList CreateImageList() {
      ImageList list = new ImageList();
      list.ImageSize = new Size(18, 18);
      list.ColorDepth = ColorDepth.Depth32Bit;
      list.Images.Add(StringTable.GetString(342), MakeSmallIcon(StringTable.GetString(342)));
      list.Images.Add(StringTable.GetString(343), MakeSmallIcon(StringTable.GetString(343)));
      list.Images.Add(StringTable.GetString(344), MakeSmallIcon(StringTable.GetString(344)));
      list.Images.Add(StringTable.GetString(345), MakeSmallIcon(StringTable.GetString(345)));
      list.Images.Add(StringTable.GetString(346), MakeSmallIcon(StringTable.GetString(346)));
      list.Images.Add(StringTable.GetString(347), MakeSmallIcon(StringTable.GetString(347)));
      list.Images.Add(StringTable.GetString(348), MakeSmallIcon(StringTable.GetString(348)));
      list.Images.Add(StringTable.GetString(349), MakeSmallIcon(StringTable.GetString(349)));
      list.Images.Add(StringTable.GetString(350), MakeSmallIcon(StringTable.GetString(350)));
      list.Images.Add(StringTable.GetString(351), MakeSmallIcon(StringTable.GetString(351)));
      list.Images.Add(StringTable.GetString(352), MakeSmallIcon(StringTable.GetString(352)));
      return list;
    }

    /// <summary>
    /// Returns a key present in CreateImageList. The directory check comes first, so an encrypted
    /// directory still gets the folder key. The extension is lowercased, so "Song.MP3" yields
    /// ".mp3" and key 344. A name with no extension, or one not listed, falls to the default key
    /// 352.
    /// </summary>
    public static string GetIconKind(ArchiveEntry entry) {
      if (entry.IsDirectory) return StringTable.GetString(343);
      if (entry.IsEncrypted) return StringTable.GetString(351);
      string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
      switch (ext) {
        case ".mp3": case ".wav": case ".flac": case ".m4a": case ".aac": case ".ogg": return StringTable.GetString(344);
        case ".mp4": case ".mkv": case ".avi": case ".mov": case ".webm": case ".wmv": return StringTable.GetString(345);
        case ".jpg": case ".jpeg": case ".png": case ".gif": case ".webp": case ".bmp": case ".svg": case ".ico": return StringTable.GetString(346);
        case ".pdf": case ".doc": case ".docx": case ".xls": case ".xlsx": case ".ppt": case ".pptx": case ".txt": case ".md": return StringTable.GetString(347);
        case ".cs": case ".js": case ".ts": case ".py": case ".ps1": case ".json": case ".xml": case ".html": case ".css": return StringTable.GetString(348);
        case ".zip": case ".rar": case ".7z": case ".tar": case ".gz": case ".iso": case ".cab": return StringTable.GetString(349);
        case ".exe": case ".msi": case ".bat": case ".cmd": case ".dll": return StringTable.GetString(350);
        default: return StringTable.GetString(352);
      }
    }

    /// <summary>
    /// Uses a dedicated drawing for keys 342, 343 and 349. Every other kind gets a framed page in a
    /// per-kind colour with a short text mark, and unlisted kinds keep the grey colour and the mark
    /// from string 27.
    /// </summary>
    private static Bitmap MakeSmallIcon(string kind) {
      Bitmap bmp = new Bitmap(18, 18);
      using (Graphics g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        if (kind == StringTable.GetString(342)) {
          DrawArrow(g, 9, 2, 13, Color.FromArgb(137, 180, 250));
        } else if (kind == StringTable.GetString(343)) {
          DrawFolder(g, 1.5f, 3, 15, 12, Color.FromArgb(249, 226, 175), Color.FromArgb(230, 162, 60));
        } else if (kind == StringTable.GetString(349)) {
          DrawArchive(g, 2, 2, 14, 14);
        } else {
          Color color = Color.FromArgb(166, 173, 200);
          string mark = StringTable.GetString(27);
          if (kind == StringTable.GetString(344)) { color = Color.FromArgb(250, 179, 135); mark = StringTable.GetString(353); }
          else if (kind == StringTable.GetString(345)) { color = Color.FromArgb(203, 166, 247); mark = StringTable.GetString(354); }
          else if (kind == StringTable.GetString(346)) { color = Color.FromArgb(166, 227, 161); mark = StringTable.GetString(355); }
          else if (kind == StringTable.GetString(347)) { color = Color.FromArgb(137, 180, 250); mark = StringTable.GetString(356); }
          else if (kind == StringTable.GetString(348)) { color = Color.FromArgb(116, 199, 236); mark = StringTable.GetString(357); }
          else if (kind == StringTable.GetString(350)) { color = Color.FromArgb(243, 139, 168); mark = StringTable.GetString(358); }
          else if (kind == StringTable.GetString(351)) { color = Color.FromArgb(249, 226, 175); mark = StringTable.GetString(359); }
          using (SolidBrush page = new SolidBrush(color))
          using (SolidBrush mask = new SolidBrush(Color.FromArgb(30, 30, 46))) {
            // The dark mask is inset 1.5px inside the coloured page, so only a 1.5px coloured
            // frame remains around the mark.
            g.FillRectangle(page, 3, 1.5f, 12, 15);
            g.FillRectangle(mask, 4.5f, 3.0f, 9, 12);
          }
          // An empty mark skips the text, leaving just the framed page.
          if (!string.IsNullOrEmpty(mark)) {
            // Marks longer than one character get the smaller 6pt size instead of 7.5pt so they
            // fit the 12px-wide page.
            using (Font font = new Font(StringTable.GetString(131), mark.Length > 1 ? 6f : 7.5f, FontStyle.Bold))
            using (SolidBrush brush = new SolidBrush(color)) {
              StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
              g.DrawString(mark, font, brush, new RectangleF(3, 2, 12, 14), format);
              format.Dispose();
            }
          }
        }
      }
      return bmp;
    }

    /// <summary>
    /// The tab spans 45% of the width and 25% of the height. The body starts 16% down, overlapping
    /// the tab by 9% so they join, and ends exactly at y + h.
    /// </summary>
    private static void DrawFolder(Graphics g, float x, float y, float w, float h, Color topColor, Color bodyColor) {
      using (SolidBrush sbTop = new SolidBrush(topColor))
      using (SolidBrush sbBody = new SolidBrush(bodyColor)) {
        g.FillRectangle(sbTop, x, y, w * 0.45f, h * 0.25f);
        g.FillRectangle(sbBody, x, y + h * 0.16f, w, h * 0.84f);
      }
    }

    private static void DrawGradientBox(Graphics g, float x, float y, float w, float h, Color c1, Color c2) {
      // An angle of 90° makes the gradient vertical, running from c1 at the top to c2 at the
      // bottom.
      using (LinearGradientBrush fill = new LinearGradientBrush(new RectangleF(x, y, w, h), c1, c2, 90f)) {
        g.FillRectangle(fill, x, y, w, h);
      }
    }

    private static void DrawArchive(Graphics g, float x, float y, float w, float h) {
      // The three bands start at 0, 0.345h and 0.69h, and the last one ends at 0.98h. The zipper
      // strip is drawn afterwards, centred at 0.39 + 0.22/2 = 50% of the width, so it sits over
      // all three bands.
      float step = h * 0.29f, gap = h * 0.055f;
      Color[] colors = { Color.FromArgb(30, 102, 245), Color.FromArgb(40, 167, 69), Color.FromArgb(230, 126, 34) };
      for (int i = 0; i < 3; i++) using (SolidBrush b = new SolidBrush(colors[i])) g.FillRectangle(b, x, y + i * (step + gap), w, step);
      using (SolidBrush zipper = new SolidBrush(Color.FromArgb(249, 226, 175))) g.FillRectangle(zipper, x + w * 0.39f, y, w * 0.22f, h);
    }

    /// <summary>
    /// The glyph's font is sized in pixels at 1.45 times the radius and centred in the circle's
    /// bounding square, so it scales with the badge.
    /// </summary>
    private static void DrawBadge(Graphics g, float cx, float cy, float r, Color bg, string glyph) {
      using (SolidBrush fill = new SolidBrush(bg))
      using (Font font = new Font(StringTable.GetString(131), r * 1.45f, FontStyle.Bold, GraphicsUnit.Pixel))
      using (SolidBrush text = new SolidBrush(Color.White)) {
        g.FillEllipse(fill, cx - r, cy - r, r * 2f, r * 2f);
        StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(glyph, font, text, new RectangleF(cx - r, cy - r, r * 2f, r * 2f), format);
        format.Dispose();
      }
    }

    /// <summary>
    /// Draws an upward arrow: the shaft runs from topY + len up to topY + 2, and the head's tip is
    /// at topY + 1 with its arms reaching 42% of the way down.
    /// </summary>
    private static void DrawArrow(Graphics g, float cx, float topY, float len, Color color) {
      using (Pen pen = new Pen(color, Math.Max(2.2f, len * 0.20f))) {
        pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
        g.DrawLine(pen, cx, topY + len, cx, topY + 2f);
        g.DrawLines(pen, new[] { new PointF(cx - len * 0.38f, topY + len * 0.42f), new PointF(cx, topY + 1f), new PointF(cx + len * 0.38f, topY + len * 0.42f) });
      }
    }

    /// <summary>
    /// Mirror of DrawArrow pointing down: the shaft ends 2px short of topY + len, and the head's
    /// tip sits at topY + len - 1 with its arms at 56% of the length.
    /// </summary>
    private static void DrawDownArrow(Graphics g, float cx, float topY, float len, Color color) {
      using (Pen pen = new Pen(color, Math.Max(2.2f, len * 0.20f))) {
        pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
        g.DrawLine(pen, cx, topY, cx, topY + len - 2f);
        g.DrawLines(pen, new[] { new PointF(cx - len * 0.38f, topY + len * 0.56f), new PointF(cx, topY + len - 1f), new PointF(cx + len * 0.38f, topY + len * 0.56f) });
      }
    }

    private static void DrawShield(Graphics g, float x, float y, float w, float h, Color color) {
      using (SolidBrush fill = new SolidBrush(color)) {
        GraphicsPath path = new GraphicsPath();
        // The six points form a shield clockwise from the top centre: shoulders at 18% of the
        // height, sides narrowing to 12% insets at 72%, and a point at the bottom centre.
        path.AddPolygon(new[] { new PointF(x + w * 0.5f, y), new PointF(x + w, y + h * 0.18f), new PointF(x + w * 0.88f, y + h * 0.72f), new PointF(x + w * 0.5f, y + h), new PointF(x + w * 0.12f, y + h * 0.72f), new PointF(x, y + h * 0.18f) });
        g.FillPath(fill, path);
        path.Dispose();
      }
    }
  }

  public class VaultListView : ListView {
    /// <summary>
    /// Double buffering with AllPaintingInWmPaint paints into an off-screen buffer in one pass,
    /// which reduces flicker when many items redraw. UpdateStyles applies the new styles to the
    /// existing window.
    /// </summary>
    public VaultListView() {
      this.DoubleBuffered = true;
      this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
      this.UpdateStyles();
    }
  }

  /// <summary>
  /// Maps ProfessionalColorTable colour slots onto the palette. Each gradient's begin, middle and
  /// end return the same colour, so strips and menus paint as flat fills.
  /// </summary>
  public class PaletteColorTable : ProfessionalColorTable {
    private readonly ThemePalette p;
    public PaletteColorTable(ThemePalette palette) { p = palette; }
    public override Color MenuStripGradientBegin { get { return p.Surface; } }
    public override Color MenuStripGradientEnd { get { return p.Surface; } }
    public override Color ToolStripGradientBegin { get { return p.Surface; } }
    public override Color ToolStripGradientMiddle { get { return p.Surface; } }
    public override Color ToolStripGradientEnd { get { return p.Surface; } }
    public override Color ToolStripBorder { get { return p.Border; } }
    public override Color MenuBorder { get { return p.Border; } }
    public override Color MenuItemBorder { get { return p.Accent; } }
    public override Color MenuItemSelected { get { return p.Hover; } }
    public override Color MenuItemSelectedGradientBegin { get { return p.Hover; } }
    public override Color MenuItemSelectedGradientEnd { get { return p.Hover; } }
    public override Color MenuItemPressedGradientBegin { get { return p.SurfaceAlt; } }
    public override Color MenuItemPressedGradientEnd { get { return p.SurfaceAlt; } }
    public override Color ToolStripDropDownBackground { get { return p.Surface; } }
    public override Color ImageMarginGradientBegin { get { return p.SurfaceAlt; } }
    public override Color ImageMarginGradientMiddle { get { return p.SurfaceAlt; } }
    public override Color ImageMarginGradientEnd { get { return p.SurfaceAlt; } }
    public override Color SeparatorDark { get { return p.Border; } }
    public override Color SeparatorLight { get { return p.Surface; } }
    public override Color ButtonSelectedHighlight { get { return p.Hover; } }
    public override Color ButtonSelectedGradientBegin { get { return p.Hover; } }
    public override Color ButtonSelectedGradientEnd { get { return p.Hover; } }
    public override Color ButtonSelectedBorder { get { return p.Accent; } }
    public override Color ButtonPressedGradientBegin { get { return p.SurfaceAlt; } }
    public override Color ButtonPressedGradientEnd { get { return p.SurfaceAlt; } }
    public override Color StatusStripGradientBegin { get { return p.Surface; } }
    public override Color StatusStripGradientEnd { get { return p.Surface; } }
  }

  public class PaletteToolStripRenderer : ToolStripProfessionalRenderer {
    private readonly ThemePalette p;
    /// <summary>
    /// The palette is used twice: as a colour table for the base renderer's backgrounds, and
    /// directly for text and border colours. RoundedEdges is turned off to give square strip
    /// corners.
    /// </summary>
    public PaletteToolStripRenderer(ThemePalette palette) : base(new PaletteColorTable(palette)) { p = palette; RoundedEdges = false; }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
      // Disabled items use the palette's Muted colour instead of the default grey.
      e.TextColor = e.Item.Enabled ? p.Text : p.Muted;
      base.OnRenderItemText(e);
    }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
      // Replaces the base border with a single line along the strip's bottom pixel row.
      using (Pen pen = new Pen(p.Border)) e.Graphics.DrawLine(pen, 0, e.ToolStrip.Height - 1, e.ToolStrip.Width, e.ToolStrip.Height - 1);
    }
  }
}
