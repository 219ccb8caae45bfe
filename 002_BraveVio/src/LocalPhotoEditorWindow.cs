/*
 * A dialog shows a photo and offers buttons that turn it a quarter turn either way, mirror it left
 * to right, crop it to a centred 3:4 shape, or go back to the unedited photo. Each button builds a
 * new bitmap from the one currently shown and passes it to Present, which freezes it and makes it
 * current, so edits build on each other. Confirming copies the current bitmap to EditedBitmap and
 * closes with a true result. The static LoadBitmap and SavePng read a photo from disk and write
 * one as PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BraveVio;

/// <summary>
/// Turns, mirrors and crops a photo before it is saved in a person's file. The original bitmap is
/// never changed; EditedBitmap holds the result once the user confirms.
/// </summary>
internal sealed class LocalPhotoEditorWindow : Window
{
    private readonly BitmapSource _original;
    /// <summary>
    /// Every button works from this bitmap, so rotating after a crop rotates the cropped picture.
    /// </summary>
    private BitmapSource _current;
    private readonly Image _preview = new() { Stretch = Stretch.Uniform, Margin = new Thickness(12) };
    private readonly TextBlock _size;

    internal BitmapSource? EditedBitmap { get; private set; }

    internal LocalPhotoEditorWindow(Window owner, BitmapSource bitmap)
    {
        _original = bitmap;
        _current = bitmap;
        Owner = owner; Icon = owner.Icon; Title = "تعديل/تدوير/قص الصورة"; Width = 820; Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = FlowDirection.RightToLeft; Background = Brushes.White;
        var root = new Grid { Margin = new Thickness(14) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        var actions = new StackPanel();
        _size = WorkspaceUi.Label("", 13, null, WorkspaceUi.BrushOf("#FF65727A"));
        actions.Children.Add(_size);
        // A positive RotateTransform angle turns clockwise, and TransformedBitmap accepts only
        // multiples of 90 degrees.
        actions.Children.Add(WorkspaceUi.ActionButton("↻ تدوير يميناً", "#FF4A72A8", (_, _) => Present(Rotate(_current, 90)), 210));
        // A left turn is written as three clockwise quarter turns, 270 degrees.
        actions.Children.Add(WorkspaceUi.ActionButton("↺ تدوير يساراً", "#FF4A72A8", (_, _) => Present(Rotate(_current, 270)), 210));
        // A horizontal scale of -1 mirrors the picture and keeps its pixel width and height.
        actions.Children.Add(WorkspaceUi.ActionButton("⇋ قلب أفقي", "#FF7A609E", (_, _) => Present(new TransformedBitmap(_current, new ScaleTransform(-1, 1))), 210));
        actions.Children.Add(WorkspaceUi.ActionButton("▭ قص بمقاس صورة الهوية", "#FF7A609E", (_, _) => Present(CropToIdentity(_current)), 210));
        // Presenting the original discards every edit made so far.
        actions.Children.Add(WorkspaceUi.ActionButton("⟲ الصورة الأصلية", "#FF777C82", (_, _) => Present(_original), 210));
        // Setting DialogResult closes a window that was opened with ShowDialog.
        actions.Children.Add(WorkspaceUi.ActionButton("✓ اعتماد الصورة", "#FF4D9D78", (_, _) => { EditedBitmap = _current; DialogResult = true; }, 210));
        actions.Children.Add(WorkspaceUi.ActionButton("إلغاء", "#FFD9534F", (_, _) => DialogResult = false, 210));
        root.Children.Add(actions);
        var frame = WorkspaceUi.Card(_preview, new Thickness(14, 0, 0, 0), WorkspaceUi.BrushOf("#FFEEF2F3"));
        Grid.SetColumn(frame, 1);
        root.Children.Add(frame);
        Content = root;
        Present(bitmap);
    }

    private void Present(BitmapSource bitmap)
    {
        // Freeze throws on a bitmap that cannot be frozen, so CanFreeze is checked first.
        if (bitmap.CanFreeze && !bitmap.IsFrozen) bitmap.Freeze();
        _current = bitmap;
        _preview.Source = bitmap;
        // Shows the pixel size, for example 675×900 after cropping a 1200×900 photo.
        _size.Text = $"{bitmap.PixelWidth}×{bitmap.PixelHeight}";
    }

    private static BitmapSource Rotate(BitmapSource bitmap, double angle) => new TransformedBitmap(bitmap, new RotateTransform(angle));

    /// <summary>
    /// The largest centred 3:4 (width:height) part of the photo, the shape of an identity photo.
    /// </summary>
    private static BitmapSource CropToIdentity(BitmapSource bitmap)
    {
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        // Cross-multiplying compares the shapes without division. For 1200×900, 4800 > 2700, so
        // the width becomes 675. For 600×1000, 2400 ≤ 3000, so the height becomes 800. Integer
        // division rounds down.
        if (width * 4 > height * 3) width = height * 3 / 4; else height = width * 4 / 3;
        // Half of the removed width or height goes on each side: 262 pixels from the left for
        // 1200×900, and 100 from the top for 600×1000.
        return new CroppedBitmap(bitmap, new Int32Rect((bitmap.PixelWidth - width) / 2, (bitmap.PixelHeight - height) / 2, width, height));
    }

    /// <summary>
    /// Reads the whole file at once, so the file is not kept open (it can be replaced or deleted
    /// while the photo is shown).
    /// </summary>
    internal static BitmapSource LoadBitmap(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // This skips WPF's image cache, so a file replaced at the same path is decoded afresh
        // instead of showing an earlier copy.
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        // A file Uri needs an absolute path, so a relative path is resolved against the current
        // directory first.
        bitmap.UriSource = new Uri(Path.GetFullPath(path));
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    internal static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing file, and the stream is disposed once the encoder has
        // written it.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
