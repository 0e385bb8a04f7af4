/*
 * Parses character manifests from JSON: the pack shipped with the app, inline samples for the
 * sprite and model kinds, and broken inputs that must raise CharacterManifestException. The lookup
 * tests check per-state animations and sprites, the merged animation-name list, and clip files.
 */
using FensaRia.Core.Characters;

namespace FensaRia.Tests.Characters;

public class CharacterManifestTests
{
    /// <summary>
    /// Idle and Jumping have sprites and Idle and Walking have animations. Jumping sets loop to
    /// false, while Idle leaves loop out.
    /// </summary>
    const string Sample = """
        { "kind": "sprite", "width": 160, "height": 120,
          "animations": { "Idle": ["Breathe", "Blink"], "Walking": ["Step", "Breathe"] },
          "sprites": { "Idle": { "folder": "idle", "fps": 12 }, "Jumping": { "folder": "jump", "fps": 24, "loop": false } } }
        """;

    [Fact]
    public void Shipped_puppy_is_a_dog_rig_pack()
    {
        // Walks up from the test output folder until it finds the solution file, so the test reads
        // the real pack files.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "FensaRia.sln"))) dir = dir.Parent!;
        var pack = Path.Combine(dir.FullName, "FensaRia.App", "characters", "puppy");

        var manifest = CharacterManifest.Parse(File.ReadAllText(Path.Combine(pack, "character.json")));

        Assert.True(manifest.IsDogRig);
        Assert.True(manifest.IsModel3D);
        Assert.False(manifest.IsSprite);
        Assert.Equal("puppy.glb", manifest.Source);
        Assert.True(manifest.Width > 0 && manifest.Height > 0);
        // The glb named by the manifest must load as a dog rig that contains a node named Head.
        Assert.True(FensaRia.ThreeD.DogRig.Load(Path.Combine(pack, manifest.Source)).FindNode("Head") >= 0);
    }

    /// <summary>
    /// Broken cases, in order: no closing brace, no width, no height, a model with no source, a
    /// null source, an unknown kind, no kind at all, a sprite with no folder, animations under
    /// Dancing, and a literal null.
    /// </summary>
    [Theory]
    [InlineData("""{ "kind": "xaml", "width": 100, "height": 100, "source": "art.xaml" """)]
    [InlineData("""{ "kind": "xaml", "height": 100, "source": "art.xaml" }""")]
    [InlineData("""{ "kind": "xaml", "width": 100, "source": "art.xaml" }""")]
    [InlineData("""{ "kind": "model", "width": 100, "height": 100 }""")]
    [InlineData("""{ "kind": "xaml", "width": 100, "height": 100, "source": null }""")]
    [InlineData("""{ "kind": "vector", "width": 100, "height": 100, "source": "art.xaml" }""")]
    [InlineData("""{ "width": 100, "height": 100, "source": "art.xaml" }""")]
    [InlineData("""{ "kind": "sprite", "width": 100, "height": 100, "sprites": { "Idle": { "fps": 12 } } }""")]
    [InlineData("""{ "kind": "xaml", "width": 100, "height": 100, "source": "art.xaml", "animations": { "Dancing": ["Spin"] } }""")]
    [InlineData("null")]
    public void Broken_manifests_throw(string json) =>
        Assert.Throws<CharacterManifestException>(() => CharacterManifest.Parse(json));

    [Fact]
    public void Animations_and_sprites_are_looked_up_per_state()
    {
        var manifest = CharacterManifest.Parse(Sample);

        Assert.True(manifest.IsSprite);
        Assert.Equal(["Breathe", "Blink"], manifest.AnimationsFor(CharacterState.Idle));
        Assert.Empty(manifest.AnimationsFor(CharacterState.Sleeping));
        // Names from every state, in order of first appearance, with the second Breathe dropped.
        Assert.Equal(["Breathe", "Blink", "Step"], manifest.AllAnimationNames);

        // Idle leaves loop out, and it reads as true.
        Assert.Equal(new SpriteAnimation("idle", 12, true), manifest.SpriteFor(CharacterState.Idle));
        Assert.Equal(new SpriteAnimation("jump", 24, false), manifest.SpriteFor(CharacterState.Jumping));
        Assert.Null(manifest.SpriteFor(CharacterState.Talking));
    }

    [Fact]
    public void Model_pack_carries_its_clip_files()
    {
        // The kind is written "Model" with a capital letter and is still read as a 3D model, but
        // not as a dog rig.
        var manifest = CharacterManifest.Parse("""
            { "kind": "Model", "width": 200, "height": 180, "source": "fox.glb", "clipFiles": { "Wave": "wave.glb" } }
            """);

        Assert.True(manifest.IsModel3D);
        Assert.False(manifest.IsDogRig);
        Assert.Equal([("Wave", "wave.glb")], manifest.ClipFiles.Select(c => (c.Key, c.Value)));
    }
}
