/*
 * Checks the shipped VendorCatalog in three ways: fuzzy item lookup by name, whether an attribute
 * roll is plausible for an item kind and a named item, and which RollLimit a roll is graded
 * against.
 */
using DormeVel.Core.Vendors;

namespace DormeVel.Tests.Core;

public class VendorCatalogTests
{
    private static readonly VendorCatalog Catalog = VendorCatalog.Default;

    [Fact]
    public void FindItem_forgives_misread_letters_but_not_nonsense()
    {
        // Harb0r Carblne has two misread letters and still matches the carbine.
        Assert.Equal(("Harbor Carbine", VendorItemKind.Weapon), Catalog.FindItem("Harb0r Carblne") is { } item ? (item.Name, item.Kind) : default);
        Assert.Null(Catalog.FindItem("Qwzx Plonk"));
    }

    [Theory]
    [InlineData("Critical Hit Chance", 6.8, VendorItemKind.Gear, null, true)]  // within the Prototype maximum
    [InlineData("Critical Hit Chance", 9, null, null, false)]                   // beyond anything on any item
    [InlineData("Critical Hit Chance", 8, VendorItemKind.Gear, "Night Watch", true)] // the item's fixed value
    [InlineData("Critical Hit Chance", 8, VendorItemKind.Gear, "Field Mask", false)]
    [InlineData("Armor", 170000, VendorItemKind.Weapon, null, false)]           // doesn't roll on weapons
    [InlineData("Made Up Bonus", 999, VendorItemKind.Gear, null, true)]         // nothing to check it against
    public void IsPlausible_holds_a_roll_to_its_kind_and_item(string attribute, double value, VendorItemKind? kind, string? item, bool plausible)
    {
        // A null kind or item widens the check: 6.8 still passes for gear, while 9 is above what
        // any item allows.
        Assert.Equal(plausible, Catalog.IsPlausible(new VendorRoll(attribute, value, true), kind, item));
    }

    [Fact]
    public void LimitOf_picks_the_scale_and_a_named_item_fixes_its_value()
    {
        var damage = new VendorRoll("Weapon Damage", 14, true);
        // Weapon Damage on gear is graded against 15, with 16.5 as the second bound, on the core
        // scale, and against 5 and 5.5 as a non-core attribute.
        Assert.Equal(new RollLimit(15, 16.5, false), Catalog.LimitOf(damage, VendorItemKind.Gear, null, core: true));
        Assert.Equal(new RollLimit(5, 5.5, false), Catalog.LimitOf(damage, VendorItemKind.Gear, null, core: false));
        // An attribute with only a core scale uses it either way.
        Assert.Equal(new RollLimit(170370, 187400, false), Catalog.LimitOf(new VendorRoll("Armor", 150000, false), null, null, core: false));

        var chance = new VendorRoll("Critical Hit Chance", 8, true);
        // Night Watch fixes Critical Hit Chance at 8, so the limit has no second bound and its
        // flag is set.
        Assert.Equal(new RollLimit(8, null, true), Catalog.LimitOf(chance, VendorItemKind.Gear, "Night Watch", core: false));
        // A kind that doesn't take the attribute gives no limit, and neither does an unknown
        // attribute.
        Assert.Null(Catalog.LimitOf(chance, VendorItemKind.Other, null, core: false));
        Assert.Null(Catalog.LimitOf(new VendorRoll("Made Up Bonus", 1, true), null, null, core: false));
    }
}
