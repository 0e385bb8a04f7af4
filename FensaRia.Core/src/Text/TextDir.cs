namespace FensaRia.Core.Text;

/// <summary>Which way a text reads.</summary>
public enum TextDir { LeftToRight, RightToLeft }
