namespace DraveRa.Kern.Pro;

/// <summary>Das Pro-Kontingent der aktuellen Abrechnungsperiode.</summary>
public sealed record Kontingent(int Prozent, DateOnly NeuAm, bool Test);
