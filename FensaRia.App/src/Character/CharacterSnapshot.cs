#pragma warning disable CA1416
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FensaRia.Core.Characters;
using FensaRia.Core.Geometry;

namespace FensaRia.App.Character;

/// <summary>
/// Renders one character pack offscreen to a PNG, for checking a pack during development.
/// </summary>
public static class CharacterSnapshot
{
    /// <summary>Renders <paramref name="state"/> of <paramref name="character"/> to <paramref name="path"/> as a PNG.</summary>
    /// <param name="pose">For 3D packs: "left" or "right" to face that way, or "x,y" to point toward a position.</param>
    public static void Render(string character, string path, string state, string? pose)
    {
        // Loads only built-in packs, by folder name.
        CharacterPack pack = CharacterPack.LoadByName(character);
        var (element, animator) = pack.CreateAnimated();
        // Enum.Parse throws on an unknown state name.
        animator.SetState(Enum.Parse<CharacterState>(state, ignoreCase: true));

        // 3D packs are posed, then rendered at the requested animation time.
        if (animator is ModelCharacterAnimator model)
        {
            // Any other pose value without exactly one comma is ignored.
            if (pose is "left" or "right")
                model.Face(pose == "left" ? Facing.Left : Facing.Right);
            else if (pose?.Split(',') is [var x, var y])
                model.PointToward(new Vector2(float.Parse(x, System.Globalization.CultureInfo.InvariantCulture),
                    float.Parse(y, System.Globalization.CultureInfo.InvariantCulture)));

            // FENSARIA_SNAP_T picks the animation time in seconds; if it is unset or unparsable, 1
            // is used.
            model.RenderSettled(double.TryParse(Environment.GetEnvironmentVariable("FENSARIA_SNAP_T"),
                System.Globalization.CultureInfo.InvariantCulture, out double t) ? t : 1);

            // Optionally times the per-frame pose, skin and mesh update over 60 frames.
            if (Environment.GetEnvironmentVariable("FENSARIA_PERF") == "1")
            {
                var sw = Stopwatch.StartNew();
                // Sixty frames at 30 steps per second, from time 1 to about 2.97; the total is
                // averaged per frame, and the model is settled back at the requested time.
                for (int i = 0; i < 60; i++) model.RenderSettled(1 + i / 30.0);
                model.RenderSettled(t);
                File.WriteAllText(path + ".perf.txt",
                    $"pose+skin+mesh update: {sw.Elapsed.TotalMilliseconds / 60.0:F1} ms/frame");
            }
        }

        if (animator is DogCharacterAnimator dog)
        {
            if (pose is "left" or "right")
                dog.Face(pose == "left" ? Facing.Left : Facing.Right);
            else if (pose?.Split(',') is [var x, var y])
                dog.PointToward(new Vector2(float.Parse(x, System.Globalization.CultureInfo.InvariantCulture),
                    float.Parse(y, System.Globalization.CultureInfo.InvariantCulture)));

            // Flags are matched as substrings, so one variable can hold several, e.g. "up,wave".
            string flags = Environment.GetEnvironmentVariable("FENSARIA_DOG") ?? "";
            if (flags.Contains("up")) dog.SetUpright(true);
            if (flags.Contains("run")) dog.SetRunning(true);
            if (flags.Contains("sit")) dog.ForceSit();
            if (flags.Contains("jump")) dog.PlayOnce("Jump");
            if (flags.Contains("wave")) dog.PlayOnce("Wave");

            dog.RenderSettled(double.TryParse(Environment.GetEnvironmentVariable("FENSARIA_SNAP_T"),
                System.Globalization.CultureInfo.InvariantCulture, out double t) ? t : 1);

            if (Environment.GetEnvironmentVariable("FENSARIA_PERF") == "1")
            {
                var sw = Stopwatch.StartNew();
                for (int i = 0; i < 60; i++) dog.RenderSettled(1 + i / 30.0);
                dog.RenderSettled(t);
                File.WriteAllText(path + ".perf.txt",
                    $"pose+skin+mesh update: {sw.Elapsed.TotalMilliseconds / 60.0:F1} ms/frame (includes 40 easing steps)");
            }
        }

        var stage = new Grid { Width = pack.Manifest.Width, Height = pack.Manifest.Height, Background = Brushes.Transparent };
        stage.Children.Add(element);

        // Offscreen layout is run by hand so the render target sees a measured, arranged tree.
        stage.Measure(new Size(stage.Width, stage.Height));
        stage.Arrange(new Rect(0, 0, stage.Width, stage.Height));
        stage.UpdateLayout();

        // Rendered at twice the normal scale (192 DPI) so edges can be inspected closely.
        double scale = 2;
        // A 200x150 pack renders to 400x300 pixels.
        int w = (int)(stage.Width * scale), h = (int)(stage.Height * scale);
        var bitmap = new RenderTargetBitmap(w, h, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(stage);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing file at path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
