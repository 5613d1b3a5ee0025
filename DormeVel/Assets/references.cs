// Writes references.zip beside this file, the build reader's reference pack, through the reader's own
// ReferencePack.Save: run `dotnet run DormeVel/Assets/references.cs` after changing the list.
// Each picture is a plain synthetic drawing (light shapes on black), distinct in outline so the
// edge matcher tells the items of one slot apart.
// The weapons and the high-end, named and exotic gear are the vendor catalogue's
// (DormeVelCore/src/Vendors/catalog.json), with its rarities (high_end where it gives none); the
// signature weapons, the gear set's pieces and the skills are the pack's own, as they are no vendor items.
#:project ../../DormeVelCore/DormeVelCore.csproj
#:property TargetFramework=net10.0-windows10.0.19041.0
#:property EnableWindowsTargeting=true
#:property PublishAot=false
using DormeVel.Core.Loadouts;

// A shape, in fractions of the picture: a rectangle or an ellipse filled with a gray level, drawn
// in order over a black ground (a later shape paints over an earlier one).
static Shape R(double x0, double y0, double x1, double y1, double v = 1) => new(false, x0, y0, x1, y1, v);
static Shape E(double x0, double y0, double x1, double y1, double v = 1) => new(true, x0, y0, x1, y1, v);

// Rasterises the shapes into a row-major grid of floats, where pixel (x, y) sits at index y *
// width + x. Every shape is tested at every pixel, so the cost is width × height × shapes. Any
// pixel that no shape covers keeps its default 0, which is the black ground.
static GrayImage Draw(int width, int height, params Shape[] shapes)
{
    var pixels = new float[width * height];
    // The pixel's centre is sampled, not its corner. For a 96-wide picture, column 0 is at u = 0.5
    // / 96 ≈ 0.005 and the last column is at ≈ 0.995. So the half-open rectangle test still
    // reaches the last column for a shape whose X1 is 1.0.
    for (var y = 0; y < height; y++)
    for (var x = 0; x < width; x++)
    {
        double u = (x + 0.5) / width, v = (y + 0.5) / height;
        // Every shape that contains the pixel writes to it, so the last one in the list wins.
        foreach (var s in shapes)
        {
            // The ellipse is the one inscribed in the shape's box. A point is inside when its
            // offsets from the box's centre, each divided by that half-axis, have squares summing
            // to at most 1. Take E(0.2, 0.3, 0.8, 0.7): its centre is (0.5, 0.5) and its half-axes
            // are 0.3 and 0.2. At u = 0.75, v = 0.5 the sum is (0.25 / 0.3)² ≈ 0.69, so the point
            // is inside.
            var inside = s.Round
                ? Math.Pow((u - (s.X0 + s.X1) / 2) / ((s.X1 - s.X0) / 2), 2) + Math.Pow((v - (s.Y0 + s.Y1) / 2) / ((s.Y1 - s.Y0) / 2), 2) <= 1
                : u >= s.X0 && u < s.X1 && v >= s.Y0 && v < s.Y1;
            // A shape with value 0 paints black over earlier shapes. This is how holes are cut,
            // such as the field mask's two eye holes or the mender drone's centre.
            if (inside)
                pixels[y * width + x] = (float)s.Value;
        }
    }
    return new GrayImage(width, height, pixels);
}

// Pistols are drawn at 64×44; every other weapon class is drawn at 96×40. The name goes in a
// one-element list, and so does the id, passed last.
static ReferenceItem Weapon(string id, string name, string rarity, string weaponClass, params Shape[] shapes) =>
    new(id, ReferenceKind.Weapon, [name], null, rarity, weaponClass, null,
        Draw(weaponClass == "Pistol" ? 64 : 96, weaponClass == "Pistol" ? 44 : 40, shapes), [id]);

// A signature weapon is always given the rarity "exotic" and the class "Signature", and is drawn
// at 100×50.
static ReferenceItem Signature(string id, string name, params Shape[] shapes) =>
    new(id, ReferenceKind.SignatureWeapon, [name], null, "exotic", "Signature", null, Draw(100, 50, shapes), [id]);

// Gear carries a slot and a family and is drawn square, at 64×64.
static ReferenceItem Gear(string id, string name, string slot, string rarity, string family, params Shape[] shapes) =>
    new(id, ReferenceKind.Gear, [name], slot, rarity, null, family, Draw(64, 64, shapes), [id]);

// A skill has no rarity and no weapon class, only a family, and is drawn at 48×48.
static ReferenceItem Skill(string id, string name, string family, params Shape[] shapes) =>
    new(id, ReferenceKind.Skill, [name], null, null, null, family, Draw(48, 48, shapes), [id]);

// Striker Drone and Mender Drone share their first three shapes, so they differ only by the
// mender's black centre bar. The three Ironbark pieces share the rarity "gearset" and the family
// "Ironbark".
ReferenceItem[] items =
[
    Weapon("harbor-carbine", "Harbor Carbine", "high_end", "Rifle", R(0.02, 0.3, 0.98, 0.5), R(0.3, 0.5, 0.4, 0.9), R(0.75, 0.15, 0.85, 0.3, 0.6)),
    Weapon("kestrel-smg", "Kestrel SMG", "high_end", "SMG", R(0.15, 0.2, 0.7, 0.55), R(0.45, 0.55, 0.58, 0.95), E(0.72, 0.25, 0.9, 0.5, 0.6)),
    Weapon("longview-rifle", "Longview Rifle", "high_end", "Marksman", R(0.0, 0.45, 1.0, 0.6), E(0.3, 0.05, 0.6, 0.4, 0.7), R(0.1, 0.6, 0.2, 0.95)),
    Weapon("ironside-shotgun", "Ironside Shotgun", "high_end", "Shotgun", E(0.0, 0.25, 0.3, 0.85), R(0.25, 0.3, 1.0, 0.45), R(0.4, 0.45, 0.7, 0.6, 0.6)),
    Weapon("mule-lmg", "Mule LMG", "high_end", "LMG", R(0.0, 0.25, 0.95, 0.5), E(0.3, 0.45, 0.6, 1.0, 0.7), R(0.45, 0.05, 0.6, 0.25, 0.6)),
    Weapon("warden-pistol", "Warden Pistol", "high_end", "Pistol", R(0.1, 0.15, 0.9, 0.45), R(0.15, 0.45, 0.4, 0.95)),
    Weapon("old-faithful", "Old Faithful", "named", "Pistol", R(0.35, 0.2, 0.95, 0.4), E(0.1, 0.1, 0.5, 0.7, 0.7), R(0.2, 0.6, 0.35, 0.95)),
    Weapon("quiet-storm", "Quiet Storm", "named", "SMG", R(0.1, 0.25, 0.55, 0.6), R(0.5, 0.35, 1.0, 0.5, 0.7), R(0.2, 0.6, 0.3, 0.95), R(0.4, 0.6, 0.48, 1.0)),
    Weapon("seven-suns", "Seven Suns", "exotic", "Rifle", E(0.05, 0.1, 0.45, 0.9), R(0.45, 0.4, 0.95, 0.6), E(0.6, 0.1, 0.7, 0.35, 0.5)),
    Signature("arc-lance", "Arc Lance (Breacher)", R(0.05, 0.4, 0.95, 0.6), E(0.7, 0.1, 0.95, 0.9, 0.6)),
    Signature("flare-mortar", "Flare Mortar (Path Finder)", E(0.1, 0.1, 0.5, 0.9), R(0.5, 0.2, 0.9, 0.4), R(0.5, 0.6, 0.9, 0.8)),
    Gear("field-mask", "Field Mask", "mask", "high_end", "Alps Summit Armament", E(0.15, 0.1, 0.85, 0.9), E(0.3, 0.35, 0.45, 0.5, 0), E(0.55, 0.35, 0.7, 0.5, 0)),
    Gear("patrol-backpack", "Patrol Backpack", "backpack", "high_end", "Badger Tuff", R(0.2, 0.15, 0.8, 0.9), R(0.35, 0.05, 0.65, 0.15, 0.6)),
    Gear("plate-carrier", "Plate Carrier", "chest", "high_end", "Belstone Armory", R(0.1, 0.1, 0.9, 0.9), E(0.35, 0.0, 0.65, 0.3, 0)),
    Gear("work-gloves", "Work Gloves", "gloves", "high_end", "Brazos de Arcabuz", R(0.15, 0.4, 0.45, 0.9), R(0.55, 0.4, 0.85, 0.9), R(0.15, 0.1, 0.85, 0.4, 0.5)),
    Gear("drop-holster", "Drop Holster", "holster", "high_end", "Empress International", R(0.3, 0.1, 0.7, 0.9), E(0.2, 0.6, 0.8, 0.9, 0.6)),
    Gear("knee-guards", "Knee Guards", "kneepads", "high_end", "Fenris Group AB", E(0.1, 0.2, 0.45, 0.8), E(0.55, 0.2, 0.9, 0.8)),
    Gear("night-watch", "Night Watch", "mask", "named", "Gila Guard", R(0.2, 0.1, 0.8, 0.9), R(0.2, 0.45, 0.8, 0.55, 0)),
    Gear("stone-wall", "Stone Wall", "backpack", "named", "Grupo Sombra S.A.", R(0.05, 0.3, 0.95, 0.85), R(0.05, 0.5, 0.95, 0.6, 0.5)),
    Gear("long-road", "Long Road", "kneepads", "named", "Petrov Defense Group", R(0.15, 0.05, 0.4, 0.95), R(0.6, 0.05, 0.85, 0.95), E(0.15, 0.35, 0.4, 0.6, 0.5), E(0.6, 0.35, 0.85, 0.6, 0.5)),
    Gear("glass-heart", "Glass Heart", "chest", "exotic", "Providence Defense", E(0.1, 0.1, 0.9, 0.9), R(0.45, 0.1, 0.55, 0.9, 0.4)),
    Gear("ironbark-pack", "Ironbark Pack", "backpack", "gearset", "Ironbark", E(0.15, 0.25, 0.85, 0.95), R(0.3, 0.05, 0.7, 0.25, 0.6)),
    Gear("ironbark-vest", "Ironbark Vest", "chest", "gearset", "Ironbark", R(0.3, 0.05, 0.7, 0.95), R(0.05, 0.1, 0.95, 0.45, 0.7)),
    Gear("ironbark-gloves", "Ironbark Gloves", "gloves", "gearset", "Ironbark", E(0.1, 0.3, 0.45, 0.95), E(0.55, 0.3, 0.9, 0.95), R(0.25, 0.05, 0.75, 0.25, 0.5)),
    Skill("striker-drone", "Striker Drone", "Drone", E(0.2, 0.3, 0.8, 0.7), R(0.05, 0.2, 0.3, 0.3), R(0.7, 0.2, 0.95, 0.3)),
    Skill("mender-drone", "Mender Drone", "Drone", E(0.2, 0.3, 0.8, 0.7), R(0.05, 0.2, 0.3, 0.3), R(0.7, 0.2, 0.95, 0.3), R(0.45, 0.4, 0.55, 0.6, 0)),
    Skill("assault-turret", "Assault Turret", "Turret", R(0.25, 0.5, 0.75, 0.95), R(0.45, 0.1, 0.55, 0.5)),
    Skill("scanner-pulse", "Scanner Pulse", "Pulse", E(0.1, 0.1, 0.9, 0.9), E(0.3, 0.3, 0.7, 0.7, 0)),
];

// This runtime data entry holds the folder of the script run by dotnet run. Because of that, the
// pack lands beside this file whatever the working directory is.
var path = Path.Combine((string)AppContext.GetData("EntryPointFileDirectoryPath")!, "references.zip");
// File.Create replaces any existing pack. The using block closes the stream once Save returns.
using (var zip = File.Create(path))
    ReferencePack.Save(items, zip);
// With the list as it stands, this prints 28 items: 9 weapons, 2 signature weapons, 13 gear pieces
// and 4 skills.
Console.WriteLine($"{items.Length} items -> {path}");

/// <summary>
/// Round chooses the ellipse test over the rectangle test. The corners are fractions of the
/// picture, with the first corner top-left. Value is the gray level written into the float pixels;
/// the helpers default it to 1.
/// </summary>
record Shape(bool Round, double X0, double Y0, double X1, double Y1, double Value);
