/*
 * Holds one flag per account capability, each a settable bool that starts as false, and writes
 * them all on a single line through ToString.
 */
namespace SpacesLib
{
    public class Entitlements
    {
        public bool AccessCodeEnabled { get; set; }
        public bool CreateSpaceEnabled { get; set; }
        public bool DownloadEnabled { get; set; }
        public bool SendAccessCodes { get; set; }
        public bool SendEnabled { get; set; }
        public bool SendExpiration { get; set; }
        public bool SendVerifyRecipients { get; set; }
        public bool SharingEnabled { get; set; }
        public bool UploadFileEnabled { get; set; }
        public bool VersionsEnabled { get; set; }

        public override string ToString()
        {
            // Lists every flag in declaration order under a shorter label, for example
            // "Download=True", so one log line shows the whole set.
            return string.Format("AccessCode={0}, CreateSpace={1}, Download={2}, SendAccessCodes={3}, SendEnabled={4}, SendExpiration={5}, SendVerifyRecipients={6}, Sharing={7}, Upload={8}, Versions={9}",
                AccessCodeEnabled, CreateSpaceEnabled, DownloadEnabled, SendAccessCodes, SendEnabled, SendExpiration, SendVerifyRecipients, SharingEnabled, UploadFileEnabled, VersionsEnabled);
        }
    }
}
