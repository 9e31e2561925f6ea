/*
 * Renders a bordered card that previews an animation clip path, either as a muted video that
 * loops, as a still image, or as an explanatory note. Show is the single entry point. It clears
 * the previous media, turns "{n}" into "1", resolves only paths with a known video or image
 * extension through Platform.Resolve, and then picks one of the three displays. The playing flag
 * links Show to the Loaded and Unloaded handlers, so a video pauses when the card leaves the
 * visual tree and resumes only if one was being shown. The constructor ends by calling Show(null,
 * …), so the card starts in its empty state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WControls = System.Windows.Controls;

namespace FennoRa;

/// <summary>
/// Live preview of an animation clip: video plays on repeat, still images
/// show as-is.
/// </summary>
internal sealed class ClipPreview : Border {
  /// <summary>
  /// With Manual load and unload behavior, playback starts only on explicit Play calls from Show or
  /// the Loaded handler; sound starts muted until the Sound switch is turned on.
  /// </summary>
  private readonly WControls.MediaElement media = new() {
    LoadedBehavior = WControls.MediaState.Manual,
    UnloadedBehavior = WControls.MediaState.Manual,
    IsMuted = true,
    Stretch = System.Windows.Media.Stretch.Uniform
  };
  private readonly WControls.Image still = new() {
    Stretch = System.Windows.Media.Stretch.Uniform
  };
  private readonly TextBlock empty = new() {
    Text = "",
    Foreground = Ui.Res("TextMuted"),
    TextWrapping = TextWrapping.Wrap,
    TextAlignment = TextAlignment.Center,
    VerticalAlignment = VerticalAlignment.Center,
    Margin = new Thickness(16)
  };
  private readonly TextBlock caption = new() {
    Foreground = Ui.Res("TextMuted"), FontSize = 12,
    Margin = new Thickness(0, 8, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
  };
  /// <summary>
  /// True only while a video source is set; the Loaded handler reads it to decide whether to resume
  /// playback.
  /// </summary>
  private bool playing;

  public ClipPreview(double width = 340) {
    Background = Ui.Res("Card");
    BorderBrush = Ui.Res("Line");
    BorderThickness = new Thickness(1);
    CornerRadius = new CornerRadius(12);
    Padding = new Thickness(22, 18, 22, 18);
    // The width argument is the inner frame width, and 44 adds the left and right padding of 22
    // each; the default 340 gives a card 384 wide.
    Width = width + 44;

    // Rewinding to zero and playing again on MediaEnded is what makes the clip repeat.
    media.MediaEnded += (_, _) => { media.Position = TimeSpan.Zero; media.Play(); }; // loop
    Loaded   += (_, _) => { if (playing) media.Play(); };
    Unloaded += (_, _) => media.Pause();

    // Height keeps a 16:9 frame (340 gives 191.25), and the Grid stacks media, still and empty in
    // one cell, so Show decides which one has content.
    var frame = new Border {
      Height = width * 9.0 / 16, CornerRadius = new CornerRadius(10),
      Background = System.Windows.Media.Brushes.Black, ClipToBounds = true,
      BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1),
      Child = new Grid { Children = { media, still, empty } }
    };
    var sound = new WControls.CheckBox {
      Content = "Sound", Style = Ui.StyleRes("Switch"),
      Margin = new Thickness(0, 10, 0, 0)
    };
    // A null IsChecked counts as unchecked, which keeps the preview muted.
    sound.Click += (_, _) => media.IsMuted = !(sound.IsChecked ?? false);

    Child = new StackPanel {
      Children = {
        new TextBlock { Text = "Live preview", FontSize = 16, FontWeight = FontWeights.SemiBold,
          Margin = new Thickness(0, 0, 0, 10) },
        frame, caption, sound
      }
    };
    Show(null, "Pick a step with an animation to preview it here.");
  }

  /// <summary>
  /// Matches on the path's ending, ignoring case, so "clip.MP4" counts as a video.
  /// </summary>
  public static bool IsVideo(string p) =>
    p.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
    || p.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)
    || p.EndsWith(".m4v", StringComparison.OrdinalIgnoreCase);

  private static bool IsImage(string p) =>
    p.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
    || p.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
    || p.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);

  /// <summary>Show <paramref name="path"/> (or a note explaining the empty state).</summary>
  public void Show(string path, string message = null) {
    // Resetting everything first means a previous video stops and an old image does not linger
    // when the new path fails.
    media.Stop();
    media.Source = null;
    still.Source = null;
    playing = false;

    // {n} previews as the first clip.
    var raw = (path ?? "").Replace("{n}", "1");
    // Only paths with a recognized extension are resolved; "walk{n}.mp4" becomes "walk1.mp4",
    // while a text without such an extension gets null and falls into the message branch.
    var resolved = (IsVideo(raw) || IsImage(raw)) ? Platform.Resolve(raw) : null;
    empty.Visibility = resolved is null ? Visibility.Visible : Visibility.Collapsed;
    if (resolved is null) {
      // An explicit message wins; otherwise an empty path, a clip path that did not resolve, and
      // any other text each get their own note.
      empty.Text = message ?? (raw == "" ? "This step has no animation."
        : (IsVideo(raw) || IsImage(raw)) ? "File not found:\n" + raw
        : $"\"{raw}\" isn't a clip — nothing to preview.");
      caption.Text = "";
      return;
    }

    caption.Text = Path.GetFileName(resolved);
    // The choice between video and still is made from the resolved path's extension.
    if (IsVideo(resolved)) {
      media.Source = new Uri(resolved);
      media.Play();
      playing = true;
    } else {
      still.Source = Platform.LoadBitmap(resolved);
    }
  }
}
