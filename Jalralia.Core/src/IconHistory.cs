namespace Jalralia.Core;

public sealed record IconStyle(string Id,string Name,string Colour);
/// <summary>
/// Id matches IconStyle.Id.
/// </summary>
public sealed record IconEvent(string Id,DateTime Date);
