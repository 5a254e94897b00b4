/*
 * Builds the list of languages offered to the user, keeps one of them marked as selected, and
 * saves a user's choice before relaunching the application. On first use, the single shared
 * instance walks the Languages enum and keeps each entry whose visibility flag is on. It then
 * restores the stored language from the database, or falls back to the first visible entry. Items
 * are held twice: a List used for lookups and an ObservableCollection with the same items in the
 * same order. Item commands call SetLanguage with restart requested, which stores the language,
 * starts a new process and exits this one.
 */
using evranex.com.magic.commands;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.model;
using evranex.com.magic.vo;
using evranex.com.utils;
using evranex.Properties;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;

namespace evranex.com.magic.vm
{
    public class MultiLanguageViewModel : ObservableObject
    {
        /// <summary>
        /// Holds the same item objects as _objMultiLanguageItems, in the same order. Being
        /// observable, its inserts and the Clear in CreateView raise collection change
        /// notifications.
        /// </summary>
        ObservableCollection<MultiLanguageItemViewModel> _objOCMultiLanguageItems = new ObservableCollection<MultiLanguageItemViewModel>();

        bool _visibility = false;

        /// <summary>
        /// Lookup list searched by SetLanguage, ApplyLanguage and GetLanguage. It is null until
        /// CreateLanguagesList first runs, which happens inside the constructor.
        /// </summary>
        List<MultiLanguageItemViewModel> _objMultiLanguageItems = null;

        /// <summary>
        /// Shared instance, set by the constructor itself. Whichever runs first, Instance or a
        /// direct new, creates it, and any later direct new throws.
        /// </summary>
        static MultiLanguageViewModel _objMultiLanguageViewModel = null;

        public MultiLanguageViewModel()
        {
            if (_objMultiLanguageViewModel != null)
            {
                throw new InvalidOperationException("MultiLanguageViewModel can be only accessed using Instance static member");
            }

            // Assigned before the list is built, so any code reached during CreateLanguagesList
            // that reads Instance, such as a PopulateMultilanguageView handler, gets this object
            // instead of constructing a second one.
            _objMultiLanguageViewModel = this;

            CreateLanguagesList();
        }

        /// <summary>
        /// Raised at the end of every CreateLanguagesList run, including the run inside the
        /// constructor and runs that logged an exception. A subscriber must therefore be attached
        /// before Instance is first read to see the first population.
        /// </summary>
        public static event EventHandler PopulateMultilanguageView;

        public static MultiLanguageViewModel Instance
        {
            get
            {
                if (_objMultiLanguageViewModel == null)
                {
                    _objMultiLanguageViewModel = new MultiLanguageViewModel();
                }

                return _objMultiLanguageViewModel;
            }
        }

        /// <summary>
        /// Returns the lookup list itself, not a copy, so a caller's changes to it affect
        /// SetLanguage and GetLanguage.
        /// </summary>
        public List<MultiLanguageItemViewModel> MultiLanguageItems
        {
            get
            {
                return _objMultiLanguageItems;
            }
        }

        public ObservableCollection<MultiLanguageItemViewModel> OCMultiLanguageItems
        {
            get
            {
                return _objOCMultiLanguageItems;
            }
        }

        public bool Visibility
        {
            get { return _visibility; }
            set { _visibility = value; RaisePropertyChanged("Visibility"); }
        }

        private void CreateLanguagesList()
        {
            try
            {
                // count is the insertion index into the observable collection and grows only for
                // visible languages, so Insert(count++) always appends. For example, if only the
                // first and third enum values are visible, they land at indices 0 and 1.
                int count = 0;

                _objMultiLanguageItems = new List<MultiLanguageItemViewModel>();

                // Enum.GetValues yields values in ascending numeric order, which fixes the display
                // order and makes the first visible value the fallback language in ApplyLanguage.
                foreach (evranex.com.magic.enums.Languages type in Enum.GetValues(typeof(evranex.com.magic.enums.Languages)))
                {
                    bool bVisibility = false;

                    string strName = string.Empty;

                    // Each language pairs a ComponentVisibilityManager flag with a display name
                    // from Resources. An enum value without its own case takes the EnglishUs flag
                    // and name.
                    switch (type)
                    {
                        case Languages.Arebic:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.ArebicLanguageVisibility;
                                strName = Resources.AREBIC_LANGUAGE_TEXT;
                                break;
                            }


                        case Languages.Chinese:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.ChineseLanguageVisibility;
                                strName = Resources.CHINESE_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.Dutch:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.DutchLanguageVisibility;
                                strName = Resources.DUTCH_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.German:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.GermanLanguageVisibility;
                                strName = Resources.GERMAN_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.Hindi:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.HindiLanguageVisibility;
                                strName = Resources.HINDI_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.Italian:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.ItalianLanguageVisibility;
                                strName = Resources.ITALIAN_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.Japanese:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.JapaneseLanguageVisibility;
                                strName = Resources.JAPANESE_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.Korean:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.KoreanLanguageVisibility;
                                strName = Resources.KOREAN_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.Urdu:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.UrduLanguageVisibility;
                                strName = Resources.URDU_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.French:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.FrechLanguageVisibility;
                                strName = Resources.FRENCH_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.Spanish:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.SpanishLanguageVisibility;
                                strName = Resources.SPANISH_LANGUAGE_TEXT;
                                break;
                            }

                        case Languages.EnglishUs:
                        default:
                            {
                                bVisibility = ComponentVisibilityManager.Instance.EnglishUsLanguageVisibility;
                                strName = Resources.ENGLISH_US_LANGUAGE_TEXT;
                                break;
                            }
                    }

                    // Hidden languages get no item at all, so SetLanguage and ApplyLanguage can
                    // never select them.
                    if (bVisibility)
                    {
                        MultiLanguageItemViewModel objLanguageItem = new MultiLanguageItemViewModel(new LanguageItemVO() { Name = strName, Selected = false, Language = type });
                        _objMultiLanguageItems.Add(objLanguageItem);
                        _objOCMultiLanguageItems.Insert(count++, objLanguageItem);
                    }

                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "MultiLanguageViewModel :: CreateLanguagesList() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
            finally
            {

                // Runs even after a logged exception, so languages added before the failure still
                // get a selection. With no visible language, ApplyLanguage is skipped because it
                // indexes item 0.
                if (_objMultiLanguageItems.Count > 0)
                {
                    ApplyLanguage();
                }
            }

            if (PopulateMultilanguageView != null)
                PopulateMultilanguageView(this, new EventArgs());
        }

        private void ApplyLanguage()
        {
            try
            {
                string strLanguageName = string.Empty;
                DataSet dataSet = DatabaseManager.Instance.FetchAppliedLanguage();
                // A null dataset leaves every item unselected.
                if (dataSet != null)
                {
                    DataRowCollection dataRowColl = dataSet.Tables["LanguageApplied"].Rows;
                    // Each row overwrites strLanguageName, so the last row's Language value wins.
                    // An empty table leaves the name empty.
                    foreach (DataRow row in dataRowColl)
                    {
                        strLanguageName = row["Language"].ToString();
                    }

                    if (String.IsNullOrEmpty(strLanguageName))
                    {
                        SetLanguage(MultiLanguageItems[0].Language.ToString(), false);
                    }
                    else
                    {
                        // The stored value is compared with the enum name, case-sensitively. A
                        // stored language that is unknown or now hidden falls back to the first
                        // visible item. Restoring passes false, so startup never triggers another
                        // restart.
                        MultiLanguageItemViewModel objAppliedItem = MultiLanguageItems.Find(objItem => objItem.Language.ToString() == strLanguageName) ?? MultiLanguageItems[0];
                        SetLanguage(objAppliedItem.Language.ToString(), false);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "MultiLanguageViewModel :: ApplyLanguage() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }

        private void UpdateSelectedLanguage(string strLanguageName)
        {
            string strLanguageCode = GetLanguageCode(strLanguageName);
            // GetLanguageCode returns empty only after a logged exception, for example on a null
            // name. In that case the stored language is left untouched.
            if (!String.IsNullOrEmpty(strLanguageCode))
            {
                DatabaseManager.Instance.DeleteLanguage();
                DatabaseManager.Instance.InsertLanguage(strLanguageCode, strLanguageName);
            }
        }

        public void SetLanguage(string strSelectedLanguage, bool bRestartApp)
        {
            // All items are cleared first so that at most one stays selected. A name matching no
            // visible item leaves none selected.
            foreach (MultiLanguageItemViewModel objItem in MultiLanguageItems)
            {
                objItem.Selected = false;
            }
            // Matching uses the exact, case-sensitive enum name, so "German" matches but "german"
            // does not.
            MultiLanguageItemViewModel objCurrentLanguage = MultiLanguageItems.Find(objItem => objItem.Language.ToString().Equals(strSelectedLanguage));

            if (objCurrentLanguage != null)
            {
                objCurrentLanguage.Selected = true;
            }

            // On the restart path the choice is stored before the new process starts, so that
            // process can restore it through ApplyLanguage. Environment.Exit(0) then ends this
            // one. Calls from ApplyLanguage pass false and skip this block.
            if (bRestartApp)
            {
                UpdateSelectedLanguage(objCurrentLanguage.Language.ToString());
                // The executable path joins Config.ApplicationPath and Config.ApplicationName with
                // a backslash and appends .exe. For example, D:\Tools and Demo give
                // D:\Tools\Demo.exe.
                System.Diagnostics.Process.Start(Config.ApplicationPath + "\\" + Config.ApplicationName + ".exe");
                Environment.Exit(0);
            }
        }
        
        public string GetLanguage()
        {            
            string strCurrentSelectedLanguage = "";

            try
            {                
                // Returns an empty string when the multi-language feature is hidden, when no item
                // is selected, or after a logged exception. Callers must therefore treat empty as
                // "no language".
                if (ComponentVisibilityManager.Instance.MultiLanguageVisibility)
                {
                    MultiLanguageItemViewModel currentLanguage = MultiLanguageItems.Find(objMultiLanguageItemViewModel => objMultiLanguageItemViewModel.Selected == true);
                    if (currentLanguage != null)
                    {
                        strCurrentSelectedLanguage = currentLanguage.Language.ToString();
                    }
                }             
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "MultiLanguageViewModel :: GetLanguage() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }

            return strCurrentSelectedLanguage;
        }

        public string GetLanguageCode(string strLanguageName)
        {
            string strLanguageCode = string.Empty;
            try
            {
                // The name is lowercased before comparison, so "Dutch" and "DUTCH" both give
                // nl-NL. Any unmatched name, including an empty one, gives en-US. A null name
                // throws inside the try, is logged, and the method returns an empty string.
                switch (strLanguageName.ToLower())
                {
                    case "arebic":
                        {
                            strLanguageCode = "ar-SA";
                            break;
                        }

                    case "chinese":
                        {
                            strLanguageCode = "zh-CN";
                            break;
                        }

                    case "dutch":
                        {
                            strLanguageCode = "nl-NL";
                            break;
                        }

                    case "german":
                        {
                            strLanguageCode = "de-DE";
                            break;
                        }

                    case "hindi":
                        {
                            strLanguageCode = "hi-IN";
                            break;
                        }

                    case "italian":
                        {
                            strLanguageCode = "it-IT";
                            break;
                        }

                    case "japanese":
                        {
                            strLanguageCode = "ja-JP";
                            break;
                        }

                    case "korean":
                        {
                            strLanguageCode = "ko-KR";
                            break;
                        }

                    case "urdu":
                        {
                            strLanguageCode = "ur-PK";
                            break;
                        }

                    case "french":
                        {
                            strLanguageCode = "fr-fr";
                            break;
                        }

                    case "spanish":
                        {
                            strLanguageCode = "es-ES";
                            break;
                        }

                    case "englishus":
                    default:
                        {
                            strLanguageCode = "en-US";
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "MultiLanguageViewModel :: GetLanguageCode() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }

            return strLanguageCode;
        }

        /// <summary>
        /// To refresh Multilanguage View
        /// </summary>
        public void CreateView()
        {
            // Both collections are emptied before rebuilding. CreateLanguagesList assigns a new
            // List but only inserts into the existing observable collection, so skipping the clear
            // would duplicate entries there. The rebuild also reapplies the stored language and
            // raises PopulateMultilanguageView again.
            _objOCMultiLanguageItems.Clear();
            _objMultiLanguageItems.Clear();
            CreateLanguagesList();
        }
    }
}
