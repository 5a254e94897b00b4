/*
 * Carries one product's metadata, file and download state and shelf flags between server, database
 * and view model, with no logic beyond two derived numbers and one conversion. The text fields
 * with an initializer and the filter list start non-null, while every other string starts as null,
 * so code reading those must allow for null. ReadingLevelAsInteger and ProductOrderAsInteger are
 * recomputed on every read through the shared ToInteger helper, which keeps only the leading
 * digits. Visible is kept in an int field and cast to WPF's Visibility on each access.
 */
using evranex.com.magic.enums;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace evranex.com.magic.vo
{
    /// <summary>A product of the user's library (book, document, media, tool) as server, database and ProductViewModel pass it on.</summary>
    public class Product
    {
        #region Variables

        /// <summary>Visible as a number, so that the class loads where PresentationCore is absent (Mono).</summary>
        private int _iVisible;

        #endregion

        #region Metadata

        public string ID { get; set; }
        public ProductType Type { get; set; }
        public ResourceType ResourceType { get; set; }
        /// <summary>
        /// Name, Author, Description, KeyWords and both ISBNs start as empty strings, so a product
        /// built without them yields "" rather than null; a setter can still store null.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Publisher { get; set; }
        public string KeyWords { get; set; } = string.Empty;
        public string ISBN10 { get; set; } = string.Empty;
        public string ISBN13 { get; set; } = string.Empty;
        public string Genre { get; set; }
        public string Language { get; set; }
        public string BookType { get; set; }
        public string Subject { get; set; }
        public string Subject2 { get; set; }
        public string ReadingLevel { get; set; }
        public string LexileLevel { get; set; }
        public string DraReadingLevel { get; set; }
        public string GuidedReadingLevel { get; set; }
        public string TCMReadingLevel { get; set; }
        public string ReadingEarly { get; set; }
        public string GradeFrom { get; set; }
        public string GradeTo { get; set; }
        public string GradeLevel { get; set; }
        public string AgeFrom { get; set; }
        public string AgeTo { get; set; }
        public string ProductOrder { get; set; }
        public string Parent { get; set; }
        public bool Folder { get; set; }
        /// <summary>
        /// Starts as an empty list, so a product without filters can be enumerated and added to at
        /// once; assigning null replaces it, and readers then get null.
        /// </summary>
        public List<ProductFilters> ListProductFilters { get; set; } = new List<ProductFilters>();
        public string LaunchToolId { get; set; }
        public string LaunchToolType { get; set; }
        public string UDID { get; set; }
        public string RenderMetadata { get; set; }
        public string Key { get; set; }
        public string Version { get; set; }
        public string ReaderThemeID { get; set; }
        public string ReaderThemeVersion { get; set; }
        public string ModifiedDate { get; set; }
        public string SysDate { get; set; }
        public string SubStartDate { get; set; }
        public string SubExpiryDate { get; set; }
        public string ExpirtyPeriod { get; set; }

        /// <summary>Leading number of ReadingLevel (e.g. 540 for "540L"), 0 when there is none.</summary>
        public int ReadingLevelAsInteger
        {
            // Worked: " 12B " trims to "12B", keeps "12" and gives 12; "BR300" starts with a
            // letter, so it gives 0; null also gives 0.
            get { return ToInteger(ReadingLevel); }
        }

        /// <summary>ProductOrder as a number, 0 when it is none.</summary>
        public int ProductOrderAsInteger
        {
            // Worked: "3.5" stops at the dot and gives 3; "-2" gives 0 because '-' is not a digit,
            // so negative orders count as 0.
            get { return ToInteger(ProductOrder); }
        }

        #endregion

        #region Files and download

        public string ProductPath { get; set; }
        public string ProductServerPath { get; set; }
        public string ListImagePath { get; set; }
        public string GridImagePath { get; set; }
        public string ThumbnailVersion { get; set; }
        public int ThumbnailHeight { get; set; }
        public int ThumbnailWidth { get; set; }
        public double DownloadedSize { get; set; }
        public double TotalSize { get; set; }
        public int DownloadedPercentage { get; set; }
        public bool IsDownloaded { get; set; }
        public bool IsDownloading { get; set; }
        public bool IsPaused { get; set; }
        public bool IsPreProcessing { get; set; }
        public string PreProcessingMsg { get; set; }
        public bool IsProductExtracted { get; set; }
        public bool IsReaderThemeDownloading { get; set; }
        public bool IsRedownloaded { get; set; }
        public bool CancelLocalFileDownload { get; set; }
        public bool OptionalUpdate { get; set; }
        public bool ForceUpdate { get; set; }
        public ContentUpdateType UpdateType { get; set; }
        public bool IsArchivable { get; set; }
        public bool IsArchived { get; set; }
        public bool Archiving { get; set; }
        public bool ManageSessionData { get; set; }

        #endregion

        #region Shelf state

        /// <summary>Whether the tile shows on the shelf (filters, search, collections).</summary>
        public Visibility Visible
        {
            // Any stored int is cast without a check; the field's default 0 is Visibility.Visible,
            // so a new Product shows until something hides it.
            get { return (Visibility)_iVisible; }
            set { _iVisible = (int)value; }
        }

        public bool Selected { get; set; }
        public bool Favourite { get; set; }
        public bool Assigned { get; set; }
        public bool CollectionChangable { get; set; }
        public bool ShowAnimation { get; set; }
        public bool ShowReadingLevelInfo { get; set; }
        public bool ProductMenuVisibility { get; set; }
        public bool BookInfoAnalyticsVisbility { get; set; }
        public bool PssUpdatePswdVisibility { get; set; }
        public bool ExpirtyPeriodVisibility { get; set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Parses only the run of digits at the start of the trimmed text; the run ends at the
        /// first non-digit, and whatever follows is ignored.
        /// </summary>
        private static int ToInteger(string strValue)
        {
            int iValue;
            // TryParse's result is ignored: on failure iValue is 0, which is the case for an empty
            // run, a run too large for int such as "99999999999", and non-ASCII digits that
            // char.IsDigit accepts but int parsing rejects.
            int.TryParse(new string((strValue ?? string.Empty).Trim().TakeWhile(char.IsDigit).ToArray()), out iValue);
            return iValue;
        }

        #endregion
    }
}
