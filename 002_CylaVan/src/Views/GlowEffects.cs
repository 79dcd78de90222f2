using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CylaVan.Views;

/// <summary>The colours a card can glow in.</summary>
public enum GlowColor
{
    Red,
    Orange,
    Gold,
}

/// <summary>Shadow effects for library cards: a coloured glow that marks a card, or the plain soft shadow.</summary>
public static class GlowEffects
{
    /// <summary>A glow all round the card in the given colour.</summary>
    public static DropShadowEffect Glow(GlowColor color, double blurRadius = 16, double opacity = 0.7)
    {
        var effect = new DropShadowEffect
        {
            Color = color switch
            {
                GlowColor.Red => Color.FromRgb(0xE5, 0x39, 0x35),
                GlowColor.Orange => Color.FromRgb(0xFB, 0x8C, 0x00),
                _ => Color.FromRgb(0xFF, 0xC1, 0x07),
            },
            ShadowDepth = 0,
            BlurRadius = blurRadius,
            Opacity = opacity,
        };
        effect.Freeze();
        return effect;
    }

    /// <summary>The soft shadow an unmarked card has.</summary>
    public static DropShadowEffect Ambient()
    {
        var effect = new DropShadowEffect
        {
            Color = Colors.Black,
            ShadowDepth = 2,
            Direction = 270,
            BlurRadius = 8,
            Opacity = 0.2,
        };
        effect.Freeze();
        return effect;
    }
}
