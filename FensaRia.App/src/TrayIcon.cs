using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FensaRia.App.Character;
using FensaRia.Windows;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace FensaRia.App;

/// <summary>
/// The notification icon and its menu. The icon is the character pack's art rendered
/// to a bitmap, so no separate image is bundled.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Owns the tray icon, the rendered icon image and its native handle; Dispose releases all
    /// three.
    /// </summary>
    private readonly Forms.NotifyIcon _icon;
    private readonly Drawing.Icon _iconImage;
    private readonly IntPtr _hIcon;

    public TrayIcon(CharacterWindow character, CharacterPack pack, Action onSettings, Action onQuit)
    {
        (_iconImage, _hIcon) = RenderIcon(pack);

        // The tray menu is a Windows Forms menu, laid out right to left.
        var menu = new Forms.ContextMenuStrip { RightToLeft = Forms.RightToLeft.Yes };

        // Kept in a local so the Opening handler can rename it to match the character's current
        // visibility.
        var toggle = new Forms.ToolStripMenuItem("הצגה / הסתרה",
            null, (_, _) => character.ToggleVisibility());

        menu.Items.AddRange([
            new Forms.ToolStripMenuItem("פתיחת צ'אט", null, (_, _) => character.OpenBubble()),
            toggle,
            new Forms.ToolStripMenuItem("הגדרות…", null, (_, _) => onSettings()),
            new Forms.ToolStripSeparator(),
            new Forms.ToolStripMenuItem("יציאה", null, (_, _) => onQuit()),
        ]);
        // Relabelled each time the menu opens, so the text reflects visibility toggled by a left
        // click as well as by the menu.
        menu.Opening += (_, _) => toggle.Text = character.IsVisible ? "הסתרת השועל" : "הצגת השועל";

        _icon = new Forms.NotifyIcon { Icon = _iconImage, Text = "Puppy Guide", ContextMenuStrip = menu, Visible = true };
        // A left click toggles visibility; the right button is left to the context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) character.ToggleVisibility(); };
    }

    /// <summary>The character's art at tray size, rasterized and converted.</summary>
    private static (Drawing.Icon Icon, IntPtr HIcon) RenderIcon(CharacterPack pack)
    {
        FrameworkElement art = pack.CreateVisual();

        // A Viewbox scales the art to icon size whatever size the pack was drawn at.
        var sized = new Viewbox { Child = art, Width = 32, Height = 32, Stretch = Stretch.Uniform };
        // The Viewbox is never in a window, so layout is run by hand; without it the render target
        // would get an unmeasured, empty element.
        sized.Measure(new Size(32, 32));
        sized.Arrange(new Rect(0, 0, 32, 32));
        sized.UpdateLayout();

        // 32x32 pixels at 96 DPI, so one device-independent unit maps to one pixel.
        var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(sized);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // Rewound so the bitmap reads the PNG from its start rather than from the end the encoder
        // left.
        stream.Position = 0;

        using var rendered = new Drawing.Bitmap(stream);
        // GetHicon creates a native icon handle that must be released with DestroyIcon; the handle
        // is kept so Dispose can do that.
        IntPtr pointer = rendered.GetHicon();
        return (Drawing.Icon.FromHandle(pointer), pointer);
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
        _iconImage.Dispose();
        // Icon.FromHandle does not take ownership of the handle, so it is destroyed here as well.
        WindowInterop.DestroyIcon(_hIcon);
    }
}
