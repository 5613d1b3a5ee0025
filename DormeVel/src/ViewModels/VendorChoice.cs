namespace DormeVel.ViewModels;

/// <summary>A vendor the player can pick, shown by its name.</summary>
public sealed record VendorChoice(string Slug, string Name)
{
	/// <summary>
	/// The picker shows this text, so the slug never appears to the player.
	/// </summary>
	public override string ToString() => Name;
}
