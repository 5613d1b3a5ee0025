using System;
using DormeVel.Core.Events;
using DormeVel.Core.Loadouts;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>Visual category for an event line — drives the icon and colour in the event feed.</summary>
public enum EventTone
{
    Default,
    Key,
    Loot,
    Item,
    Named,
    Exotic,
    Banner,
    Goal,
    Xp,
    Chat,
    Junk,
}

/// <summary>One detected game event, as shown in the in-game window's event feed.</summary>
public sealed class EventItemViewModel
{
    public EventItemViewModel(DateTimeOffset at, GameEventKind kind, string text, string? title = null,
        string? detail = null, string? amount = null, EventTone? tone = null, string? icon = null)
    {
        At = at;
        Icon = icon;
        Kind = kind;
        Text = text;
        // Title falls back to the full text and Detail to the kind's pill label. KindLabel reads
        // Kind, which is why Kind is assigned before this.
        Title = title ?? text;
        Detail = detail ?? KindLabel;
        Amount = amount;
        // An explicit tone wins. Otherwise the tone follows from the kind, and Item and any
        // unlisted kind get Item.
        Tone = tone ?? kind switch
        {
            GameEventKind.Xp => EventTone.Xp,
            GameEventKind.Key => EventTone.Key,
            GameEventKind.Resource => EventTone.Loot,
            GameEventKind.Banner => EventTone.Banner,
            GameEventKind.Goal => EventTone.Goal,
            GameEventKind.Received => EventTone.Chat,
            _ => EventTone.Item,
        };
    }

    /// <summary>When the app picked it up.</summary>
    public DateTimeOffset At { get; }

    /// <summary>Local-time stamp (HH:mm:ss) for display.</summary>
    public string Time => At.ToLocalTime().ToString("HH:mm:ss");

    /// <summary>Short local-time stamp (HH:mm) — the pill uses this.</summary>
    public string ShortTime => At.ToLocalTime().ToString("HH:mm");

    public GameEventKind Kind { get; }

    /// <summary>The event's full description.</summary>
    public string Text { get; }

    /// <summary>Display title (the activity or item name).</summary>
    public string Title { get; }

    /// <summary>A short qualifier under the title — "Picked up", "XP award", "Key", "Objective"….</summary>
    public string Detail { get; }

    /// <summary>The big number, if any — e.g. the XP gained.</summary>
    public string? Amount { get; }

    /// <summary>Visual category for colouring/icon.</summary>
    public EventTone Tone { get; }

    /// <summary>The game's own icon for this item, if we have it (shown instead of the generic glyphs).</summary>
    public string? Icon { get; }

    /// <summary>That icon loaded as an image, or <c>null</c> when there isn't one (the glyph stands in then).</summary>
    public System.Windows.Media.ImageSource? GameIcon => LootIconImages.Get(Icon);

    /// <summary>Whether <see cref="GameIcon"/> is there to bind against.</summary>
    public bool HasGameIcon => GameIcon is not null;

    /// <summary>The category as a short pill.</summary>
    public string KindLabel => Kind switch
    {
        GameEventKind.Item => "Item",
        GameEventKind.Key => "Key",
        GameEventKind.Resource => "Loot",
        GameEventKind.Xp => "XP",
        GameEventKind.Goal => "Goal",
        GameEventKind.Banner => "Event",
        GameEventKind.Received => "Chat",
        _ => "",
    };

    public static EventItemViewModel From(GameEvent e, ItemCatalog catalog)
    {
        // Rarity is looked up only for non-junk items. Junk and every other kind stay at None, so
        // junk never shows as Named or Exotic.
        var rarity = e.Kind == GameEventKind.Item && !e.Junk ? catalog.Rarity(e.Name) : ItemRarity.Unknown;
        // Only these kinds try a game icon. Xp, Banner and Goal always use the generic glyph.
        var icon = e.Kind is GameEventKind.Item or GameEventKind.Key or GameEventKind.Resource or GameEventKind.Received
            ? LootIcons.For(e.Name) : null;
        switch (e.Kind)
        {
            case GameEventKind.Item:
                return new EventItemViewModel(e.At, e.Kind, e.Describe(), title: e.Name,
                    detail: e.Junk ? "Marked as junk" : rarity == ItemRarity.Named ? "Named item" : rarity == ItemRarity.Exotic ? "Exotic" : "Picked up",
                    tone: e.Junk ? EventTone.Junk : rarity == ItemRarity.Named ? EventTone.Named : rarity == ItemRarity.Exotic ? EventTone.Exotic : EventTone.Item,
                    icon: icon);
            case GameEventKind.Xp:
                return new EventItemViewModel(e.At, e.Kind, e.Describe(), title: e.Name, detail: "XP award",
                    amount: e.Amount is { } xp ? "+" + Format.Number(xp) : null);
            case GameEventKind.Key:
                return new EventItemViewModel(e.At, e.Kind, e.Describe(), title: e.Name, detail: "Key",
                    amount: "+" + (e.Amount ?? 1).ToString(), icon: icon);
            case GameEventKind.Resource:
                return new EventItemViewModel(e.At, e.Kind, e.Describe(), title: e.Name, detail: "Loot",
                    amount: "+" + (e.Amount ?? 1).ToString(), icon: icon);
            case GameEventKind.Banner:
                return new EventItemViewModel(e.At, e.Kind, e.Describe(), title: e.Name, detail: "Announcement");
            case GameEventKind.Goal:
                return new EventItemViewModel(e.At, e.Kind, e.Describe(), title: e.Name, detail: "Objective");
            case GameEventKind.Received:
                // The chat title is the whole described line rather than the name, so it matches
                // Text.
                return new EventItemViewModel(e.At, e.Kind, e.Describe(), title: e.Describe(), detail: "Chat", icon: icon);
            default:
                // Unlisted kinds get the default title, an empty detail and the Item tone.
                return new EventItemViewModel(e.At, e.Kind, e.Describe());
        }
    }
}
