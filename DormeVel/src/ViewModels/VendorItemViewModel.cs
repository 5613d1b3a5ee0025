using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DormeVel.Core.Vendors;

namespace DormeVel.ViewModels;

/// <summary>
/// One row in the Vendor list. The name and the price are the player's to type, so
/// edits survive the screen changing and match by <see cref="VendorText.SameItem"/>.
/// </summary>
public sealed partial class VendorItemViewModel(VendorViewModel owner, VendorItem item, int frame) : ObservableObject
{
	/// <summary>
	/// Name votes from every sighting, starting with one for the first read.
	/// </summary>
	private readonly Dictionary<string, int> _names = new() { [item.Name] = 1 };
	private bool _nameEdited;

	private string _name = item.Name;

	private string _priceText = item.Price?.ToString("N0", CultureInfo.CurrentCulture) ?? "";
	private bool _priceEdited;

	public VendorItem Item { get; private set; } = item;

	/// <summary>The capture this read came from, for the footer.</summary>
	public int Frame { get; private set; } = frame;

	public string Name
	{
		get => _name;
		// Only an actual change marks the name as edited, so setting the same text leaves merging
		// free.
		set { if (SetProperty(ref _name, value)) _nameEdited = true; }
	}

	public string PriceText
	{
		get => _priceText;
		set { if (SetProperty(ref _priceText, value)) _priceEdited = true; }
	}

	/// <summary>Weapon type, or the cache's kind — the Names capture's first line.</summary>
	public string? Subtitle => Item.Subtitle;

	/// <summary>Words for whatever the read could tell.</summary>
	public string Kind => string.Join(" · ", new[]
	{
		Item.Kind switch
		{
			VendorItemKind.Weapon => "Weapon",
			VendorItemKind.Gear => "Gear",
			VendorItemKind.Mod => "Mod",
			VendorItemKind.Other => Item.Name.EndsWith("Cache", StringComparison.OrdinalIgnoreCase) ? "Cache" : "Other",
			_ => "Item"
		},

		Item.Rarity switch
		{
			"exotic" => "Exotic",
			"named" => "Named",
			"gearset" => "Gear set",
			"high_end" => "High-end",
			"superior" => "Superior",
			"specialized" => "Specialized",
			_ => null
		},

		Item.Stock is int stock ? $"Stock {stock}" : null
	}.OfType<string>());

	public string Tone => Item.Rarity switch
	{
		"exotic" => "Exotic",
		"named" => "Named",
		"gearset" => "GearSet",
		"high_end" => "HighEnd",
		_ => "None"
	};

	public IReadOnlyList<string> Rolls =>
	[
		.. new[] { Item.Core?.ToString() }
			.Concat(Item.Attributes.Select(a => a.ToString()))
			.Append(Item.Talent is null ? null : $"Talent: {Item.Talent}")
			.OfType<string>()
	];

	public bool HasRolls => Rolls.Count > 0;

	/// <summary>Weapons and gear are the items the deeper print reading names.</summary>
	public bool NeedsDetails => !Item.Detailed && Item.Kind is VendorItemKind.Weapon or VendorItemKind.Gear;

	/// <summary>What the list carries — the player's edits included.</summary>
	public VendorItem ToItem() => Item with
	{
		Name = string.IsNullOrWhiteSpace(Name) ? Item.Name : Name.Trim(),
		Price = long.TryParse(
			PriceText.Replace(",", "").Replace(".", "").Replace(" ", "").Replace("\u00a0", "")
				.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, ""),
			NumberStyles.None,
			CultureInfo.InvariantCulture,
			out long price) ? price : Item.Price
	};

	/// <summary>
	/// Takes on a later sighting: a name, kind and rarity over an empty slot are a
	/// frame ago's read over nothing, decided by field.
	/// </summary>
	public void Merge(VendorItem read, int frame)
	{
		// A detailed read beats an undetailed one; between two detailed reads, only strictly more
		// attributes win, so an equal count keeps the current set.
		bool deeper = read.Detailed && !Item.Detailed || read.Detailed && read.Attributes.Count >= Item.Attributes.Count
			&& (!Item.Detailed || read.Attributes.Count > Item.Attributes.Count);

		// Subtitle and kind keep the first value seen, while stock takes the latest read when it
		// has one.
		Item = Item with
		{
			Subtitle = Item.Subtitle ?? read.Subtitle,
			Kind = Item.Kind ?? read.Kind,
			Price = VendorText.BetterPrice(Item.Price, read.Price),
			Stock = read.Stock ?? Item.Stock,

			// Which register named the tier is not knowable from the text — the deeper set wins.
			Rarity = deeper ? read.Rarity ?? Item.Rarity : Item.Rarity ?? read.Rarity,
			Core = deeper ? read.Core ?? Item.Core : Item.Core ?? read.Core,
			Attributes = deeper ? read.Attributes : Item.Attributes,
			Talent = deeper ? read.Talent ?? Item.Talent : Item.Talent ?? read.Talent,
			Detailed = Item.Detailed || read.Detailed
		};

		// The footer points at the capture whose roll set is now shown.
		if (deeper) Frame = frame;

		// Counts every sighting, including the first name given at construction.
		_names[read.Name] = _names.GetValueOrDefault(read.Name) + 1;

		// Once the player has typed a name, later reads still count but never replace it.
		if (!_nameEdited)
		{
			// The plurality of its sightings, then the shortest.
			_name = _names.OrderByDescending(n => n.Value).ThenBy(n => n.Key.Length).First().Key;
		}

		// A typed price is kept; otherwise the text follows the merged price, and a null price
		// leaves the old text.
		if (!_priceEdited && Item.Price is long price)
			_priceText = price.ToString("N0", CultureInfo.CurrentCulture);

		// An empty name tells bindings that every property may have changed, since the backing
		// fields were set directly.
		OnPropertyChanged(string.Empty);
	}

	public bool IsSameAs(VendorItem read) => VendorText.SameItem(Item, read);

	[RelayCommand]
	private void Remove() => owner.Remove(this);
}
