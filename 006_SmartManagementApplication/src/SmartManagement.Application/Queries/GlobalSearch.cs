namespace SmartManagement.Application.Queries;

/// <summary>The global search: a text and the number of hits to take.</summary>
public sealed record GlobalSearchQuery(string Text, int Take = 6);
