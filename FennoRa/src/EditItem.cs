using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FennoRa;

/// <summary>One element on an <see cref="EditCanvas"/>: its content in a box that the user moves by dragging it,
/// sizes by the square handle at the bottom right and turns about its centre by the round handle at the top.
/// A double click on a text item edits its words. Geometry is in the canvas's logical units.</summary>
internal sealed class EditItem : Grid
{
    private enum Drag { None, Move, Size, Turn }

    private readonly UIElement content;
    private readonly double handle;
    private readonly Rectangle frame, sizer;
    private readonly Ellipse turner;
    private readonly RotateTransform turn = new();
    private bool picked;
    // What the current press started, and where the pointer and the box were when it began.
    private Drag drag;
    private Point from;
    private (double X, double Y, double W, double H) start;

    internal EditCanvas? Owner;
    internal int Z;

    /// <summary>"region", "slot", "text" or "image".</summary>
    public string Kind { get; }

    /// <summary>The region's name, the text's words or the image's path.</summary>
    public string Label { get; set; } = "";

    public double X { get; private set; }
    public double Y { get; private set; }
    public double W { get; private set; }
    public double H { get; private set; }
    /// <summary>Turn in degrees, clockwise about the centre.</summary>
    public double Rot { get; private set; }

    /// <summary>Shows the dashed frame even when the item is not picked.</summary>
    public bool ShowFrame
    {
        get => showFrame;
        set { showFrame = value; Mark(picked); }
    }
    private bool showFrame = true;

    public EditItem(string kind, UIElement content, double handleSize)
    {
        Kind = kind;
        this.content = content;
        handle = handleSize;
        // A transparent fill makes the whole box take presses, whatever its content draws.
        Background = Brushes.Transparent;
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = turn;
        frame = new Rectangle { Stroke = Ui.Accent, StrokeThickness = handleSize / 6, StrokeDashArray = { 4, 2 }, IsHitTestVisible = false };
        sizer = new Rectangle { Fill = Ui.Accent, Width = handleSize, Height = handleSize, Cursor = Cursors.SizeNWSE,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        turner = new Ellipse { Fill = Ui.Accent, Width = handleSize, Height = handleSize, Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        Children.Add(content);
        Children.Add(frame);
        Children.Add(sizer);
        Children.Add(turner);
        Mark(false);
    }

    /// <summary>Places the item; unlike a drag it does not raise <see cref="EditCanvas.ItemChanged"/>.</summary>
    public void SetGeom(double x, double y, double w, double h, double rot)
    {
        (X, Y, W, H, Rot) = (x, y, w, h, rot);
        Canvas.SetLeft(this, x);
        Canvas.SetTop(this, y);
        (Width, Height) = (Math.Max(0, w), Math.Max(0, h));
        turn.Angle = rot;
    }

    internal void Mark(bool on)
    {
        picked = on;
        frame.Visibility = on || showFrame ? Visibility.Visible : Visibility.Collapsed;
        sizer.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Screen regions are never turned on the booth, so they get no turn handle.
        turner.Visibility = on && Kind != "region" ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Owner is null) return;
        e.Handled = true;
        Owner.Select(this);
        if (e.ClickCount == 2 && Kind == "text") { EditText(); return; }
        drag = e.OriginalSource == sizer ? Drag.Size : e.OriginalSource == turner ? Drag.Turn : Drag.Move;
        from = e.GetPosition(Owner.Canvas);
        start = (X, Y, W, H);
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (drag == Drag.None || Owner is null) return;
        var p = e.GetPosition(Owner.Canvas);
        double dx = p.X - from.X, dy = p.Y - from.Y;
        if (drag == Drag.Move) SetGeom(start.X + dx, start.Y + dy, W, H, Rot);
        else if (drag == Drag.Size)
        {
            // The pull is measured along the item's own turned sides, so the corner follows the pointer on a turned
            // item too; the box never gets smaller than two handles.
            double a = Rot * Math.PI / 180;
            double along = dx * Math.Cos(a) + dy * Math.Sin(a), across = dy * Math.Cos(a) - dx * Math.Sin(a);
            SetGeom(X, Y, Math.Max(2 * handle, start.W + along), Math.Max(2 * handle, start.H + across), Rot);
        }
        else
        {
            // The round handle sits at the top centre, so the pointer straight above the centre means no turn.
            double angle = Math.Atan2(p.X - (X + W / 2), (Y + H / 2) - p.Y) * 180 / Math.PI;
            SetGeom(X, Y, W, H, Math.Round(angle));
        }
        Owner.Changed(this);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (drag == Drag.None) return;
        drag = Drag.None;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        drag = Drag.None;
        base.OnLostMouseCapture(e);
    }

    /// <summary>Puts a box over the text; Enter or leaving it keeps the new words, Esc keeps the old.</summary>
    private void EditText()
    {
        var box = new TextBox { Text = Label, FontSize = Math.Max(8, H * 0.5), VerticalContentAlignment = VerticalAlignment.Center };
        var done = false;
        void Commit()
        {
            if (done) return;
            done = true;
            Children.Remove(box);
            if (box.Text == Label) return;
            Label = box.Text;
            // The words show in the content's TextBlock, on its own or inside a Viewbox.
            if ((content as TextBlock ?? (content as Decorator)?.Child as TextBlock) is { } words) words.Text = Label;
            Owner?.Changed(this);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) box.Text = Label;
            if (e.Key is Key.Enter or Key.Escape) Commit();
        };
        box.LostKeyboardFocus += (_, _) => Commit();
        Children.Add(box);
        box.Focus();
        box.SelectAll();
    }
}
