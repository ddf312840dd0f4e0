/*
 * Represents one space as sent to and received from the server through RestSharp, where SpaceId
 * maps to the serialized "Id" and Files to "Children". Times are stored as long millisecond
 * values, and each DateTime property converts through the ToDateTime and ToMilliseconds extension
 * methods, so writing either side changes the same stored value. Instance methods load files and a
 * preview and raise property-change notifications for bound views, or update, send, delete or open
 * the space. Send, update, delete and browse rethrow failures wrapped in a new Exception.
 */
using log4net;
using RestSharp.Deserializers;
using RestSharp.Serializers;
using SpacesLib.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SpacesLib.Utilities;

namespace SpacesLib
{
    public class Space : NotifyPropertyChanged
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Space));

        public const string STATUS_SEND = "SEND";
        public const string STATUS_ACTIVE = "ACTIVE";
        public const string STATUS_DELETED = "DELETED";

        [SerializeAs(Name = "Id")]
        [DeserializeAs(Name = "Id")]
        public string SpaceId { get; set; }
        public string BackgroundImageUrl { get; set; }
        public int BackgroundImageOffset { get; set; }
        public string BackgroundColor { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string Description { get; set; }
        public string AccessCode { get; set; }
        public long CreationTime { get; set; }
        /// <summary>
        /// Has no field of its own; reading and writing both go through CreationTime, as do the
        /// other date properties.
        /// </summary>
        public DateTime CreationDate
        {
            get { return CreationTime.ToDateTime(); }
            set { CreationTime = value.ToMilliseconds(); }
        }

        public long UpdateTime { get; set; }
        public DateTime UpdateDate
        {
            get { return UpdateTime.ToDateTime(); }
            set { UpdateTime = value.ToMilliseconds(); }
        }

        public long ActiveAt { get; set; }
        public DateTime ActiveDate
        {
            get { return ActiveAt.ToDateTime(); }
            set { ActiveAt = value.ToMilliseconds(); }
        }

        public long ExpiresAt { get; set; }
        public DateTime ExpiresDate
        {
            get { return ExpiresAt.ToDateTime(); }
            set { ExpiresAt = value.ToMilliseconds(); }
        }

        public string UplinkOwnerId { get; set; }
        public string ApprovalType { get; set; }
        public string SampleFileName { get; set; }
        public int NumberFiles { get; set; }
        public string FilesMacroType { get; set; }

        public string PrettyDateTime { get { return ActiveDate.ToStringFormattedLocalDateTime(); } }

        /// <summary>
        /// Name wins when it is non-empty; otherwise a single file shows SampleFileName, and any
        /// other count shows count and type, e.g. 3 and "PDFs" give "3 PDFs", and 0 gives "0 PDFs".
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(Name)) return Name;
                if (NumberFiles == 1) return SampleFileName;
                return string.Format("{0} {1}", NumberFiles, FilesMacroType);
            }
        }

        /// <summary>
        /// Filled only by FetchPreviewAsync; null until then.
        /// </summary>
        public BitmapImage Preview { get; internal set; }

        [SerializeAs(Name = "Children")]
        [DeserializeAs(Name = "Children")]
        public List<SpaceFile> Files { get; internal set; }

        public Space()
        {
        }

        public Space(string name, string description)
        {
            Name = name;
            Description = description;
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the captured context, so the Files assignment and the
        /// change notification happen on the calling thread. Exceptions from the resource are not
        /// wrapped here.
        /// </summary>
        public async Task FetchFilesAsync()
        {
            Logger.DebugFormat("Retrieving SpaceFiles for Space \"{0}\"...", Name);

            Files = await FilesystemResource.GetSpaceFilesAsync(SpaceId).ConfigureAwait(true);

            Logger.DebugFormat("Retrieved SpaceFiles for Space \"{0}\".", Name);

            // Raised after the assignment so bound views read the new list.
            OnPropertyChanged("Files");
        }

        public async Task FetchPreviewAsync()
        {
            Logger.DebugFormat("Retrieving Preview for Space \"{0}\"...", Name);

            Preview = await FilePreviewResource.GetSpacePreviewAsync(SpaceId).ConfigureAwait(true);

            Logger.DebugFormat("Retrieved Preview for Space \"{0}\".", Name);

            OnPropertyChanged("Preview");
        }

        /// <summary>
        /// Sends the whole object, so every property currently set on it goes to the server.
        /// </summary>
        public async Task UpdateAsync()
        {
            try
            {
                Logger.DebugFormat("Updating Space {0}...", Name);

                await SpaceResource.PutSpaceAsync(this);
            }
            catch (Exception e)
            {
                var msg = "Failed to update Space.";
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Sends this space by its own SpaceId through the static method.
        /// </summary>
        public async Task SendAsync(List<string> emails, DateTime expiresAt, string accessCode, bool verifyRecipient, bool sendReceiptRequested, bool downloadReceiptRequested, bool sendEmail)
        {
            await SendSpaceAsync(SpaceId, emails, expiresAt, accessCode, verifyRecipient, sendReceiptRequested, downloadReceiptRequested, sendEmail);
        }

        public static async Task SendSpaceAsync(string spaceId, List<string> emails, DateTime expiresAt, string accessCode, bool verifyRecipient, bool sendReceiptRequested, bool downloadReceiptRequested, bool sendEmail)
        {
            try
            {
                Logger.DebugFormat("Sending Space {0}...", spaceId);

                var request = new POST_SpacesSpaceIdSendAPI.SpaceSendRequest();
                request.emails = emails;
                // An expiry that is not later than the local DateTime.Now is sent as 0; for
                // example DateTime.MinValue or yesterday both become 0.
                request.expiresAt = expiresAt > DateTime.Now ? expiresAt.ToMilliseconds() : 0;
                request.accessCode = accessCode;
                request.verifyRecipient = verifyRecipient;
                request.sendReceiptRequested = sendReceiptRequested;
                request.downloadReceiptRequested = downloadReceiptRequested;
                request.sendEmail = sendEmail;

                await SpaceResource.SendSpaceAsync(spaceId, request);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to send Space \"{0}\".", spaceId);
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public async Task DeleteAsync()
        {
            try
            {
                Logger.DebugFormat("Deleting Space \"{0}\"...", Name);

                await SpaceResource.DeleteSpaceAsync(SpaceId);
            }
            catch (Exception e)
            {
                var msg = "Failed to delete Space.";
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Needs a current session with a User, and uses Environments.WebUrl, not Session.WebUrl.
        /// The authed link is opened through Process.Start with the system's default handler, which
        /// may run on a thread-pool thread because of ConfigureAwait(false).
        /// </summary>
        public async Task BrowseAsync()
        {
            try
            {
                Logger.DebugFormat("Browsing to Space \"{0}\"...", Name);

                var spacesUrl = await Session.CurrentSession.GetAuthedUrlForUrlAsync(Environments.WebUrl, "/space/" + Url).ConfigureAwait(false);
                Process.Start(spacesUrl);
            }
            catch (Exception e)
            {
                var msg = "Failed to browse to Space.";
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public override string ToString()
        {
            // Files that were never fetched show as "NULL" rather than 0.
            var files = Files != null ? Files.Count.ToString() : "NULL";
            return "Space [name=\"" + Name + "\", url=\"" + Url + "\",id=\"" + SpaceId + "\", description=\"" + Description + "\", fileCount=" + files + ", status=\"" + Status + "\"]";
        }
    }
}
