using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PdfTextEditor.Fonts;
using PdfTextEditor.Pdf;
using Shapes = System.Windows.Shapes;

namespace PdfTextEditor;

/// <summary>
/// 페이지 보기 위에서 각 도구가 하는 일. 화면 좌표는 ToPage 로 PDF 좌표(y 위쪽)가 되고,
/// 모든 변경은 ChangeAsync 를 지난다.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>A drag shorter than this many pixels counts as a click.</summary>
    private const double ClickSlop = 4;

    private Tool _tool = Tool.Edit;
    private PageAnalysis? _analysis;
    private List<ImageInfo> _images = new();
    private ImageInfo? _selectedImage;
    private int _resizeCorner = -1;
    private Point? _dragStart;
    private Shapes.Shape? _preview;
    private Shapes.Polyline? _penLine;
    private readonly List<(double x, double y)> _penPoints = new();
    private TextBox? _editor;

    private static readonly Brush Faint = new SolidColorBrush(Color.FromArgb(0x70, 0x1E, 0x64, 0xDC));
    private static readonly Brush HitFill = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xD6, 0x00));

    private void HookPageView()
    {
        _overlay.MouseLeftButtonDown += OnPageDown;
        _overlay.MouseMove += OnPageMove;
        _overlay.MouseLeftButtonUp += async (_, e) => await OnPageUpAsync(e);
        PreviewKeyDown += async (_, e) => await OnKeyAsync(e);
    }

    /// <summary>Outlines what the current tool works on (text runs, images) and the search hits.</summary>
    private async Task RefreshMarksAsync()
    {
        _overlay.Children.Clear();
        _editor = null;
        _analysis = null;
        _images = new List<ImageInfo>();
        if (_doc == null || _geom == null || _overlay.Width <= 0) return;
        byte[] doc = _doc;
        int page = _page;
        try
        {
            if (_tool is Tool.Edit or Tool.Delete)
            {
                PageAnalysis a = await Task.Run(() => _engine.Analyze(doc, page));
                if (doc != _doc || page != _page) return;
                _analysis = a;
                foreach (TextRun run in a.Runs) Mark(ViewRect(run.Left, run.Bottom, run.Right, run.Top), Faint);
            }
            else if (_tool == Tool.ImageEdit)
            {
                List<ImageInfo> images = await Task.Run(() => PdfImages.List(doc, page));
                if (doc != _doc || page != _page) return;
                _images = images;
                _selectedImage = _selectedImage == null ? null : images.FirstOrDefault(i => i.Index == _selectedImage.Index);
                foreach (ImageInfo img in images)
                    Mark(ViewRect(img.Left, img.Bottom, img.Right, img.Top), img == _selectedImage ? Brushes.OrangeRed : Faint);
                if (_selectedImage != null)
                    foreach (Point c in Corners(_selectedImage)) Mark(new Rect(c.X - 4, c.Y - 4, 8, 8), Brushes.OrangeRed, Brushes.White);
            }
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        foreach (SearchHit hit in _hits.Where(h => h.Page == _page))
            Mark(ViewRect(hit.Left, hit.Bottom, hit.Right, hit.Top), Brushes.Orange, HitFill);
    }

    /// <summary>The selected image's corners in the view: bottom-left, bottom-right, top-right, top-left.</summary>
    private Point[] Corners(ImageInfo i)
        => new[] { ToView(i.Left, i.Bottom), ToView(i.Right, i.Bottom), ToView(i.Right, i.Top), ToView(i.Left, i.Top) };

    private void OnPageDown(object sender, MouseButtonEventArgs e)
    {
        if (_editor != null) { _overlay.Children.Remove(_editor); _editor = null; return; }
        if (_doc == null || _geom == null || _busy) return;
        Point p = e.GetPosition(_overlay);
        _dragStart = p;
        _overlay.CaptureMouse();
        _resizeCorner = _tool == Tool.ImageEdit && _selectedImage != null
            ? Array.FindIndex(Corners(_selectedImage), c => Math.Abs(c.X - p.X) <= 8 && Math.Abs(c.Y - p.Y) <= 8) : -1;
        if (_tool == Tool.Pen)
        {
            _penPoints.Clear();
            _penPoints.Add(ToPage(p));
            _penLine = new Shapes.Polyline { Stroke = Brush(ChosenColor), StrokeThickness = Math.Max(1, LineWidth * _overlay.Width / ViewWidthPt), IsHitTestVisible = false };
            _penLine.Points.Add(p);
            _overlay.Children.Add(_penLine);
        }
    }

    private double ViewWidthPt => _geom!.Rotation is 90 or 270 ? _geom.BoxHeight : _geom.BoxWidth;

    private static SolidColorBrush Brush(Rgb c) => new(Color.FromRgb((byte)c.R, (byte)c.G, (byte)c.B));

    private void OnPageMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not Point start) return;
        Point p = e.GetPosition(_overlay);
        if (_tool == Tool.Pen)
        {
            _penPoints.Add(ToPage(p));
            _penLine?.Points.Add(p);
            return;
        }
        bool shaped = _tool is Tool.Rect or Tool.Ellipse or Tool.Line or Tool.Arrow or Tool.Image or Tool.Table or Tool.Chart
            or Tool.Highlight or Tool.Underline or Tool.Strike or Tool.Link || _resizeCorner >= 0;
        if (!shaped) return;
        if (_preview != null) _overlay.Children.Remove(_preview);
        if (_tool is Tool.Line or Tool.Arrow)
            _preview = new Shapes.Line { X1 = start.X, Y1 = start.Y, X2 = p.X, Y2 = p.Y };
        else
        {
            Point from = start;
            if (_resizeCorner >= 0) from = Corners(_selectedImage!)[(_resizeCorner + 2) % 4];
            var r = new Rect(from, p);
            _preview = _tool == Tool.Ellipse ? new Shapes.Ellipse() : new Shapes.Rectangle();
            _preview.Width = r.Width;
            _preview.Height = r.Height;
            Canvas.SetLeft(_preview, r.X);
            Canvas.SetTop(_preview, r.Y);
        }
        _preview.Stroke = Brush(ChosenColor);
        _preview.StrokeThickness = 1;
        _preview.StrokeDashArray = new DoubleCollection { 4, 2 };
        _preview.IsHitTestVisible = false;
        _overlay.Children.Add(_preview);
    }

    private async Task OnPageUpAsync(MouseButtonEventArgs e)
    {
        if (_dragStart is not Point start) return;
        _dragStart = null;
        _overlay.ReleaseMouseCapture();
        if (_preview != null) { _overlay.Children.Remove(_preview); _preview = null; }
        Point end = e.GetPosition(_overlay);
        bool click = Math.Abs(end.X - start.X) < ClickSlop && Math.Abs(end.Y - start.Y) < ClickSlop;
        var a = ToPage(start);
        var b = ToPage(end);
        try { await ActAsync(click, a, b); }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            if (_penLine != null) { _overlay.Children.Remove(_penLine); _penLine = null; }
        }
    }

    /// <summary>What the current tool does with a click at a, or a drag from a to b (page points).</summary>
    private async Task ActAsync(bool click, (double X, double Y) a, (double X, double Y) b)
    {
        int page = _page;
        Rgb color = ChosenColor;
        double width = LineWidth, opacity = Opacity01, size = TextSize;
        bool fill = _fill.IsChecked == true;
        double left = Math.Min(a.X, b.X), right = Math.Max(a.X, b.X), bottom = Math.Min(a.Y, b.Y), top = Math.Max(a.Y, b.Y);
        switch (_tool)
        {
            case Tool.Edit when click:
                if (RunAt(a) is TextRun edited) OpenEditor(edited);
                break;
            case Tool.Delete when click:
                if (RunAt(a) is TextRun run && _analysis is PageAnalysis analysis)
                    await ChangeAsync(d => _engine.DeleteTextAsync(d, page, analysis.ShowCount, run.Indices));
                break;
            case Tool.TextBox when click:
                string[]? text = InputDialog.Prompt(this, Loc.T("tool.textbox").Replace('\n', ' '), null, new Field("텍스트", "", FieldKind.MultiLine));
                if (text == null || text[0].Trim().Length == 0) return;
                await ChangeAsync(async d =>
                {
                    FontChoice font = await ResolveChosenAsync(text[0]);
                    return await Task.Run(() => PdfOps.AddText(d, page, a.X, a.Y, text[0], font, size, color, opacity));
                });
                break;
            case Tool.Image:
                var pick = new OpenFileDialog { Filter = "이미지 (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
                if (pick.ShowDialog(this) != true) return;
                byte[] image = await File.ReadAllBytesAsync(pick.FileName);
                if (click)
                {
                    // The image's pixel size taken as points, scaled down to fit the page; its
                    // top-left corner at the click.
                    BitmapFrame frame = BitmapFrame.Create(new MemoryStream(image), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    double w = frame.PixelWidth, h = frame.PixelHeight;
                    double s = Math.Min(1, Math.Min(_geom!.BoxWidth / w, _geom.BoxHeight / h));
                    await ChangeAsync(d => PdfOps.AddImage(d, page, image, a.X, a.Y - h * s, w * s, h * s));
                }
                else await ChangeAsync(d => PdfOps.AddImage(d, page, image, left, bottom, right - left, top - bottom));
                break;
            case Tool.ImageEdit:
                if (_resizeCorner >= 0 && !click && _selectedImage is ImageInfo sel)
                {
                    // The corner opposite the dragged one stays where it is.
                    var fixedCorner = new[] { (sel.Left, sel.Bottom), (sel.Right, sel.Bottom), (sel.Right, sel.Top), (sel.Left, sel.Top) }[(_resizeCorner + 2) % 4];
                    double l = Math.Min(fixedCorner.Item1, b.X), r = Math.Max(fixedCorner.Item1, b.X);
                    double bo = Math.Min(fixedCorner.Item2, b.Y), tp = Math.Max(fixedCorner.Item2, b.Y);
                    if (r - l < 2 || tp - bo < 2) return;
                    await ChangeAsync(d => PdfImages.Replace(d, page, sel, l, bo, r - l, tp - bo));
                }
                else if (click)
                {
                    _selectedImage = _images.LastOrDefault(i => a.X >= i.Left && a.X <= i.Right && a.Y >= i.Bottom && a.Y <= i.Top);
                    await RefreshMarksAsync();
                }
                break;
            case Tool.Table when !click:
                string[]? t = InputDialog.Prompt(this, Loc.T("tool.table"), "셀 내용은 한 줄에 하나씩, 행 순서대로 입력합니다.",
                    new Field("열 수", "3"), new Field("셀 내용", "", FieldKind.MultiLine));
                if (t == null) return;
                if (!int.TryParse(t[0], out int cols) || cols < 1) { Say("열 수를 1 이상의 숫자로 입력하세요."); return; }
                string[] cells = t[1].Replace("\r", "").Split('\n');
                if (cells.All(c => c.Trim().Length == 0)) { Say("셀 내용을 입력하세요."); return; }
                int rows = Math.Max(1, (cells.Length + cols - 1) / cols);
                await ChangeAsync(async d =>
                {
                    FontChoice font = await ResolveChosenAsync(string.Concat(cells));
                    return await Task.Run(() => PdfOps.AddTable(d, page, left, top, cols, cells, font, size, color,
                        (right - left) / cols, (top - bottom) / rows, width));
                });
                break;
            case Tool.Chart when !click:
                string[]? c = InputDialog.Prompt(this, Loc.T("tool.chart"), "값과 이름표는 쉼표로 나눕니다.",
                    new Field("값 (예: 3, 5, 2)"), new Field("이름표 (예: 1월, 2월, 3월)"));
                if (c == null) return;
                var values = new List<double>();
                foreach (string part in c[0].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) { Say($"숫자가 아닌 값이 있습니다: {part}"); return; }
                    values.Add(v);
                }
                if (values.Count == 0) { Say("값을 하나 이상 입력하세요."); return; }
                string[] labels = c[1].Split(',', StringSplitOptions.TrimEntries);
                await ChangeAsync(async d =>
                {
                    FontChoice font = await ResolveChosenAsync(string.Concat(labels) + "0123456789.");
                    return await Task.Run(() => PdfOps.AddBarChart(d, page, left, bottom, right - left, top - bottom,
                        values.ToArray(), labels, font, color, new Rgb(0, 0, 0)));
                });
                break;
            case Tool.Rect or Tool.Ellipse or Tool.Line or Tool.Arrow when !click:
                ShapeKind kind = _tool switch { Tool.Rect => ShapeKind.Rect, Tool.Ellipse => ShapeKind.Ellipse, Tool.Line => ShapeKind.Line, _ => ShapeKind.Arrow };
                await ChangeAsync(d => PdfOps.AddShape(d, page, kind, a.X, a.Y, b.X, b.Y, color, width, opacity, fill));
                break;
            case Tool.Pen:
                var points = _penPoints.ToList();
                if (points.Count < 2 || click) return;
                await ChangeAsync(d => PdfOps.AddInk(d, page, points, color, width, opacity));
                break;
            case Tool.Highlight or Tool.Underline or Tool.Strike when !click:
                MarkKind mark = _tool switch { Tool.Highlight => MarkKind.Highlight, Tool.Underline => MarkKind.Underline, _ => MarkKind.Strike };
                await ChangeAsync(d => PdfOps.AddMarkup(d, page, mark, a.X, a.Y, b.X, b.Y, color, opacity));
                break;
            case Tool.Note when click:
                string[]? note = InputDialog.Prompt(this, Loc.T("tool.note"), null, new Field("메모", "", FieldKind.MultiLine));
                if (note == null || note[0].Trim().Length == 0) return;
                await ChangeAsync(d => PdfOps.AddNote(d, page, a.X, a.Y, note[0]));
                break;
            case Tool.Link when !click:
                string[]? target = InputDialog.Prompt(this, Loc.T("tool.link"), null, new Field("페이지 번호 또는 웹 주소"));
                if (target == null || target[0].Trim().Length == 0) return;
                await ChangeAsync(d => PdfOps.AddLink(d, page, a.X, a.Y, b.X, b.Y, target[0]));
                break;
        }
    }

    /// <summary>The text run whose box holds the page point, if any.</summary>
    private TextRun? RunAt((double X, double Y) p)
        => _analysis?.Runs.FirstOrDefault(r => p.X >= r.Left && p.X <= r.Right && p.Y >= r.Bottom && p.Y <= r.Top);

    /// <summary>A text box over the run; Enter rewrites the run's text, Esc closes it unchanged.</summary>
    private void OpenEditor(TextRun run)
    {
        Rect r = ViewRect(run.Left, run.Bottom, run.Right, run.Top);
        PageAnalysis analysis = _analysis!;
        int page = _page;
        var box = new TextBox
        {
            Text = run.Text, MinWidth = Math.Max(60, r.Width), Height = Math.Max(18, r.Height + 6),
            FontSize = Math.Max(9, r.Height * 0.7), Padding = new Thickness(0), BorderBrush = Brushes.OrangeRed
        };
        Canvas.SetLeft(box, r.X);
        Canvas.SetTop(box, r.Y - 3);
        _overlay.Children.Add(box);
        _editor = box;
        box.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                _overlay.Children.Remove(box);
                _editor = null;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                string text = box.Text, family = ChosenFamily;
                bool bold = _bold.IsChecked == true, italic = _italic.IsChecked == true;
                _overlay.Children.Remove(box);
                _editor = null;
                string message = "";
                await ChangeAsync(async d =>
                {
                    var (result, msg) = await _engine.EditTextAsync(d, page, analysis.ShowCount, run, text, family, bold, italic, _resolver,
                        s => Dispatcher.Invoke(() => _status.Text = s));
                    message = msg;
                    return result;
                }, () => message);
                AppSettings.AddRecentFont(family);
            }
        };
        box.Focus();
        box.SelectAll();
    }

    private async Task OnKeyAsync(KeyEventArgs e)
    {
        if (e.Key != Key.Delete || _tool != Tool.ImageEdit || _selectedImage is not ImageInfo sel || Keyboard.FocusedElement is TextBox) return;
        e.Handled = true;
        int page = _page;
        _selectedImage = null;
        await ChangeAsync(d => PdfImages.Delete(d, page, sel));
    }
}
