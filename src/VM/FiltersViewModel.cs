/*
 * Keeps the single shared list of filter groups for the filter panel, filled from the server's
 * filter reply or, when that reply is not a success, from a copy saved on disk. A server reply
 * comes in through the ServiceManager fetch event subscribed in the constructor and reaches
 * PopulateFilterInfo. That method saves a successful reply, inserts one FilterViewModel per
 * content filter, then either adds the built-in download group or re-enters itself with the saved
 * copy. Each child group reports selection changes back so Clear All can be shown or hidden.
 * LoadFilterView and Dispose raise the PopulateFilterView and DisposeFilterView events on the UI
 * dispatcher, and a static flag records whether the view is loaded.
 */
using MvvmFoundation.Wpf;
using evranex.com.magic.commands;
using evranex.com.magic.config;
using evranex.com.magic.events;
using evranex.com.magic.model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using evranex.com.utils;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Threading;
using System.Linq;
namespace evranex.com.magic.vm
{
    public class FiltersViewModel : ObservableObject
    {
        /// <summary>
        /// Backing list for Filters; PopulateFilterInfo inserts into it at iIndex and Dispose
        /// empties it.
        /// </summary>
        private ObservableCollection<FilterViewModel> _objAllFilterChild = new ObservableCollection<FilterViewModel>();

        private ICommand _cmdClearAll;

        private bool _bClearAllVisibility;

        private bool _bNoFilterVisibility;

        private bool _bFilterViewVisibility;

        private bool _bFilterCloseBtnVisibility;

        /// <summary>
        /// Static, so the loaded state belongs to the type; it is set true once UpdateFilterView
        /// has raised PopulateFilterView, set false in Dispose, and gates LoadFilterView.
        /// </summary>
        private static bool _bFilterViewLoaded = false;

        public bool FilterManipulation;

        private event EventHandler _populateFilterView;

        public event EventHandler PopulateFilterView
        {
            add
            {
                EventHandler objFilterEvent;
                EventHandler objFilterEventOrg;
                EventHandler objNewFilterEvent;
                objFilterEvent = _populateFilterView;
                // Lock-free subscribe: the handler is combined into a snapshot of the field and
                // swapped in only if the field still holds that snapshot; if another thread
                // changed it meanwhile, CompareExchange returns the newer value and the loop
                // retries with it.
                do
                {
                    objFilterEventOrg = objFilterEvent;
                    objNewFilterEvent = (EventHandler)Delegate.Combine(objFilterEventOrg, value);

                    objFilterEvent = System.Threading.Interlocked.CompareExchange(ref _populateFilterView, objNewFilterEvent, objFilterEventOrg);
                }
                while (objFilterEvent != objFilterEventOrg);
            }
            remove
            {
                EventHandler objFilterEvent;
                EventHandler objFilterEventOrg;
                EventHandler objNewFilterEvent;
                objFilterEvent = _populateFilterView;
                // Same retry loop as add, using Delegate.Remove; removing a handler that was never
                // added leaves the list as it was.
                do
                {
                    objFilterEventOrg = objFilterEvent;
                    objNewFilterEvent = (EventHandler)Delegate.Remove(objFilterEventOrg, value);
                    objFilterEvent = System.Threading.Interlocked.CompareExchange(ref _populateFilterView, objNewFilterEvent, objFilterEventOrg);
                }
                while (objFilterEvent != objFilterEventOrg);
            }
        }

        private event EventHandler _disposeFilterView;

        public event EventHandler DisposeFilterView
        {
            add
            {
                EventHandler objFilterEvent;
                EventHandler objFilterEventOrg;
                EventHandler objNewFilterEvent;
                objFilterEvent = _disposeFilterView;
                // Same compare-and-swap pattern as PopulateFilterView, applied to the dispose
                // event.
                do
                {
                    objFilterEventOrg = objFilterEvent;
                    objNewFilterEvent = (EventHandler)Delegate.Combine(objFilterEventOrg, value);

                    objFilterEvent = System.Threading.Interlocked.CompareExchange(ref _disposeFilterView, objNewFilterEvent, objFilterEventOrg);
                }
                while (objFilterEvent != objFilterEventOrg);
            }
            remove
            {
                EventHandler objFilterEvent;
                EventHandler objFilterEventOrg;
                EventHandler objNewFilterEvent;
                objFilterEvent = _disposeFilterView;
                do
                {
                    objFilterEventOrg = objFilterEvent;
                    objNewFilterEvent = (EventHandler)Delegate.Remove(objFilterEventOrg, value);
                    objFilterEvent = System.Threading.Interlocked.CompareExchange(ref _disposeFilterView, objNewFilterEvent, objFilterEventOrg);
                }
                while (objFilterEvent != objFilterEventOrg);
            }
        }

        private static FiltersViewModel _objFilters;

        public static FiltersViewModel Instance
        {
            get
            {
                // Created on first access; every later access returns the same object.
                if (_objFilters == null)
                {
                    _objFilters = new FiltersViewModel();
                }
                return _objFilters;
            }
        }

        private FiltersViewModel()
        {
            // Reached only through Instance while _objFilters is still null, so the subscription
            // to the server's filter fetch is made once; the throw blocks a second construction.
            if (_objFilters == null)
            {
                ServiceManager.Instance.OnFilterInfoFetched += new EventHandler<RestServiceResponseEventArgs>(OnFilterInfoReceived);
            }
            else
            {
                throw new InvalidOperationException("Filters Can not be instantiated more than once.");
            }
        }

        public bool NoFilterVisibility
        {
            get
            {
                return _bNoFilterVisibility;
            }
            set
            {
                _bNoFilterVisibility = value;
                RaisePropertyChanged("NoFilterVisibility");
            }
        }

        public ObservableCollection<FilterViewModel> Filters
        {
            get
            {
                return _objAllFilterChild;
            }
            set
            {
                _objAllFilterChild = value;
            }
        }

        /// <summary>
        /// Position where the next filter group is inserted; it advances with each insert and is
        /// reset to 0 when a pass ends or fails, so a pass adding two server groups and the
        /// download group fills positions 0, 1 and 2.
        /// </summary>
        public int iIndex;

        private int _iSelectedFilters = new int();

        public int SelectedFilters
        {
            get { return _iSelectedFilters; }
            set
            {
                _iSelectedFilters = value;
            }
        }

        public bool FilterViewLoaded
        {
            get { return _bFilterViewLoaded; }
            private set { _bFilterViewLoaded = value; }
        }

        public bool FilterViewVisibility
        {
            get
            {
                return _bFilterViewVisibility;
            }
            set
            {
                _bFilterViewVisibility = value;
                RaisePropertyChanged("FilterViewVisibility");
            }
        }

        public bool FilterCloseBtnVisibility
        {
            get
            {
                return _bFilterCloseBtnVisibility;
            }
            set
            {
                _bFilterCloseBtnVisibility = value;
                RaisePropertyChanged("FilterCloseBtnVisibility");
            }
        }

        public ICommand ClearAll
        {
            get
            {
                if (_cmdClearAll == null)
                {
                    // Can-execute always returns true, so the command stays enabled;
                    // ClearAllVisibility decides whether it is shown.
                    _cmdClearAll = new DelegateCommand(OnClearAll, () => true);
                }
                return _cmdClearAll;
            }
        }

        public bool ClearAllVisibility
        {
            get
            {
                return _bClearAllVisibility;
            }
            set
            {
                _bClearAllVisibility = value;
                RaisePropertyChanged("ClearAllVisibility");
            }
        }

        private void OnClearAll()
        {
            // Deselects every option in every group.
            foreach (FilterViewModel filter in Filters)
            {
                filter.OnDeselectAllClick();
            }
        }

        private void OnCheckClearAllVisibility(Object sender, EventArgs e)
        {
           // Clear All is shown when at least one button in any group is selected; with no groups
           // or no selection it is hidden.
           FilterViewModel selectedFilter = Filters.FirstOrDefault(filter => filter.FilterButtons.Any(buttons => buttons.Selected));
           if (selectedFilter != null)
           {
               ClearAllVisibility = true;
           }
           else
           {
               ClearAllVisibility = false;
           }
        }


        private void OnFilterInfoReceived(Object sender, RestServiceResponseEventArgs e)
        {
            // Passing true marks the data as a live server reply, so a success is saved and
            // anything else falls back to the saved copy.
            PopulateFilterInfo(e.Response, true);
        }

        /// <summary>
        /// object for json 
        /// {
        /// "filterList":
        /// [{"id":"Downloaded","name":"Downloaded","range":"Downloaded"},{"id":"PendingDownload","name":"Pending Download","range":"PendingDownload"}],"id":"DownloadStatus","title":"Download Status"
        /// }
        /// </summary>
        private void PopulateFilterInfo (dynamic objDynamic,bool bCheckPersistent)
        {
            try
            {
                // Passed to each FilterViewModel: true for groups from the server, false for the
                // built-in download group.
                bool bFlag = true;
                // The JSON text lets the "userAccSrvRes" and "contentFilter" checks be plain
                // substring tests; a null input gives an empty string and goes straight to the
                // step below.
                string strContent = objDynamic != null ? objDynamic.ToString() : "";


                if (!string.IsNullOrEmpty(strContent) && strContent.Contains("userAccSrvRes"))
                {
                     if(objDynamic.userAccSrvRes.code == 200) {

                         if (bCheckPersistent)
                         {
                             // Clearing the flag stops a second save and sends the step below to
                             // the final branch instead of loading the saved copy.
                             bCheckPersistent = false;
                             // The whole reply, wrapper included, is saved so the copy can later
                             // pass through this same method.
                             SaveFilterInfo(objDynamic.ToString()); //save the downloaded file in local folder
                         }
                         NoFilterVisibility = false;
                         strContent = objDynamic.userAccSrvRes.ToString();
                         if (strContent.Contains("contentFilter"))
                         {
                             if (objDynamic.userAccSrvRes.contentFilter.Count != 0)
                             {
                                 foreach (var objContentFilter in objDynamic.userAccSrvRes.contentFilter)
                                 {
                                     // A group is skipped only when its id is "teacherResources"
                                     // and its title contains "resource" in any letter case; every
                                     // other group is added.
                                     if (objContentFilter.id != "teacherResources" || !objContentFilter.title.ToString().ToLower().Contains("resource"))
                                     {
                                         bFlag = true;
                                         FilterViewModel objFilter = new FilterViewModel(objContentFilter, bFlag);
                                         // Each group reports selection changes so the Clear All
                                         // button can be shown or hidden.
                                         objFilter.CheckClearAllVisibility += OnCheckClearAllVisibility;
                                         _objAllFilterChild.Insert(iIndex++, objFilter);
                                     }
                                 }
                             }
                         }
                         
                         
                     }
                }

                {

                    // False here after a successful live reply or while reading the saved copy;
                    // still true only for a live reply without userAccSrvRes or without code 200,
                    // which then loads the saved copy.
                    if (!bCheckPersistent)
                    {
                        if (ComponentVisibilityManager.Instance.DownloadFilterVisibility)
                        {
                            bFlag = false;

                            // Built-in Download Status group with Downloaded and Pending Download
                            // options, added after the server groups when the download filter is
                            // enabled.
                            dynamic objContentFilters = JsonConvert.DeserializeObject("{\"filterList\":[{\"id\":\"Downloaded\",\"name\":\"Downloaded\",\"range\":\"Downloaded\"},{\"id\":\"PendingDownload\",\"name\":\"Pending Download\",\"range\":\"PendingDownload\"}],\"id\":\"DownloadStatus\",\"title\":\"Download Status\"}");
                            FilterViewModel objFilter = new FilterViewModel(objContentFilters, bFlag);
                            objFilter.CheckClearAllVisibility += OnCheckClearAllVisibility;
                            _objAllFilterChild.Insert(iIndex++, objFilter);
                        }
                        else
                        {
                            // With the download group off, the no-filter message appears only if
                            // nothing at all was added.
                            if (_objAllFilterChild.Count == 0)
                            {
                                NoFilterVisibility = true;
                            }
                        }
                        // Pass finished; the next population starts inserting at the top again.
                        iIndex = 0;
                    }
                    else
                    {
                        // Re-enters this method with false using the saved copy, so that pass ends
                        // with the download step and the index reset.
                        PopulatePersistentFilterInfo();
                    }

                }
            }
            catch (Exception ex)
            {
                // Resets the insert position so a later pass does not carry on from a
                // half-finished one.
                iIndex = 0;
                HandleException.ExceptionLogging(Config.LogFile, "FiltersViewModel :: PopulateFilterInfo() " + ex.Message, ex.StackTrace, Config.WriteLog);
            }


        }

        private void SaveFilterInfo(string strFilterInfo)
        {
            try
            {
                // The folder is created if needed and any old file removed, so the new file holds
                // only this reply.
                if (!Directory.Exists(Config.UserResourcePath))
                {
                    Directory.CreateDirectory(Config.UserResourcePath);
                }

                // Delete the file if it exists.
                if (File.Exists(Config.FilterInfo))
                {
                    File.Delete(Config.FilterInfo);
                }

                // Create the file.
                using (FileStream fs = File.Create(Config.FilterInfo))
                {
                    // Only the string's bytes are written; GetBytes does not add a byte order
                    // mark.
                    byte[] info = new UTF8Encoding(true).GetBytes(strFilterInfo.ToString());
                    fs.Write(info, 0, info.Length);
                }

            }
            catch (Exception e)
            {
                // Failures are logged and swallowed; filters already built in memory are
                // unaffected.
                HandleException.ExceptionLogging(Config.LogFile, "FiltersViewModel ==> SaveFilterInfo() ::: " + e.Message, string.Empty, Config.WriteLog);
            }
        }

        private void UpdateFilterView(object sender, EventArgs e)
        {
            // Runs once, one second after LoadFilterView; the timer is stopped and unhooked first
            // so the tick cannot repeat.
            DispatcherTimer objTimer = (DispatcherTimer)sender;
            objTimer.Stop();
            objTimer.Tick -= UpdateFilterView;

            // Invoke blocks until the UI thread has raised PopulateFilterView and marked the view
            // loaded, and only then is the popup timer started.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                         (Action)delegate()
                         {
                             {
                                 if (_populateFilterView != null)
                                 {
                                     _populateFilterView(this, new EventArgs());
                                 }
                                 _bFilterViewLoaded = true;
                             }
                         });

            // Hide the tooltip when controls are loaded
            HidePopUpMessage();
        }

        /// <summary>
        /// Hide the tooltip when controls are loaded
        /// </summary>
        private void HidePopUpMessage()
        {
            // A second one-second one-shot timer, so the popup is hidden about two seconds after
            // LoadFilterView.
            DispatcherTimer objTimer = new DispatcherTimer();
            objTimer.Interval = new TimeSpan(0, 0, 1);
            objTimer.Tick += HidePopUpMsg_Tick;
            objTimer.Start();
        }

        /// <summary>
        /// Hide the tooltip when controls are loaded
        /// </summary>
        private void HidePopUpMsg_Tick(object sender, EventArgs e)
        {
            // Stopped and unhooked so the popup is hidden only once per timer.
            DispatcherTimer objTimer = (DispatcherTimer)sender;
            objTimer.Stop();
            objTimer.Tick -= HidePopUpMsg_Tick;
            PopupViewModel.Instance.HidePopUpMessage();
        }

        public void PopulatePersistentFilterInfo()
        {
            string FilterInfo = string.Empty;
            if (File.Exists(Config.FilterInfo))
            {
                // With no saved file an empty string is handed to the deserializer instead.
                FilterInfo = File.ReadAllText(Config.FilterInfo);
            }
            else
            {
                FilterInfo = "";
            }
            dynamic objContentFilter = JsonConvert.DeserializeObject(FilterInfo);
            // Passing false prevents re-saving and re-loading the file, so this recursion ends
            // after one step.
            PopulateFilterInfo(objContentFilter, false);
        }

        public void CheckForFilters()
        {
            // The server is asked only outside persistent login; when ServiceManager raises
            // OnFilterInfoFetched, OnFilterInfoReceived handles the reply.
            if (!CommonUtil._bPersistentLogIn)
            {
                ServiceManager.Instance.GetFilterInfoFromServer(LoginVM.Instance.Token);

            }
        }

        public void LoadFilterView()
        {
            // Skipped when already loaded; otherwise the view is populated after a one-second
            // delay through UpdateFilterView.
            if (!_bFilterViewLoaded)
            {
                System.Windows.Threading.DispatcherTimer objTimer = new System.Windows.Threading.DispatcherTimer();
                objTimer.Interval = new TimeSpan(0, 0, 1);
                objTimer.Tick += UpdateFilterView;
                objTimer.Start();
            }
        }

        public void Dispose()
        {
            try
            {
                // Cleared first so a later LoadFilterView populates the view again.
                _bFilterViewLoaded = false;

                foreach (FilterViewModel filter in Filters)
                {
                    // Unhooked before disposal so a disposed group cannot call back into this
                    // object.
                    filter.CheckClearAllVisibility -= OnCheckClearAllVisibility;
                    filter.Dispose();
                    ((IDisposable)filter).Dispose();
                }
                Filters.Clear();
                _objAllFilterChild.Clear();
                // DisposeFilterView is raised on the UI thread after the list is empty; the
                // singleton and its server subscription remain, so the list can be refilled later.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)delegate()
                 {
                     if (_disposeFilterView != null)
                     {
                         _disposeFilterView(this, new EventArgs());
                     }
                 });

            }
            catch (Exception e)
            {
                // Any failure during teardown is logged and not rethrown.
                HandleException.ExceptionLogging(Config.LogFile, "FiltersViewModel ==> Dispose() ::: " + e.Message, string.Empty, Config.WriteLog);
            }
        }
    }
}
