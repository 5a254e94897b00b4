/*
 * Drives the library's view-model singletons (filters, sort, collections, languages and
 * notifications) the way user actions reach them. Config.ServerURL points at the shared content
 * server fixture, and FreshDatabase runs before each test. Server replies arrive on events, so the
 * helpers subscribe, send the request, block until the event fires and then unsubscribe. The view
 * models and Config are process-wide, so tests clear the lists they fill and restore any Config
 * setting they change in finally blocks, leaving the next test the same start. UpToTheView wraps
 * each action whose last step redraws the shelf, and the asserts after it check the stored and
 * ordered state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.events;
using evranex.com.magic.model;
using evranex.com.magic.vm;
using evranex.com.magic.vo;
using evranex.com.utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static Magic.Tests.TestSupport;

namespace Magic.Tests
{
    /// <summary>
    /// Library jobs (filters, sort, collections, language, notifications) from where the program starts them, through the view models,
    /// against the stand-in server and a fresh database. Under Mono a view refresh ends in a TypeLoadException (ProductViewModel.Visible
    /// is a PresentationCore type): what a job stores or orders before that refresh is checked. Not here, as they cannot load under Mono:
    /// resource tabs (ResourceVM's constructor reads LoginVM.UserTypeInJSON), marking notifications read on the server (NotificationItemVM.OnClick and
    /// OnReadAllClick pass LoginVM.UserName/Token), assessment counts and portal (AssessmentManager.ProcessGetAssessmentAssignmentCountResponse
    /// and OpenAssessment reach MainViewModel), filtering by an option (FilterViewModel.FilterList sets ProductViewModel.Visible).
    /// </summary>
    [Collection("Database")]
    public class LibraryJobTests : IClassFixture<ContentServerFixture>, IDisposable
    {
        /// <summary>
        /// The same DatabaseManager singleton the view models use, so the tests can check what a
        /// user action stored.
        /// </summary>
        private readonly DatabaseManager _objDb = DatabaseManager.Instance;

        /// <summary>
        /// IClassFixture gives every test in the class the same server object; its folder is passed
        /// to FreshDatabase for the data files.
        /// </summary>
        public LibraryJobTests(ContentServerFixture objServer)
        {
            Config.ServerURL = objServer.URL;
            FreshDatabase(objServer.Folder, null);
        }

        public void Dispose()
        {
            // Only the connections are closed; the folder belongs to the fixture and outlives
            // single tests.
            _objDb.CloseAllConnections();
        }

        #region -- helpers --
        /// <summary>Asks for the filters as FiltersViewModel.CheckForFilters does and waits until the view model has handled the reply.</summary>
        private static void FetchFilters(string strToken)
        {
            ManualResetEvent objDone = new ManualResetEvent(false);
            EventHandler<RestServiceResponseEventArgs> objHandler = (s, e) => objDone.Set();
            // The handler is attached before the request is sent, so a reply that arrives at once
            // still signals the event.
            ServiceManager.Instance.OnFilterInfoFetched += objHandler;
            try
            {
                ServiceManager.Instance.GetFilterInfoFromServer(strToken);
                Wait(objDone);
            }
            finally
            {
                // Detached in finally, even when the wait fails, so a later call's reply never
                // sets this call's event.
                ServiceManager.Instance.OnFilterInfoFetched -= objHandler;
            }
        }

        /// <summary>Runs a user action whose last step refreshes the shelf; only that refresh may fail (PresentationCore is absent under Mono).</summary>
        private static void UpToTheView(Action objAction)
        {
            // Record.Exception gives null when the action finished. A TypeLoadException from the
            // refresh is the only failure accepted, and any other failure is printed in the assert
            // message.
            Exception objError = Record.Exception(objAction);
            Assert.True(objError == null || objError is TypeLoadException, objError?.ToString());
        }

        private static ProductViewModel Shelve(string strID, string strName, string strModified)
        {
            // The product is added as the shelf would add it. Its view model is then found by id,
            // and First throws if none was created.
            ProductsViewModel.Instance.AddProduct(new Product { ID = strID, Name = strName, ModifiedDate = strModified });
            return ProductsViewModel.Instance.Products.First(p => p.ID == strID);
        }

        private List<string> CollectionProducts(int iID)
        {
            // Sorted by id, so the assertions don't depend on the order in which the rows were
            // stored.
            return _objDb.GetProductsForCollection(iID).Tables["Product_Collection_Details"].Rows.Cast<System.Data.DataRow>().Select(r => r["PRODUCT_ID"].ToString()).OrderBy(s => s).ToList();
        }
        #endregion

        /// <summary>Only the cache and a group built directly (its Select all) run under Mono: PopulateFilterInfo builds each group with a dynamic `new FilterViewModel(...)`, whose
        /// binding reflects FilterViewModel's members, and FilterDownload and its siblings return System.Windows.Visibility (PresentationCore).</summary>
        [Fact]
        public void FilterRepliesAreCachedAndAnExpiredReplyKeepsTheCache()
        {
            NoContext();
            FiltersViewModel objFilters = FiltersViewModel.Instance;
            // Set first, so the assert below shows that the reply is what cleared it.
            objFilters.NoFilterVisibility = true;
            FetchFilters(Token());
            // The reply is cached on disk in Config.FilterInfo, and its two filter groups are read
            // back from there.
            JToken objCached = JToken.Parse(File.ReadAllText(Config.FilterInfo));
            Assert.Equal(200, (int)objCached["userAccSrvRes"]["code"]);
            Assert.Equal(new[] { "Grade", "Reading level" }, objCached["userAccSrvRes"]["contentFilter"].Select(f => (string)f["title"]));
            Assert.False(objFilters.NoFilterVisibility);

            // A request with a rejected token must leave the cached file as it was.
            FetchFilters("expired");
            Assert.True(JToken.DeepEquals(objCached, JToken.Parse(File.ReadAllText(Config.FilterInfo))));
            // The singleton's list is cleared so later tests don't see these groups.
            objFilters.Filters.Clear();

            // "Select all" in a partly selected group selects every option.
            FilterViewModel objGroup = new FilterViewModel(objCached["userAccSrvRes"]["contentFilter"][0], true);
            objGroup.FilterButtons[0].Selected = true;
            UpToTheView(() => objGroup.SelectAll.Execute(null));
            // One option was selected beforehand; after "Select all" every option is selected, and
            // the group has more than one.
            Assert.True(objGroup.FilterButtons.Count > 1 && objGroup.FilterButtons.All(b => b.Selected));
        }

        [Fact]
        public void SortItemsFollowTheTenantAndOrderTheShelf()
        {
            // With this setting the sort list holds exactly three items; the finally block
            // restores the setting and the list.
            Config.UpdateSortVisibilty(true, true, true, false, true);
            // The list is rebuilt from Config only on RepopulateSortList, so it must be called
            // after each settings change.
            SortingVM.Instance.RepopulateSortList();
            try
            {
                Assert.Equal(new[] { "PRODUCT_ORDER", "TITLE", "RECENT" }, SortingVM.Instance.Items.Select(i => i.Type.ToString()));
                string[] arrIDs = { "sort-1", "sort-2", "sort-3" };
                Shelve("sort-1", "Cedar", "2026/01/02 10:00:00.000");
                Shelve("sort-2", "Alder", "2026/01/01 10:00:00.000");
                Shelve("sort-3", "Birch", "2026/03/01 10:00:00.000");
                // Only these three ids are read, so other products already on the shared shelf
                // don't affect the order.
                Func<IEnumerable<string>> objShelf = () => ProductsViewModel.Instance.Products.Where(p => arrIDs.Contains(p.ID)).Select(p => p.Name);

                // Item 1 is TITLE: the names come in alphabetical order, and only that item is
                // marked selected.
                UpToTheView(() => SortingVM.Instance.Items[1].ItemSelect.Execute(null));
                Assert.Equal(new[] { "Alder", "Birch", "Cedar" }, objShelf());
                Assert.Equal(new[] { false, true, false }, SortingVM.Instance.Items.Select(i => i.Selected));

                // RECENT puts the latest modified date first: Birch's month is the latest, and
                // Cedar's date is one day after Alder's.
                UpToTheView(() => SortingVM.Instance.Items[2].ItemSelect.Execute(null));
                Assert.Equal(new[] { "Birch", "Cedar", "Alder" }, objShelf());
                Assert.Equal(SortType.RECENT, SortingVM.Instance.SelectedSortType);
            }
            finally
            {
                // With these flags the sort list ends empty and sorting is hidden, which the two
                // checks after the finally block confirm.
                Config.UpdateSortVisibilty(false, true, true, true, true);
                SortingVM.Instance.RepopulateSortList();
            }
            Assert.Empty(SortingVM.Instance.Items);
            Assert.False(ComponentVisibilityManager.Instance.SortingVisibility);
        }

        /// <summary>
        /// Collections are managed through the view model as a user would manage them: new, edit,
        /// save and delete, with the database checked along the way.
        /// </summary>
        [Fact]
        public void CollectionsAreCreatedRenamedListedAndDeleted()
        {
            CollectionsViewModel objCollections = CollectionsViewModel.Instance;
            // The singleton keeps items from earlier tests. Everything after the first item, All
            // Books, is removed, and All Books is selected.
            while (objCollections.CollectionItems.Count > 1)
                objCollections.CollectionItems.RemoveAt(1);
            objCollections.CollectionSelected(objCollections.CollectionItems[0], false);

            // Each pass adds an item in new mode, names it and saves it. The empty name, a name
            // equal to All Books except for case, and a second Science in other case are not kept,
            // which leaves Science and Math.
            foreach (string strName in new[] { "Science", "", "all BOOKS", "SCIENCE", "Math" })
            {
                objCollections.NewClick.Execute(null);
                // While an item is new, New is disabled; saving enables it again and shows Edit,
                // even when the name was refused.
                Assert.False(objCollections.IsNewButtonEnable);
                objCollections.CollectionItems.Last().Name = strName;
                objCollections.SaveClick.Execute(null);
                Assert.True(objCollections.IsNewButtonEnable && objCollections.IsEditButtonVisible);
            }
            Assert.Equal(new[] { "All Books", "Science", "Math" }, objCollections.CollectionItems.Select(c => c.Name));
            // Saved items carry database ids and have left new mode.
            Assert.True(objCollections.CollectionItems.Skip(1).All(c => c.ID > 0 && !c.InNewMode));

            objCollections.EditClick.Execute(null);
            // Edit puts every item in edit mode except All Books.
            Assert.Equal(new[] { false, true, true }, objCollections.CollectionItems.Select(c => c.InEditMode));
            objCollections.CollectionItems[1].Name = "History";
            // "history" clashes with "History" except for case, so Math keeps its name on save
            // while Science becomes History.
            objCollections.CollectionItems[2].Name = "history";
            objCollections.SaveClick.Execute(null);
            Assert.Equal(new[] { "All Books", "History", "Math" }, objCollections.CollectionItems.Select(c => c.Name));
            Assert.True(_objDb.IsCollectionNameExist("History") && !_objDb.IsCollectionNameExist("Science"));

            while (objCollections.CollectionItems.Count > 1)
                objCollections.CollectionItems.RemoveAt(1);
            // After clearing, reloading from the database gives the same list, so the renames were
            // stored.
            objCollections.LoadCollectionList();
            Assert.Equal(new[] { "All Books", "History", "Math" }, objCollections.CollectionItems.Select(c => c.Name));

            // Deleting Math removes it from the database and from the list, and returns the
            // selection to All Books.
            UpToTheView(() => objCollections.CollectionItems[2].Delete.Execute(null));
            Assert.False(_objDb.IsCollectionNameExist("Math"));
            Assert.Equal(new[] { "All Books", "History" }, objCollections.CollectionItems.Select(c => c.Name));
            Assert.True(objCollections.CollectionItems[0].Selected && objCollections.AllProductsCollectionSelected);
        }

        /// <summary>
        /// Products selected on the shelf in edit-collections mode are added to one collection,
        /// then moved to another.
        /// </summary>
        [Fact]
        public void SelectedProductsAreAddedToACollectionAndMovedToAnother()
        {
            CollectionsViewModel objCollections = CollectionsViewModel.Instance;
            while (objCollections.CollectionItems.Count > 1)
                objCollections.CollectionItems.RemoveAt(1);
            objCollections.CollectionSelected(objCollections.CollectionItems[0], false);
            // Two collections are made straight in the database; LoadCollectionList then shows
            // them as items 1 and 2.
            int iFirst = _objDb.AddProductCollection("First"), iSecond = _objDb.AddProductCollection("Second");
            objCollections.LoadCollectionList();
            ProductViewModel objOne = Shelve("move-1", "One", ""), objTwo = Shelve("move-2", "Two", "");

            objCollections.EditCollectionClick.Execute(null);
            Assert.True(objCollections.InEditCollectionsMode && objCollections.ShowSelectAll);
            objOne.Selected = objTwo.Selected = true;
            // Picking First with both products selected adds them to it. The mode ends, the
            // selections and the collection popup are cleared, and First becomes the shown
            // collection.
            UpToTheView(() => objCollections.CollectionItems[1].Select.Execute(null));
            Assert.Equal(new[] { "move-1", "move-2" }, CollectionProducts(iFirst));
            Assert.False(objCollections.InEditCollectionsMode || objOne.Selected || PopupViewModel.Instance.ShowHideCollectionPopup);
            Assert.True(objCollections.CollectionItems[1].Selected && !objCollections.AllProductsCollectionSelected);

            objCollections.EditCollectionClick.Execute(null);
            objTwo.Selected = true;
            // With First shown, picking Second for move-2 moves it: it leaves First and joins
            // Second.
            UpToTheView(() => objCollections.CollectionItems[2].Select.Execute(null));
            Assert.Equal(new[] { "move-1" }, CollectionProducts(iFirst));
            Assert.Equal(new[] { "move-2" }, CollectionProducts(iSecond));
            // All Books is selected again so later tests start from it.
            objCollections.CollectionSelected(objCollections.CollectionItems[0], false);
        }

        [Fact]
        public void SavedLanguageIsSelectedAndGivesItsCultureCode()
        {
            // The thirteen flags are restored to false in the finally block; with these flags,
            // three languages are offered.
            Config.UpdateMultilanguageVisibility(true, false, false, false, true, true, true, false, false, false, false, false, false);
            try
            {
                MultiLanguageViewModel objLanguages = MultiLanguageViewModel.Instance;
                objLanguages.CreateView();
                Assert.Equal(new[] { "EnglishUs", "French", "German" }, objLanguages.OCMultiLanguageItems.Select(l => l.Language.ToString()));
                // With no saved language, the culture code is en-US.
                Assert.Equal("en-US", objLanguages.GetLanguageCode(objLanguages.GetLanguage()));

                _objDb.InsertLanguage("de-DE", "German");
                // CreateView reads the saved language again, so German, inserted above, is now the
                // one selected.
                objLanguages.CreateView();
                Assert.Equal(new[] { false, false, true }, objLanguages.MultiLanguageItems.Select(l => l.Selected));
                Assert.Equal("de-DE", objLanguages.GetLanguageCode(objLanguages.GetLanguage()));
                // The code for a named language comes back as given here, in lower case: "fr-fr".
                Assert.Equal("fr-fr", objLanguages.GetLanguageCode("French"));

                // Once the language choice is hidden, GetLanguage gives an empty string.
                ComponentVisibilityManager.Instance.MultiLanguageVisibility = false;
                Assert.Equal("", objLanguages.GetLanguage());
            }
            finally
            {
                Config.UpdateMultilanguageVisibility(false, false, false, false, false, false, false, false, false, false, false, false, false);
            }
        }

        /// <summary>
        /// A notification reply is filtered, counted and dated, and a row's product action opens
        /// that product.
        /// </summary>
        [Fact]
        public void NotificationRepliesListExternalRowsInLocalTimeAndRouteTheirActions()
        {
            NotificationItemsVM objList = NotificationItemsVM.Instance;
            // Its reply handler also saves the stay-signed-in file through LoginVM, which cannot load under Mono: unhook it, or it stops the handlers after it.
            ServiceManager.Instance.NotificationsResponseReceived -= (EventHandler<RestServiceResponseEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<RestServiceResponseEventArgs>), objList, "OnNotificationsResponseReceived");
            // Today's UTC date, joined with the times below into each row's createdOn.
            string strToday = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // Builds one notification row. Its id equals its type, and every row points at entity
            // note-1 with object id 7.
            Func<string, string, string, string, string> objRow = (strGroup, strCategory, strType, strTime) =>
                "{\"notificationId\":\"" + strType + "\",\"notificationGroup\":\"" + strGroup + "\",\"notificationCategory\":\"" + strCategory +
                "\",\"notificationType\":\"" + strType + "\",\"title\":\"T\",\"isread\":false,\"createdOn\":\"" + strToday + strTime +
                "\",\"entityDetail\":{\"entityId\":\"note-1\",\"object_id\":\"7\"}}";
            objList.ProcessNotificationsResponse(JToken.Parse("{\"code\":200,\"readUnreadCount\":3,\"notifications\":[" +
                string.Join(",", objRow("external", "product", "product-assign", "T12:00:00"), objRow("GENERAL", "news", "message", "T12:00:10"),
                    objRow("External", "assessment", "evaluate-assessment", "T12:00:20"), objRow("external", "classes", "general", "T12:00:30")) + "]}"));
            // The unread count comes from readUnreadCount, not from counting the rows.
            Assert.Equal(3, objList.UnreadNotifications);
            // The GENERAL row is dropped while "external" and "External" are both kept, so the
            // group check ignores case.
            Assert.Equal(new[] { "product-assign", "evaluate-assessment", "general" }, objList.Notifications.Select(n => n.ID));
            // A row clicked twice is counted once (the click's report to the server then stops: LoginVM cannot load under Mono).
            Record.Exception(() => RuntimeHelpers.RunClassConstructor(typeof(NotificationItemsVM).Assembly.GetType("evranex.com.magic.vm.LoginVM").TypeHandle));
            for (int i = 0; i < 2; i++)
                Record.Exception(() => objList.Notifications[2].Clicked.Execute(null));
            // Two clicks on the same row lower the count from 3 only once.
            Assert.Equal(2, objList.UnreadNotifications);
            // Only the classes row has no action shown.
            Assert.Equal(new[] { true, true, false }, objList.Notifications.Select(n => n.ActionVisibility));
            // All rows share today's date, and only the first shows it.
            Assert.Equal(new[] { true, false, false }, objList.Notifications.Select(n => n.DateVisibility));
            // The thumbnail path is Config.GridThumbnailPath plus the entity id and ".png".
            Assert.Equal(Config.GridThumbnailPath + "note-1.png", objList.Notifications[0].ThumbnailPath);

            NotificationItemVM objProductRow = objList.Notifications[0];
            Shelve("note-1", "Noted", "");
            // Hidden first, so the checks below show that the product action opened the book info
            // panel.
            ComponentVisibilityManager.Instance.BookInfoVisibility = false;
            // Performs the first row's product action with its entity and object ids: the shelf
            // records object 7, and book info shows product note-1.
            ActionableObjectManager.Instance.PerformAction("Product", objProductRow.NotificationType, objProductRow.EntityID, objProductRow.EntityID, objProductRow.Title, objProductRow.ObjectID);
            Assert.Equal("7", ProductsViewModel.Instance.ObjectID);
            Assert.Equal("note-1", BookInfoViewModel.Instance.ProductVM.ID);
            Assert.True(ComponentVisibilityManager.Instance.BookInfoVisibility);

            // The previous TZ value is kept for the finally block; ClearCachedData makes
            // TimeZoneInfo.Local read TZ again.
            string strZone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Local 00:35 today in Kolkata (UTC+5:30, no daylight saving) becomes 19:05 UTC on
                // the day before.
                DateTime dtUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.Today.AddMinutes(35));
                // Here "notifications" is a single object instead of an array, and it is still
                // listed as one row.
                objList.ProcessNotificationsResponse(JToken.Parse("{\"code\":200,\"readUnreadCount\":1,\"notifications\":{\"notificationId\":\"n9\",\"title\":\"collaboration\",\"isread\":true,\"createdOn\":\"" +
                    dtUtc.ToString("yyyy-MM-ddTHH:mm:ss") + "\"}}"));
                // Shown back in local time as 12:35 AM and dated Today, although the UTC time
                // falls on the previous day.
                Assert.Equal("12:35 AM", objList.Notifications.Single().Time);
                Assert.Equal("Today", objList.Notifications.Single().Date);
                Assert.True(objList.Notifications.Single().Read && objList.Notifications.Single().MessageVisibility);
            }
            finally
            {
                // Setting a null value removes TZ again if it was unset before.
                Environment.SetEnvironmentVariable("TZ", strZone);
                TimeZoneInfo.ClearCachedData();
            }
            // A reply with code 0 leaves the count from the previous reply in place.
            objList.ProcessNotificationsResponse(JToken.Parse("{\"code\": 0}"));
            Assert.Equal(1, objList.UnreadNotifications);
        }

        /// <summary>
        /// Marking all notifications as read changes the list, the stored reply and the server's
        /// count only when the token is accepted.
        /// </summary>
        [Fact]
        public void MarkAllReadShowsEveryRowReadOnlyOnceTheServerAccepts()
        {
            NoContext();
            // LoginVM cannot load under Mono. Once its load has failed, the stored copy is updated and only its save to the stay-signed-in file fails.
            try
            {
                RuntimeHelpers.RunClassConstructor(typeof(NotificationItemsVM).Assembly.GetType("evranex.com.magic.vm.LoginVM").TypeHandle);
            }
            catch (TypeLoadException) { }
            NotificationItemsVM objList = NotificationItemsVM.Instance;
            string strToken = Token();
            NameValueCollection objFields = new NameValueCollection { { "token", strToken } };
            // The notifications are fetched from the server with a valid token and handled; the
            // raw reply is stored where the mark-all handler updates it.
            JToken objNotifications = Post("GetNotifications", objFields);
            objList.ProcessNotificationsResponse(objNotifications);
            CommonUtil._strNotificationsResponse = objNotifications.ToString();
            Assert.Equal(2, objList.UnreadNotifications);

            // As "Mark all as read" sends it; the test's handler runs after the list's.
            Action<string> objMarkAll = strWithToken =>
            {
                ManualResetEvent objDone = new ManualResetEvent(false);
                EventHandler<RestServiceResponseEventArgs> objHandler = (s, e) => objDone.Set();
                ServiceManager.Instance.NotificationMarkAllReadResponseReceived += objHandler;
                try
                {
                    ServiceManager.Instance.UpdateNotificationMarkasAllReadStatus("alice", strWithToken);
                    Wait(objDone);
                }
                finally
                {
                    ServiceManager.Instance.NotificationMarkAllReadResponseReceived -= objHandler;
                }
            };
            // A rejected token changes nothing, and both rows stay unread.
            objMarkAll("expired-token");
            Assert.Equal(2, objList.UnreadNotifications);
            Assert.All(objList.Notifications, n => Assert.False(n.Read));

            // With the valid token, the list shows every row read, the stored reply has count "0"
            // and each isread set to true, and the server reports no unread rows either.
            objMarkAll(strToken);
            Assert.Equal(0, objList.UnreadNotifications);
            Assert.Equal(2, objList.Notifications.Count(n => n.Read));
            JToken objStored = JToken.Parse(CommonUtil._strNotificationsResponse);
            Assert.Equal("0", (string)objStored["readUnreadCount"]);
            Assert.All(objStored["notifications"], n => Assert.True((bool)n["isread"]));
            Assert.Equal(0, (int)Post("GetNotifications", objFields)["readUnreadCount"]);
        }
    }
}
