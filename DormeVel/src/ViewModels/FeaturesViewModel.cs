using CommunityToolkit.Mvvm.ComponentModel;
using DormeVel.Core.Modules;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>The features list on the Settings page: every module with its switch.</summary>
public sealed class FeaturesViewModel
{
    public FeaturesViewModel(MainViewModel main)
    {
        Items = AppModules.All.Select(m => new FeatureViewModel(main, m)).ToArray();
        main.Modules.Changed += (_, _) =>
        {
            foreach (var item in Items) item.Refresh();
        };
    }

    public IReadOnlyList<FeatureViewModel> Items { get; }
}

/// <summary>One module's row: what it is, whether it's chosen, and whether it runs.</summary>
public sealed class FeatureViewModel(MainViewModel main, AppModule module) : ObservableObject
{
    public AppModule Module => module;

    /// <summary>The player's choice; setting it saves it through <see cref="MainViewModel.SetModule"/>,
    /// then refreshes the row, since the running set (and so Changed) may stay as it was.</summary>
    public bool IsChosen
    {
        get => main.Modules.IsChosen(module);
        set
        {
            main.SetModule(module, value, "settings");
            Refresh();
        }
    }

    /// <summary>Chosen, released and with what it needs running.</summary>
    public bool IsOn => main.Modules.IsOn(module);

    public void Refresh() => OnPropertyChanged(string.Empty);
}
