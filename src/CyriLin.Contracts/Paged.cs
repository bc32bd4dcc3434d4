namespace CyriLin.Contracts;

/// <summary>Una página de resultados: sus elementos, el total filtrado, la página (desde 1) y su tamaño.</summary>
public sealed record Paged<T>(IReadOnlyList<T> Items, int Total, int Page, int Size);
