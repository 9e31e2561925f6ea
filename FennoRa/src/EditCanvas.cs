using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FennoRa;

/// <summary>The editors' drawing board: a canvas of a fixed logical size (layout units or print pixels), scaled
/// into its box keeping its shape, on which <see cref="EditItem"/>s are picked, moved, sized and turned with the
/// mouse. Other elements added to it (a background, an overlay) are drawn but cannot be picked.</summary>
internal sealed class EditCanvas : Viewbox
{
    private EditItem? selected;

    /// <summary>The logical-size canvas. Items are its direct children, in the order they were added.</summary>
    public Canvas Canvas { get; } = new() { ClipToBounds = true, Background = Brushes.Transparent };

    /// <summary>Brings the picked item in front of the others while it is picked.</summary>
    public bool RaiseOnSelect { get; set; }

    /// <summary>The picked item, or null.</summary>
    public EditItem? Selected => selected;

    /// <summary>The items on the canvas, in the order they were added (which is their order in a template).</summary>
    public IEnumerable<EditItem> Items => Canvas.Children.OfType<EditItem>();

    /// <summary>Raised when an item is picked, or the pick is cleared.</summary>
    public event Action? SelectionChanged;

    /// <summary>Raised while the user drags, sizes or turns an item, and when they retype a text item's words;
    /// never by <see cref="EditItem.SetGeom"/>, so fields that set the geometry are not written back while typed in.</summary>
    public event Action<EditItem>? ItemChanged;

    public EditCanvas(double logicalW, double logicalH)
    {
        Stretch = Stretch.Uniform;
        (Canvas.Width, Canvas.Height) = (logicalW, logicalH);
        // Items take their own presses, so a press that reaches the canvas fell on empty space and clears the pick.
        Canvas.MouseLeftButtonDown += (_, _) => Select(null);
        Child = Canvas;
    }

    /// <summary>Adds an element at the given z-order; an <see cref="EditItem"/> becomes pickable.</summary>
    public void Add(UIElement el, int z)
    {
        Panel.SetZIndex(el, z);
        if (el is EditItem item) (item.Owner, item.Z) = (this, z);
        Canvas.Children.Add(el);
    }

    /// <summary>Removes everything, gives the canvas a new logical size and clears the pick.</summary>
    public void Clear(double w, double h)
    {
        Canvas.Children.Clear();
        (Canvas.Width, Canvas.Height) = (w, h);
        Select(null);
    }

    /// <summary>Picks an item (null clears the pick): it shows its frame and handles.</summary>
    public void Select(EditItem? item)
    {
        if (selected is not null)
        {
            selected.Mark(false);
            if (RaiseOnSelect) Panel.SetZIndex(selected, selected.Z);
        }
        selected = item;
        if (item is not null)
        {
            item.Mark(true);
            if (RaiseOnSelect) Panel.SetZIndex(item, Items.Max(i => i.Z) + 1);
        }
        SelectionChanged?.Invoke();
    }

    internal void Changed(EditItem item) => ItemChanged?.Invoke(item);
}
