/*
 * Checks that the component update window's views agree with the code and the resources they use.
 * Every property the view model raises for a progress update and an error must appear as a binding
 * path in the main or progress-detail view. Total and Current are the exceptions. Each text key
 * the main view and the exit dialog refer to must also exist in at least one of the two skin
 * dictionaries the launcher loads.
 */
using MineVan.KRComponentUpdate.KRModel;
using MineVan.KRConfig;
using SkinRes.Tests;

namespace MineVan.Tests;

public class KRComponentUpdateViewTests
{
    [Fact]
    public void UpdateWindowViews_BindWhatTheManagerSets_AndTheirKeysStandInTheLoadedDictionaries()
    {
        // What KRWebViewComponentUpdateManager raises on the view model: a progress snapshot,
        // then an error.
        var viewModel = new KRMainViewModel();
        // A set, so a property raised more than once is checked only once.
        var raised = new HashSet<string>();
        viewModel.PropertyChanged += (_, e) => raised.Add(e.PropertyName!);
        viewModel.Update(new KRProgressModelData { Stage = "Downloading", Total = 100, Current = 40, Speed = 10 });
        viewModel.ShowError("Download failed");
        // Total and Current are read back by the manager and shown through ProgressDetail.
        raised.ExceptWith(new[] { nameof(KRMainViewModel.Total), nameof(KRMainViewModel.Current) });

        // Compiled views keyed by lower-case resource path.
        var views = KRBaml.ReadEntries(typeof(KRMainViewModel).Assembly);
        var mainView = views["krcomponentupdate/krview/krmainview.baml"];
        var detailView = views["krcomponentupdate/krview/krprogressdetailview.baml"];
        foreach (var property in raised)
        {
            // The property name is the failure message, so a missing binding names itself.
            Assert.True(KRBaml.ContainsBindingPath(mainView, property) || KRBaml.ContainsBindingPath(detailView, property), property);
        }

        // The launcher merges its own skin and the updater skin (App_Startup).
        KRTestLauncher.EnsureInit();
        // Each dictionary type comes from the object its skin factory creates. The updater skin is
        // the one the resolver picks.
        var loaded = new[]
        {
            KRBaml.LoadedDictionary(MineVan.SkinRes.KRResourceFactory.Create().GetType(), out _),
            KRBaml.LoadedDictionary(MineVanUpdater.SkinRes.KRResourceFactory.Create(KRUpdaterSkinResolver.Resolve()).GetType(), out _),
        };
        var exitDialog = views["krcomponentupdate/krview/krexitconfirmdlg.baml"];
        var keys = new[] { (mainView, "RetryText"), (exitDialog, "ExitConfirmTip"), (exitDialog, "ExitConfirmContent"),
            (exitDialog, "ContinueUpdateText"), (exitDialog, "ExitUpdateText") };
        foreach (var (view, key) in keys)
        {
            Assert.True(KRBaml.ContainsString(view, key), key);
            // A key only has to exist in one of the two dictionaries.
            Assert.Contains(loaded, dictionary => KRBaml.ContainsString(dictionary, key));
        }
    }
}
