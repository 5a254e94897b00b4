/*
 * Copies per-language visibility flags from a late-bound settings object into Config, then builds
 * the multi-language view and notifies LoadLanguages subscribers.
 */
using MvvmFoundation.Wpf;
using evranex.com.magic.model;
using evranex.com.magic.config;
using System.Windows;
using FocusVMLib;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        private void CreateMultilanguageView(dynamic objDynamic)
        {
            // Member names are resolved at runtime exactly as spelled, so a missing member fails
            // only when this runs; the arguments are positional, so their order must match the
            // parameter order of UpdateMultilanguageVisibility.
            Config.UpdateMultilanguageVisibility(
                objDynamic.MultiLanguageVisibility.visibilty.Value,
                objDynamic.ArabicLanguageVisibilty.visibilty.Value,
                objDynamic.ChineeseLanguageVisibilty.visibilty.Value,
                objDynamic.DutchLanguageVisibilty.visibilty.Value,
                objDynamic.EnglishUSLanguageVisibilty.visibilty.Value,
                objDynamic.FrenchLanguageVisibilty.visibilty.Value,
                objDynamic.GermanLanguageVisibilty.visibilty.Value,
                objDynamic.HindiLanguageVisibilty.visibilty.Value,
                objDynamic.ItalianLanguageVisibilty.visibilty.Value,
                objDynamic.JapaneeseLanguageVisibilty.visibilty.Value,
                objDynamic.KoreanLanguageVisibilty.visibilty.Value,
                objDynamic.SpanishLanguageVisibilty.visibilty.Value,
                objDynamic.UrduLanguageVisibilty.visibilty.Value);
            // Runs after the flags are stored in Config.
            MultiLanguageViewModel.Instance.CreateView();
            // The null check skips raising the event when nothing is subscribed; handlers receive
            // null sender and arguments.
            if (LoadLanguages!=null)
                LoadLanguages(null, null);
        }
    }
}
