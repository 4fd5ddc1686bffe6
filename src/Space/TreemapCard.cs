/*
 * Lays out a scanned folder tree as nested rectangles, paints them once into an off-screen bitmap,
 * and draws the breadcrumb row, legend, hover outline and tooltip over that bitmap on every paint.
 * SetTree, Changed and ShowDir set the viewed folder and mark the layout dirty. PaintContent then
 * calls Render, which calls Build, which calls LayoutDir recursively, which calls Squarify.
 * Because LayoutDir appends a container's tile before its children, hit-testing can scan the tile
 * list backwards to find the innermost tile. Mouse handlers hit-test against tiles and the crumb
 * rectangles stored by the last PaintCrumbs, then call ShowDir or raise ItemMenu and
 * FileDoubleClick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Space {
  /* The squarified treemap. One picture for the whole drive: every tile's area is its size,
     its colour is a file type, so a glance shows where the gigabytes live and what kind of
     data they are. Folders are drawn as containers one level deeper with their files inside;
     everything too small to name becomes one "small files" tile per folder so nothing looks
     missing. Click a folder to go into it, Up to come back out.

     The map is recomputed only when something above changes (a scan, a deletion, navigation)
     and painted to an off-screen bitmap; hover and the tip are cheap repaints on top of it.
     Tile rectangles live in the bitmap's own pixel space and are offset by the map's origin. */
  sealed class TreemapCard : CardBase {
    /// <summary>
    /// Values of Tile.Kind. A folder tile becomes Container only when LayoutDir nests its contents
    /// inside it, and stays DirLeaf otherwise. Hidden is the single tile for hiddenBytes at the
    /// root view.
    /// </summary>
    public const int KindContainer = 0, KindDirLeaf = 1, KindFile = 2, KindSmall = 3, KindHidden = 4;
    /// <summary>
    /// LayoutDir recurses only while depth + 1 &lt; MaxDepth, so nesting levels run from 0 to 4.
    /// Once the tile list reaches MaxTiles, LayoutDir returns and the rest of that folder is left
    /// undrawn.
    /// </summary>
    const int MaxDepth = 5, MaxTiles = 40000;

    /// <summary>
    /// A laid-out rectangle. Index is a folder index for Container, DirLeaf and Small, a file index
    /// for File, and -1 for Hidden. Parent is the list index of the enclosing container tile, or -1
    /// at the top level.
    /// </summary>
    internal sealed class Tile {
      public Rectangle R;
      public int Kind, Index, Parent, Header;       // Header = pixel height of the title strip on a container
      public long Weight, Count;                    // Weight for files/dirs, Count for files inside a small-tile
      public string Label;                          // collapsed single-child chain shown in the header
    }

    /// <summary>
    /// One item waiting to be laid out, with W in bytes; Count is used only by the small-files
    /// entry.
    /// </summary>
    struct Entry { public long W; public int Kind, Index; public long Count; }

    readonly FlatButton up;
    readonly List<Tile> tiles = new List<Tile>();
    /// <summary>
    /// Click targets from the last PaintCrumbs, each paired with its folder index; the current
    /// folder is never added.
    /// </summary>
    readonly List<KeyValuePair<Rectangle, int>> crumbs = new List<KeyValuePair<Rectangle, int>>();
    /// <summary>
    /// Brushes cached by ARGB value and released in Dispose.
    /// </summary>
    readonly Dictionary<int, SolidBrush> brushes = new Dictionary<int, SolidBrush>();
    ScanTree tree;
    int view;                                       // folder index the map is showing
    long hiddenBytes;
    Bitmap cache;
    /// <summary>
    /// Set by anything that changes the layout and cleared only at the end of Render.
    /// </summary>
    bool dirty = true;
    /// <summary>
    /// hover is an index into tiles, and crumbHover is a folder index; -1 means none.
    /// </summary>
    int hover = -1, crumbHover = -1;
    /// <summary>
    /// Last pointer position in control coordinates; PaintTip places the tooltip from it.
    /// </summary>
    Point mouse;

    public TreemapCard(Theme t) : base(t) {
      Title = "Space map";
      up = new FlatButton(t, "Up", ButtonKind.Secondary, "\uE74A");
      up.Compact = true; up.Enabled = false;
      up.Click += delegate { GoUp(); };
      AddButton(up);
      // Double-click events are needed for OnMouseDoubleClick to open files.
      SetStyle(ControlStyles.StandardDoubleClick, true);
    }

    public int View { get { return view; } }
    public Action<int> ViewChanged { get; set; }
    /// <summary>
    /// The bool is true for a file and false for a folder, followed by the file or folder index and
    /// the screen point.
    /// </summary>
    public Action<bool, int, Point> ItemMenu { get; set; }     // menu for a file tile or a folder tile
    public Action<int> FileDoubleClick { get; set; }

    /// <summary>A 0..1 position across the map to hover on the next paint.</summary>
    public PointF? PreviewHover { get; set; }

    /// <summary>
    /// Folder indexes from an earlier tree mean nothing in the new one, so the view returns to the
    /// root (0) before Changed rebuilds.
    /// </summary>
    public void SetTree(ScanTree t, long hidden) {
      tree = t; hiddenBytes = hidden; view = 0;
      up.Enabled = false; Changed();
    }

    /// <summary>The tree changed under us (a deletion or a move). Land back in the deepest
    /// folder of the old view that still exists.</summary>
    public void Changed() {
      if (tree != null && !tree.DirAlive(view)) {
        // Climbs parents until a living folder or the root is found; for example, if folder 42 was
        // deleted and its parent 17 still exists, the view becomes 17.
        int d = view; while (d > 0 && !tree.DirAlive(d)) d = tree.DParent[d];
        view = d;
      }
      up.Enabled = view > 0;
      // Hover is cleared because the tile list, and so every tile index, will be rebuilt on the
      // next paint.
      dirty = true; hover = -1; Invalidate();
    }

    /// <summary>Zoom into a folder from outside the map.</summary>
    public void ShowDir(int d) {
      if (tree == null || !tree.DirAlive(d)) return;
      view = d; up.Enabled = view > 0;
      dirty = true; hover = -1; Invalidate();
      // Only ShowDir raises ViewChanged; neither SetTree nor Changed does.
      if (ViewChanged != null) ViewChanged(view);
    }

    public void GoUp() {
      if (tree == null || view <= 0) return;
      // Going up through ShowDir means listeners are told about the new view.
      ShowDir(tree.DParent[view]);
    }

    // ---------- geometry ----------

    int CrumbHeight { get { return T.S(30); } }
    int MapHeight(int width) {
      // The map is 40% of the inner width, clamped between T.S(260) and T.S(410); at unit scale an
      // inner width of 960 gives 384.
      int inner = Math.Max(10, width - Pad * 2);
      return Math.Max(T.S(260), Math.Min(T.S(410), (int)(inner * 0.40)));
    }
    Rectangle MapRect {
      get {
        // Must stay in step with MeasureHeight and PaintCrumbs, which stack the same title, crumb
        // row and gap above the map.
        int y = Pad + TitleHeight + CrumbHeight + T.S(4);
        return new Rectangle(Pad, y, Math.Max(10, Width - Pad * 2), MapHeight(Width));
      }
    }
    /// <summary>
    /// Only categories with bytes in the scan appear. LegendHeight and PaintLegend both use this
    /// list, so the height measured matches the height drawn.
    /// </summary>
    List<int> LegendCats() {
      List<int> cats = new List<int>();
      if (tree == null) return cats;
      for (int c = 0; c < Cat.Count; c++) if (tree.CatSize[c] > 0) cats.Add(c);
      return cats;
    }
    int LegendHeight(int inner) {
      Size s = Ui.Measure("Ag", T.Small);
      int lineH = s.Height + T.S(6), lines = 1, x = 0;
      foreach (int c in LegendCats()) {
        int w = T.S(18) + Ui.Measure(Cat.Names[c], T.Small).Width + T.S(16);
        // Same wrapping rule as PaintLegend: a new line starts only after at least one item, so an
        // over-wide item still sits on its own line.
        if (x > 0 && x + w > inner) { lines++; x = 0; }
        x += w;
      }
      return lines * lineH;
    }

    public override int MeasureHeight(int width) {
      int inner = Math.Max(10, width - Pad * 2);
      // Adds the same pieces PaintContent draws: title, crumbs, map, a T.S(12) gap, then the
      // legend.
      return Pad + TitleHeight + CrumbHeight + T.S(4) + MapHeight(width) + T.S(12) + LegendHeight(inner) + Pad - T.S(6);
    }

    protected override void LayoutChildren() {
      up.SetTheme(T); up.Compact = true;
      up.Location = new Point(Width - Pad - up.Width, Pad - T.S(6));
      // Resizing changes the map rectangle, so the layout is forced to rebuild.
      dirty = true;
    }

    // ---------- the layout ----------

    void Build(Size size) {
      tiles.Clear();
      // Below 4 px no tiles are made, and PaintContent then shows the empty-folder message.
      if (tree == null || size.Width < 4 || size.Height < 4) return;
      LayoutDir(view, new RectangleF(0, 0, size.Width, size.Height), 0, -1);
    }

    /// <summary>
    /// Collects the folder's living, non-empty subfolders and files and folds the tiny ones into
    /// one entry. It then sorts by size, squarifies into r, appends a tile per rectangle, and
    /// recurses into folder tiles big enough to hold their contents.
    /// </summary>
    void LayoutDir(int dir, RectangleF r, int depth, int parentTile) {
      List<Entry> items = new List<Entry>();
      int fc = tree.DFirstChild[dir], cn = tree.DChildCount[dir];
      for (int i = fc; i < fc + cn; i++)
        if (tree.DirAlive(i) && tree.DSize[i] > 0) items.Add(new Entry { W = tree.DSize[i], Kind = KindDirLeaf, Index = i });
      int ff = tree.DFirstFile[dir], fn = tree.DFileCount[dir];
      // The extra FileCount bound keeps a stale first-file index and count from reading past the
      // file arrays.
      for (int i = ff; i < ff + fn && i < tree.FileCount; i++)
        if ((tree.FFlags[i] & ScanTree.FileRemoved) == 0 && tree.FSize[i] > 0)
          items.Add(new Entry { W = tree.FSize[i], Kind = KindFile, Index = i });
      // The unlisted-space tile belongs only to the root of the scan, and only when it is shown at
      // the top level.
      if (depth == 0 && dir == 0 && hiddenBytes > 0)
        items.Add(new Entry { W = hiddenBytes, Kind = KindHidden, Index = -1 });

      // The folder's pre-counted small bytes are added so the scale also reserves room for the
      // small-files tile.
      long sum = tree.DSmallSize[dir];
      foreach (Entry e in items) sum += e.W;
      if (sum <= 0) return;
      // Pixel area per byte; a 400×300 rectangle holding 1,200,000 bytes gives 0.1.
      double scale = r.Width * r.Height / sum;

      // Too small to draw outright: folded into one "small files" tile per folder.
      double minArea = Math.Max(4, T.F(3) * T.F(3));
      long smallW = tree.DSmallSize[dir], smallC = tree.DSmallCount[dir];
      List<Entry> all = new List<Entry>();
      foreach (Entry e in items) {
        // At scale 0.1 with minArea 9, a 50-byte file would get 5 px² and is folded. A folded
        // folder adds its whole file count, and Hidden is never folded.
        if (e.W * scale < minArea && e.Kind != KindHidden) { smallW += e.W; smallC += e.Kind == KindFile ? 1 : tree.DFiles[e.Index]; }
        else all.Add(e);
      }
      // The small-files entry uses the folder itself as its index, so the tip and the menu refer
      // to that folder.
      if (smallW > 0) all.Add(new Entry { W = smallW, Kind = KindSmall, Index = dir, Count = smallC });

      // Squarify needs descending order, because it treats the first item of each row as that
      // row's largest.
      all.Sort(delegate(Entry a, Entry b) { return b.W.CompareTo(a.W); });
      List<RectangleF> rs = new List<RectangleF>(all.Count);
      Squarify(all, r, rs);

      int bw = 1;                       // border between tiles
      // The rs.Count bound covers Squarify returning nothing when the total or the area is zero.
      for (int i = 0; i < all.Count && i < rs.Count; i++) {
        if (tiles.Count >= MaxTiles) return;
        RectangleF q = rs[i];
        Rectangle px = Rectangle.FromLTRB((int)Math.Round(q.Left), (int)Math.Round(q.Top), (int)Math.Round(q.Right), (int)Math.Round(q.Bottom));
        // Rounded edges are clipped to the parent rectangle widened to whole pixels, so rounding
        // cannot push a tile past its container.
        px.Intersect(Rectangle.FromLTRB((int)Math.Floor(r.Left), (int)Math.Floor(r.Top), (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom)));
        if (px.Width < 1 || px.Height < 1) continue;

        Entry e = all[i];
        Tile tile = new Tile { R = px, Kind = e.Kind, Index = e.Index, Parent = parentTile, Weight = e.W, Count = e.Count };
        tiles.Add(tile);
        // Children record this position as Parent and are appended after it, which is what
        // HitTile's backward scan relies on.
        int me = tiles.Count - 1;

        if (e.Kind == KindDirLeaf && depth + 1 < MaxDepth && px.Width >= T.S(34) && px.Height >= T.S(34)) {
          // The title strip is added only on tiles at least T.S(46) tall and T.S(60) wide; smaller
          // containers nest without a header.
          int header = px.Height >= T.S(46) && px.Width >= T.S(60) ? T.S(18) : 0;
          int g = T.S(2);
          // Insets by g on every side and drops below the header. The extra bw on the right and
          // bottom matches the 1 px Render trims from each tile to leave a gap.
          RectangleF inner = new RectangleF(px.X + g, px.Y + g + header, px.Width - g * 2 - bw, px.Height - g * 2 - header - bw);
          if (inner.Width >= 6 && inner.Height >= 6) {
            // Skip a single dominant subfolder instead of nesting one box inside another.
            int d = e.Index; string label = tree.DName[d];
            // Up to six times, steps into a child holding at least 99% of the current folder's
            // bytes. A 10 GB "Data" whose only real content is a 9.95 GB "Projects" becomes one
            // box labelled "Data › Projects".
            for (int k = 0; k < 6; k++) {
              int best = -1;
              for (int c = tree.DFirstChild[d]; c < tree.DFirstChild[d] + tree.DChildCount[d]; c++)
                if (tree.DirAlive(c) && tree.DSize[c] >= tree.DSize[d] * 0.99) { best = c; break; }
              if (best < 0) break;
              d = best; label += " › " + tree.DName[d];
            }
            // Index moves to the deepest folder in the collapsed chain, so clicks, tips and the
            // children refer to it; Weight keeps the outer folder's bytes.
            tile.Kind = KindContainer; tile.Header = header; tile.Index = d; tile.Label = label;
            LayoutDir(d, inner, depth + 1, me);
          }
        }
      }
    }

    /// <summary>
    /// Cuts r into one rectangle per item, in item order, with areas proportional to W. It builds
    /// rows along the shorter side and adds items to a row while its worst aspect ratio does not
    /// get worse. Items that get no room receive RectangleF.Empty, so output stays index-aligned
    /// with items.
    /// </summary>
    static void Squarify(List<Entry> items, RectangleF r, List<RectangleF> output) {
      double sum = 0;
      foreach (Entry e in items) sum += e.W;
      double totalArea = (double)r.Width * r.Height;
      if (sum <= 0 || totalArea <= 0) return;
      double k = totalArea / sum;                              // bytes -> pixel area

      double x = r.X, y = r.Y, w = r.Width, h = r.Height;
      int n = items.Count, i = 0;
      while (i < n) {
        double side = Math.Min(w, h);
        // Once the remaining strip is thinner than 0.01, every item left gets an empty rectangle
        // and the method stops.
        if (side <= 0.01) {                                    // the rest get no room
          for (; i < n; i++) output.Add(RectangleF.Empty);
          return;
        }
        int end = i; double rowSum = 0, worstSoFar = double.MaxValue;
        double first = items[i].W * k;
        for (int j = i; j < n; j++) {
          // The tiny floor keeps the ratio from dividing by zero on zero-byte items.
          double a = Math.Max(1e-9, items[j].W * k);
          double tot = rowSum + a;
          // In a row of total area tot along side, the largest (first) and smallest (current)
          // items give the extreme ratios. With side 10: item 50 alone scores 2, and adding item
          // 30 scores 2.13, so the row stays [50].
          double worst = Math.Max(side * side * first / (tot * tot), tot * tot / (side * side * a));
          // The first item of a row is always taken, so each pass makes progress.
          if (j > i && worst > worstSoFar) break;
          worstSoFar = worst; rowSum = tot;
          end = j + 1;
        }
        // When the free area is wider than tall, the row becomes a column of width rw on the left,
        // and the rest shifts right.
        if (w >= h) {                                          // row along the short side
          double rw = rowSum / h;
          double yy = y;
          for (int j = i; j < end; j++) {
            double ah = items[j].W * k / rw;
            output.Add(new RectangleF((float)x, (float)yy, (float)rw, (float)ah));
            yy += ah;
          }
          x += rw; w -= rw;
        } else {
          // Otherwise the row becomes a strip of height rh across the top, and the rest moves
          // down.
          double rh = rowSum / w;
          double xx = x;
          for (int j = i; j < end; j++) {
            double aw = items[j].W * k / rh;
            output.Add(new RectangleF((float)xx, (float)y, (float)aw, (float)rh));
            xx += aw;
          }
          y += rh; h -= rh;
        }
        i = end;
      }
    }

    // ---------- rendering ----------

    SolidBrush Brush(Color c) {
      SolidBrush b;
      if (!brushes.TryGetValue(c.ToArgb(), out b)) { b = new SolidBrush(c); brushes[c.ToArgb()] = b; }
      return b;
    }

    /// <summary>
    /// Containers get a neutral fill, folders are tinted by their dominant category, small-files
    /// tiles are washed out, and anything else is grey.
    /// </summary>
    Color FillOf(Tile t) {
      switch (t.Kind) {
        case KindContainer: return Palette.Blend(Palette.Track, Palette.Border, 0.35);
        case KindDirLeaf: return Palette.Blend(Cat.Colors[tree.DDomCat[t.Index]], Color.White, 0.22);
        case KindFile: {
          Color c = Cat.Colors[tree.FCat[t.Index]];
          // Neighbouring same-type files stay readable as separate shapes.
          string nm = tree.FName[t.Index]; int dot = nm.LastIndexOf('.'), h = 0;
          // Hashes the lower-cased extension, so every file with the same extension gets the same
          // shade.
          if (dot >= 0) for (int i = dot + 1; i < nm.Length; i++) h = h * 31 + char.ToLowerInvariant(nm[i]);
          // The double modulo maps a hash that overflowed to a negative number into -2..2 as well.
          // -2 darkens the colour by 16%, and +2 lightens it by 20%.
          int f = (((h % 5) + 5) % 5) - 2;
          return f < 0 ? Palette.Blend(c, Color.Black, -f * 0.08) : Palette.Blend(c, Color.White, f * 0.10);
        }
        case KindSmall: return Palette.Blend(Cat.Colors[tree.SmallCategory(t.Index)], Color.White, 0.5);
        default: return Palette.GreySoft;
      }
    }

    /// <summary>
    /// Weighted luma below 150 counts as dark, which makes Render use white text on that fill.
    /// </summary>
    static bool Dark(Color c) { return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 150; }

    void Render(Size size) {
      if (cache != null) { cache.Dispose(); cache = null; }
      // The old bitmap is disposed first. The layout is rebuilt at exactly the bitmap size,
      // because tile rectangles are in its pixel space.
      cache = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppRgb);
      Build(size);
      using (Graphics g = Graphics.FromImage(cache)) {
        // Each tile is drawn 1 px short on the right and bottom, so this colour shows through as
        // the border.
        g.Clear(Palette.Border);                            // the gaps between tiles
        g.SmoothingMode = SmoothingMode.None;               // rectangles don't need smoothing
        int nameH = Ui.Measure("Ag", T.SmallBold).Height, bodyH = Ui.Measure("Ag", T.Small).Height;
        foreach (Tile t in tiles) {
          Rectangle r = new Rectangle(t.R.X, t.R.Y, Math.Max(1, t.R.Width - 1), Math.Max(1, t.R.Height - 1));
          Color fill = FillOf(t);
          if (t.Kind == KindHidden) {
            using (HatchBrush hb = new HatchBrush(HatchStyle.WideUpwardDiagonal, Palette.Border, Palette.GreySoft))
              g.FillRectangle(hb, r);
          } else {
            g.FillRectangle(Brush(fill), r);
          }
          if (t.Kind == KindContainer) {
            if (t.Header > 0) {
              string head = (t.Label ?? tree.DName[t.Index]) + "  " + Fmt.Bytes(t.Weight);
              Ui.TextFit(g, head, T.SmallBold, Palette.Text, r.X + T.S(5), r.Y + T.S(2) + Math.Max(0, (t.Header - nameH) / 2), r.Width - T.S(9));
            }
            // Containers draw only their header; their children are painted over the body later in
            // the list.
            continue;
          }
          // Tiles too narrow or too short for a name line get no text.
          if (r.Width < T.S(56) || r.Height < nameH + T.S(8)) continue;
          Color ink = t.Kind == KindHidden ? Palette.Muted : (Dark(fill) ? Color.White : Palette.Text);
          string name = TileName(t);
          int tx = r.X + T.S(5), ty = r.Y + T.S(4), tw = r.Width - T.S(9);
          Ui.TextFit(g, name, T.SmallBold, ink, tx, ty, tw);
          // The size line is added only when there is room for two text lines.
          if (r.Height >= nameH + bodyH + T.S(10))
            Ui.TextFit(g, Fmt.Bytes(t.Weight), T.Small, Palette.Blend(ink, fill, 0.18), tx, ty + nameH, tw);
        }
      }
      dirty = false;
    }

    string TileName(Tile t) {
      switch (t.Kind) {
        case KindContainer: return t.Label ?? tree.DName[t.Index];
        case KindDirLeaf: return tree.DName[t.Index];
        case KindFile: return tree.FName[t.Index];
        case KindSmall: return t.Count > 0 ? Fmt.Plural(t.Count, "small file", "small files") : "Small files";
        default: return "Other used space";
      }
    }

    /// <summary>
    /// Draws in order: the empty-scan message or the crumbs, then the cached map (re-rendered when
    /// dirty or its size differs), the legend, and the hover outline with its tip.
    /// </summary>
    protected override void PaintContent(Graphics g) {
      if (tree == null) {
        Ui.TextFit(g, "Scan a drive or folder to see its map.", T.Body, Palette.Muted, Pad, Pad + TitleHeight, Width - Pad * 2);
        return;
      }
      PaintCrumbs(g);

      Rectangle map = MapRect;
      if (dirty || cache == null || cache.Width != map.Width || cache.Height != map.Height) Render(map.Size);
      GraphicsState state = g.Save();
      // Nearest-neighbour sampling, half-pixel offset and SourceCopy blit the bitmap one-to-one
      // with no blurring. The saved state is restored afterwards.
      g.InterpolationMode = InterpolationMode.NearestNeighbor;
      g.PixelOffsetMode = PixelOffsetMode.Half;
      g.CompositingMode = CompositingMode.SourceCopy;
      g.DrawImage(cache, map, new Rectangle(0, 0, cache.Width, cache.Height), GraphicsUnit.Pixel);
      g.Restore(state);
      if (tiles.Count == 0)
        Ui.TextCentered(g, "This folder is empty.", T.Body, Palette.Muted, map.Left, map.Top + map.Height / 2 - T.S(10), map.Width);

      // A one-shot fraction turned into a point: (0.5, 0.5) on a 600×300 map at (20, 80) hovers
      // (320, 230). It is then cleared.
      if (PreviewHover != null) { mouse = new Point(map.X + (int)(map.Width * PreviewHover.Value.X), map.Y + (int)(map.Height * PreviewHover.Value.Y)); hover = HitTile(mouse); PreviewHover = null; }
      PaintLegend(g, new Rectangle(Pad, map.Bottom + T.S(12), Width - Pad * 2, LegendHeight(Width - Pad * 2)));

      // The range check guards against an index left from before the tiles were rebuilt.
      if (hover >= 0 && hover < tiles.Count) {
        Tile t = tiles[hover];
        // Moves the tile from bitmap space back to control coordinates.
        Rectangle r = new Rectangle(map.X + t.R.X, map.Y + t.R.Y, Math.Max(2, t.R.Width - 1), Math.Max(2, t.R.Height - 1));
        g.SmoothingMode = SmoothingMode.None;
        // The inset pen keeps the thick outline inside the tile.
        using (Pen p = new Pen(Palette.Text, Math.Max(2f, T.F(2)))) { p.Alignment = PenAlignment.Inset; g.DrawRectangle(p, r); }
        Ui.Smooth(g);
        PaintTip(g, t, map);
      }
    }

    void PaintCrumbs(Graphics g) {
      crumbs.Clear();
      int y = Pad + TitleHeight - T.S(2), h = CrumbHeight;
      List<int> path = new List<int>();
      // Walks parents up to the root (0), and the reverse puts the root first.
      for (int d = view; ; d = tree.DParent[d]) { path.Add(d); if (d == 0) break; }
      path.Reverse();

      string status = Fmt.Bytes(tree.DSize[view]) + " · " + Fmt.N(tree.DFiles[view], 0) + " files";
      if (view > 0 && tree.TotalSize > 0) status += " · " + Fmt.Percent((double)tree.DSize[view] / tree.TotalSize, 0) + " of scan";
      Size stw = Ui.Measure(status, T.Small);
      // Crumbs must end before the right-aligned status text.
      int limit = Width - Pad - stw.Width - T.S(16);

      // Collapse the middle of a deep path rather than truncating.
      int sep = Ui.Measure("›", T.Body).Width + T.S(12);
      Func<int, string> label = delegate(int d) { return d == 0 ? tree.RootPath : tree.DName[d]; };
      Func<int, Font> font = delegate(int d) { return d == view ? T.BodyBold : T.Body; };
      List<int> shown = new List<int>(path);
      // Each label counts at most T.S(220) plus a separator.
      int total = 0; foreach (int d in shown) total += Math.Min(Ui.Measure(label(d), font(d)).Width, T.S(220)) + sep;
      bool elided = false;
      // Drops the second crumb until the row fits, always keeping the root and at least one more.
      // An ellipsis is charged once, for the first removal only.
      while (total > limit - Pad && shown.Count > 2) {
        int d = shown[1]; total -= Math.Min(Ui.Measure(label(d), font(d)).Width, T.S(220)) + sep;
        shown.RemoveAt(1);
        if (!elided) { elided = true; total += Ui.Measure("…", T.Body).Width + sep; }
      }

      int x = Pad;
      int textY = y + (h - Ui.Measure("Ag", T.Body).Height) / 2;
      for (int i = 0; i < shown.Count; i++) {
        int d = shown[i];
        if (i == 1) { if (elided) { Ui.TextAt(g, "…", T.Body, Palette.Faint, x, textY); x += Ui.Measure("…", T.Body).Width + T.S(6); Ui.TextAt(g, "›", T.Body, Palette.Faint, x, textY); x += sep - T.S(6); } }
        string s = label(d); Font f = font(d);
        // The crumb width is clamped to at most T.S(220) and the space left before limit, but
        // never below T.S(40).
        int cw = Math.Min(Ui.Measure(s, f).Width, Math.Max(T.S(40), Math.Min(T.S(220), limit - x)));
        bool current = d == view;
        Color c = current ? Palette.Text : Palette.Indigo;
        Ui.TextFit(g, s, f, c, x, textY, cw);
        Rectangle hit = new Rectangle(x - T.S(3), y, cw + T.S(6), h);
        // The current folder is drawn in text colour and is not clickable.
        if (!current) {
          crumbs.Add(new KeyValuePair<Rectangle, int>(hit, d));
          if (crumbHover == d) using (Pen p = new Pen(Palette.Indigo)) g.DrawLine(p, x, textY + Ui.Measure("Ag", f).Height - T.S(2), x + cw, textY + Ui.Measure("Ag", f).Height - T.S(2));
        }
        x += cw + T.S(6);
        if (i < shown.Count - 1) { Ui.TextAt(g, "›", T.Body, Palette.Faint, x, textY); x += sep - T.S(6); }
      }
      Ui.TextAt(g, status, T.Small, Palette.Muted, Width - Pad - stw.Width, y + (h - stw.Height) / 2);
    }

    /// <summary>
    /// Uses the same wrapping rule and cell widths as LegendHeight.
    /// </summary>
    void PaintLegend(Graphics g, Rectangle r) {
      int lineH = Ui.Measure("Ag", T.Small).Height + T.S(6), x = r.X, y = r.Y;
      foreach (int c in LegendCats()) {
        string nm = Cat.Names[c];
        int w = Ui.Measure(nm, T.Small).Width;
        int cell = T.S(18) + w + T.S(16);
        if (x > r.X && x + cell > r.Right) { x = r.X; y += lineH; }
        Ui.Fill(g, Cat.Colors[c], new RectangleF(x, y + T.F(3), T.F(12), T.F(12)), T.F(3));
        Ui.TextAt(g, nm, T.Small, Palette.Muted, x + T.S(18), y);
        x += cell;
      }
    }

    /// <summary>
    /// Builds the text lines for the tile's kind and measures them to size the box. It places the
    /// box below and right of the pointer, flipping to the other side when it would overflow. It
    /// then draws the shadow, box, swatch and text.
    /// </summary>
    void PaintTip(Graphics g, Tile t, Rectangle map) {
      List<KeyValuePair<string, Font>> lines = new List<KeyValuePair<string, Font>>();
      string title = TileName(t), path = null, hint = null;
      switch (t.Kind) {
        case KindContainer: case KindDirLeaf:
          lines.Add(new KeyValuePair<string, Font>(Fmt.Bytes(tree.DSize[t.Index]) + "  ·  on disk ≈ " + Fmt.Bytes(tree.DAlloc[t.Index]), T.Body));
          lines.Add(new KeyValuePair<string, Font>(Fmt.Plural(tree.DFiles[t.Index], "file", "files") + " in " + Fmt.Plural(tree.DDirs[t.Index], "folder", "folders"), T.Small));
          path = tree.DirPath(t.Index);
          // Hovering the folder already on show gives no hint, since clicking it would not
          // navigate.
          hint = t.Index == view ? null : "Click to open · right-click for options";
          break;
        case KindFile: {
          int c = tree.FCat[t.Index];
          lines.Add(new KeyValuePair<string, Font>(Fmt.Bytes(tree.FSize[t.Index]) + "  ·  " + Cat.Names[c], T.Body));
          DateTime modified = TimeOf(tree.FTime[t.Index]);
          if (modified > DateTime.MinValue) lines.Add(new KeyValuePair<string, Font>("Modified " + modified.ToString("d MMM yyyy", CultureInfo.InvariantCulture), T.Small));
          path = tree.DirPath(tree.FDir[t.Index]);
          hint = "Double-click to show in File Explorer · right-click for options";
          break;
        }
        case KindSmall:
          lines.Add(new KeyValuePair<string, Font>(Fmt.Bytes(t.Weight) + " in " + Fmt.Plural(t.Count, "file", "files"), T.Body));
          lines.Add(new KeyValuePair<string, Font>("Too small to show one by one at this zoom. Click to open the folder.", T.Small));
          path = tree.DirPath(t.Index);
          break;
        default:
          lines.Add(new KeyValuePair<string, Font>(Fmt.Bytes(t.Weight), T.Body));
          lines.Add(new KeyValuePair<string, Font>("Used space the scan could not list: protected system folders, restore points, other accounts" +
            (tree.Unreadable > 0 ? " (" + Fmt.Plural(tree.Unreadable, "folder", "folders") + " could not be read)." : "."), T.Small));
          break;
      }

      // The box is as wide as the widest of title, lines and hint, capped at T.S(380) and raised
      // to at least T.S(160).
      int maxW = T.S(380), textW = Math.Min(maxW, Ui.Measure(title, T.BodyBold).Width);
      foreach (KeyValuePair<string, Font> l in lines) textW = Math.Min(maxW, Math.Max(textW, Ui.Measure(l.Key, l.Value).Width));
      if (hint != null) textW = Math.Min(maxW, Math.Max(textW, Ui.Measure(hint, T.Small).Width));
      textW = Math.Max(textW, T.S(160));

      int pad = T.S(10);
      int bodyH = Ui.Measure("Ag", T.BodyBold).Height + T.S(4);
      foreach (KeyValuePair<string, Font> l in lines) bodyH += Ui.WrappedHeight(l.Key, l.Value, textW) + T.S(2);
      // The path is given at most two small-text lines.
      int pathH = path == null ? 0 : Math.Min(Ui.WrappedHeight(path, T.Small, textW), Ui.Measure("Ag", T.Small).Height * 2);
      if (pathH > 0) bodyH += pathH + T.S(4);
      if (hint != null) bodyH += Ui.Measure("Ag", T.Small).Height + T.S(6);
      int w = textW + pad * 2, h = bodyH + pad * 2;

      int lx = mouse.X + T.S(16), ly = mouse.Y + T.S(18);
      if (lx + w > Width - T.S(4)) lx = mouse.X - w - T.S(10);
      if (ly + h > Height - T.S(4)) ly = mouse.Y - h - T.S(10);
      // After any flip, the box is clamped to stay T.S(4) from the top-left edges.
      lx = Math.Max(T.S(4), lx); ly = Math.Max(T.S(4), ly);
      RectangleF box = new RectangleF(lx, ly, w, h);

      // A translucent copy offset down and right serves as the drop shadow.
      using (SolidBrush sh = new SolidBrush(Color.FromArgb(28, 12, 18, 32)))
      using (GraphicsPath gp = Ui.Rounded(new RectangleF(box.X + T.F(2), box.Y + T.F(3), box.Width, box.Height), T.F(8))) g.FillPath(sh, gp);
      Ui.Fill(g, Color.White, box, T.F(8)); Ui.Stroke(g, Palette.Border, 1f, box, T.F(8));

      int x = lx + pad, y = ly + pad;
      // Every kind except Hidden gets a colour swatch before the title.
      if (t.Kind == KindFile || t.Kind == KindDirLeaf || t.Kind == KindContainer || t.Kind == KindSmall) {
        Color c = FillOf(t);
        Ui.Fill(g, c, new RectangleF(x, y + T.F(4), T.F(10), T.F(10)), T.F(2));
        Ui.TextFit(g, title, T.BodyBold, Palette.Text, x + T.S(16), y, textW - T.S(16));
      } else Ui.TextFit(g, title, T.BodyBold, Palette.Text, x, y, textW);
      y += Ui.Measure("Ag", T.BodyBold).Height + T.S(4);
      foreach (KeyValuePair<string, Font> l in lines) {
        int th = Ui.WrappedHeight(l.Key, l.Value, textW);
        // Lines set in the Body font are treated as primary text; ReferenceEquals compares the
        // exact font instances.
        Ui.Wrapped(g, l.Key, l.Value, ReferenceEquals(l.Value, T.Body) ? Palette.Text : Palette.Muted, new Rectangle(x, y, textW, th));
        y += th + T.S(2);
      }
      // Long paths are shortened in the middle by PathEllipsis and cut with an ellipsis at the
      // bottom.
      if (pathH > 0) { y += T.S(2); Ui.Text(g, path, T.Small, Palette.Muted, new Rectangle(x, y, textW, pathH), TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.PathEllipsis); y += pathH + T.S(2); }
      if (hint != null) { y += T.S(4); Ui.TextFit(g, hint, T.Small, Palette.Faint, x, y, textW); }
    }

    public static DateTime TimeOf(long fileTime) {
      // A Windows file time (100 ns ticks since 1601 UTC), converted to local time. Non-positive
      // or out-of-range values return MinValue, which PaintTip treats as no date.
      if (fileTime <= 0) return DateTime.MinValue;
      try { return DateTime.FromFileTimeUtc(fileTime).ToLocalTime(); } catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
    }

    // ---------- interaction ----------

    int HitTile(Point p) {
      // Points outside the map miss. The rest are moved into bitmap space, where tile rectangles
      // live.
      Rectangle map = MapRect;
      if (!map.Contains(p)) return -1;
      Point local = new Point(p.X - map.X, p.Y - map.Y);
      for (int i = tiles.Count - 1; i >= 0; i--) if (tiles[i].R.Contains(local)) return i;      // deepest wins
      return -1;
    }

    /// <summary>
    /// Returns the folder index of the crumb under p, or -1.
    /// </summary>
    int HitCrumb(Point p) { foreach (KeyValuePair<Rectangle, int> c in crumbs) if (c.Key.Contains(p)) return c.Value; return -1; }

    int ZoomTarget(int tileIndex) {
      if (tileIndex < 0) return -1;
      Tile t = tiles[tileIndex];
      // Folder tiles target their own folder, while files and small-files tiles target their
      // enclosing container. A top-level file or small tile (Parent -1) and Hidden have no target.
      int dir = t.Kind == KindContainer || t.Kind == KindDirLeaf ? t.Index : (t.Kind == KindFile || t.Kind == KindSmall ? (t.Parent >= 0 ? tiles[t.Parent].Index : -1) : -1);
      // A target equal to the current view counts as none, so no hand cursor appears.
      return dir != view ? dir : -1;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e); mouse = e.Location;
      int h = HitTile(e.Location), c = HitCrumb(e.Location);
      // Repaints on every move over a tile so the tip follows the pointer, not just when the
      // hovered item changes.
      bool changed = h != hover || c != crumbHover || h >= 0;
      hover = h; crumbHover = c;
      Cursor = c >= 0 || ZoomTarget(h) >= 0 ? Cursors.Hand : Cursors.Default;
      if (changed) Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) {
      base.OnMouseLeave(e);
      if (hover >= 0 || crumbHover >= 0) { hover = -1; crumbHover = -1; Invalidate(); }
    }

    protected override void OnMouseClick(MouseEventArgs e) {
      base.OnMouseClick(e);
      if (tree == null) return;
      if (e.Button == MouseButtons.Left) {
        // Crumbs are tested before tiles.
        int c = HitCrumb(e.Location); if (c >= 0) { ShowDir(c); return; }
        int target = ZoomTarget(HitTile(e.Location));
        if (target >= 0) ShowDir(target);
      } else if (e.Button == MouseButtons.Right) {
        // Files pass their file index. Folder and small-files tiles pass a folder index, and
        // Hidden gets no menu.
        int h = HitTile(e.Location); if (h < 0 || ItemMenu == null) return;
        Tile t = tiles[h];
        if (t.Kind == KindFile) ItemMenu(true, t.Index, PointToScreen(e.Location));
        else if (t.Kind == KindDirLeaf || t.Kind == KindContainer || t.Kind == KindSmall) ItemMenu(false, t.Index, PointToScreen(e.Location));
      }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e) {
      base.OnMouseDoubleClick(e);
      int h = HitTile(e.Location);
      // Only file tiles react to double-click.
      if (h >= 0 && tiles[h].Kind == KindFile && FileDoubleClick != null) FileDoubleClick(tiles[h].Index);
    }

    protected override void Dispose(bool disposing) {
      // Releases the cached bitmap and every cached brush, and empties the brush cache.
      if (disposing) {
        if (cache != null) cache.Dispose();
        foreach (SolidBrush b in brushes.Values) b.Dispose();
        brushes.Clear();
      }
      base.Dispose(disposing);
    }
  }
}
