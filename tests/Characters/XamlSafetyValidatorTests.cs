/*
 * Runs XamlSafetyValidator on character art. Ordinary shapes, storyboards, resources, relative
 * images and text must produce no problems. Each risky construct must produce a problem whose text
 * names the offending piece.
 */
using FensaRia.Core.Characters;

namespace FensaRia.Tests.Characters;

public class XamlSafetyValidatorTests
{
    /// <summary>
    /// The opening Canvas tag, left unclosed: each test appends its own attributes, the closing
    /// bracket, children and the closing tag.
    /// </summary>
    const string Open = """
        <Canvas xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
        """;

    [Fact]
    public void Plain_shapes_and_storyboards_pass()
    {
        // Adds the markup-compatibility namespaces with mc:Ignorable, a named storyboard, a
        // StaticResource, a relative image path and text containing a colon, and none of them may
        // be reported.
        var xaml = Open + """
             xmlns:mc="http://schemas.openxmlformats.org/markup-compatibility/2006"
             xmlns:d="http://schemas.microsoft.com/expression/blend/2008" mc:Ignorable="d">
              <Canvas.Resources>
                <Storyboard x:Key="Blink" RepeatBehavior="Forever">
                  <DoubleAnimation Storyboard.TargetName="Eye" Storyboard.TargetProperty="(UIElement.RenderTransform).(ScaleTransform.ScaleY)"
                                   To="0.1" Duration="0:0:0.12" AutoReverse="True" BeginTime="0:0:3" />
                </Storyboard>
              </Canvas.Resources>
              <Ellipse x:Name="Eye" Width="20" Height="20" Fill="#FF202020" Canvas.Left="40">
                <Ellipse.RenderTransform><ScaleTransform /></Ellipse.RenderTransform>
              </Ellipse>
              <Path Data="M 0,0 L 10,10 Z" Stroke="{StaticResource Ink}" />
              <Image Source="art/ear.png" />
              <TextBlock>Woof... hello: friend</TextBlock>
            </Canvas>
            """;

        Assert.Empty(XamlSafetyValidator.Validate(xaml));
    }

    /// <summary>
    /// Cases: CLR and foreign namespaces, x:Class, x:Code, x:FactoryMethod, data providers, and
    /// image sources given as web URLs, drive paths, UNC shares, pack URIs, relative paths that
    /// climb out with "..", element-syntax file URIs, paths with spaces, "{}"-escaped values and
    /// Binding sources. The last case is an unclosed Canvas, which must produce an XML error.
    /// </summary>
    [Theory]
    [InlineData("""xmlns:sys="clr-namespace:System.Diagnostics;assembly=System"><sys:Process />""", "clr-namespace")]
    [InlineData("""xmlns:o="http://example.com/other"><o:Thing />""", "example.com")]
    [InlineData("""x:Class="Evil.Art">""", "x:Class")]
    [InlineData("""><x:Code><![CDATA[ void F() {} ]]></x:Code>""", "x:Code")]
    [InlineData("""><Button x:FactoryMethod="Create" />""", "x:FactoryMethod")]
    [InlineData("""><Canvas.Resources><ObjectDataProvider x:Key="p" MethodName="Start" /></Canvas.Resources>""", "ObjectDataProvider")]
    [InlineData("""><Canvas.Resources><XmlDataProvider x:Key="p" /></Canvas.Resources>""", "XmlDataProvider")]
    [InlineData("""><Image Source="http://example.com/a.png" />""", "http://example.com/a.png")]
    [InlineData("""><Image Source="C:\Windows\a.png" />""", @"C:\Windows\a.png")]
    [InlineData("""><Image Source="\\server\share\a.png" />""", @"\\server\share\a.png")]
    [InlineData("""><Image Source="pack://application:,,,/a.png" />""", "pack://")]
    [InlineData("""><Image Source="art/../../a.png" />""", "art/../../a.png")]
    [InlineData("""><Image><Image.Source>file:///c:/a.png</Image.Source></Image>""", "file:///c:/a.png")]
    [InlineData("""><Image Source="C:\Users\Public\My Pictures\a.png" />""", "My Pictures")]
    [InlineData("""><Image Source="file:///C:/My Pictures/a.png" />""", "file:///C:/My Pictures/a.png")]
    [InlineData("""><Image Source="{}file:///C:/x.png" />""", "file:///C:/x.png")]
    [InlineData("""><Image Source="{}../other/x.png" />""", "../other/x.png")]
    [InlineData("""><Canvas.Background><ImageBrush ImageSource="{Binding Source='file:///C:/x.png'}" /></Canvas.Background>""", "file:///C:/x.png")]
    [InlineData("""><Canvas>""", "XML")]
    public void Each_danger_is_flagged(string rest, string named)
    {
        // The space keeps the appended attributes apart from the last namespace declaration in
        // Open.
        var problems = XamlSafetyValidator.Validate(Open + " " + rest + "</Canvas>");

        Assert.Contains(problems, p => p.Contains(named));
    }
}
