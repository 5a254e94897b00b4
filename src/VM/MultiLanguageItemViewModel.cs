/*
 * Wraps one LanguageItemVO as a selectable language entry, passing Name, Selected and Language
 * straight through to it and raising a change notification on each set. Its command is created on
 * first read and can always execute. It asks the shared MultiLanguageViewModel to switch to this
 * entry's language with a restart requested.
 */
using evranex.com.magic.commands;
using evranex.com.magic.config;
using evranex.com.magic.vo;
using evranex.com.utils;
using MvvmFoundation.Wpf;
using System;
using System.Windows.Input;

namespace evranex.com.magic.vm
{
    public class MultiLanguageItemViewModel : ObservableObject
    {
        ICommand _objItemSelect = null;

        LanguageItemVO _objLanguageItemVO = null;

        public MultiLanguageItemViewModel(LanguageItemVO objLanguageItemVO)
        {
            _objLanguageItemVO = objLanguageItemVO;
        }

        public String Name
        {
            get { return _objLanguageItemVO.Name; }
            set { _objLanguageItemVO.Name = value; RaisePropertyChanged("Name"); }

        }

        public Boolean Selected
        {
            get { return _objLanguageItemVO.Selected; }
            set { _objLanguageItemVO.Selected = value; RaisePropertyChanged("Selected"); }
        }

        public enums.Languages Language
        {
            get { return _objLanguageItemVO.Language; }
            set { _objLanguageItemVO.Language = value; RaisePropertyChanged("Language"); }
        }

        public ICommand ItemSelect
        {
            get
            {
                if (_objItemSelect == null)
                {
                    // Created once and cached, so every reader of ItemSelect gets the same command
                    // instance.
                    _objItemSelect = new DelegateCommand(OnItemSelected, () => { return true; });
                }

                return _objItemSelect;
            }
        }

        private void OnItemSelected()
        {
            try
            {                
                // Passing true makes SetLanguage save the choice and relaunch the application, so
                // nothing after this call runs when it succeeds. A failure is logged and not
                // rethrown.
                MultiLanguageViewModel.Instance.SetLanguage(Language.ToString(), true);
            }
            catch (Exception ex)
            {
                HandleException.ExceptionLogging(Config.LogFile, "MultiLanguageItemViewModel :: OnItemSelected() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }
        }
    }
}
