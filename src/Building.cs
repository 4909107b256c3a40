/// <summary>
/// A rectangle map item that adds nothing to MeRect.
/// </summary>
public class Building : MeRect
{
}
