namespace PcCleaner.ViewModels;

/// <summary>Ett menyval i huvudmenyn.</summary>
public sealed record NavigationItem(string Title, string Glyph, object Page);
