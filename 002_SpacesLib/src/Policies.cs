/*
 * Holds the account policies from a login reply. It also turns the current session's send-file
 * expiration type into a number of days.
 */
using Newtonsoft.Json;

namespace SpacesLib
{
	public class Policies
	{
		/// <summary>
		/// Returned when no expiration policy applies. It is kept separate from NeverExpire (0) so
		/// callers can tell the two cases apart.
		/// </summary>
		public const int NoExpirationPolicy = -1;
		public const int NeverExpire = 0;

		public bool PrivateSpacesRequired { get; set; }
		public bool AccessCodesRequired { get; set; }
		public bool DownloadsRestricted { get; set; }
		public bool SendPasswordProtected { get; set; }
		public bool SendVerifyRecepient { get; set; }
		public string RestrictedRegion { get; set; }
		public string SendFileExpirationType { get; set; }
		public bool GuestCommentingEnabled { get; set; }
		public int OutlookAttachmentThreshold { get; set; }
		public bool accessCodesComplexityRequiredForSend { get; set; }

		public static bool HasPolicies
		{
			get
			{
				// False when no user is logged in or the session has no Policies. This lets
				// GetSendExpirationPolicy read them without its own null check.
				return Session.IsUserLoggedIn && Session.CurrentSession.Policies != null;
			}
		}

		public static int GetSendExpirationPolicy()
		{
			if (!HasPolicies) return NoExpirationPolicy;
			// A null type matches no case and falls through to -1, as unknown names do. For
			// example, "FOURTEEN" gives 14, and both "NINTY" and "NINETY" give 90.
			switch (Session.CurrentSession.Policies.SendFileExpirationType)
			{
				case "NONE":
					return NoExpirationPolicy;
				case "NEVER_EXPIRE":
					return NeverExpire;
				case "ONE":
					return 1;
				case "TWO":
					return 2;
				case "FOUR":
					return 4;
				case "SEVEN":
					return 7;
				case "FOURTEEN":
					return 14;
				case "THIRTY":
					return 30;
				case "SIXTY":
					return 60;
				case "NINTY":
				case "NINETY":
					return 90;
			}
			return NoExpirationPolicy;
		}

		public override string ToString()
		{
			return "PrivateSpacesRequired=" + PrivateSpacesRequired +
				   ", AccessCodesRequired=" + AccessCodesRequired +
				   ", DownloadsRestricted=" + DownloadsRestricted +
				   ", SendPasswordProtected=" + SendPasswordProtected +
				   ", SendVerifyRecepient=" + SendVerifyRecepient +
				   ", RestrictedRegion=" + RestrictedRegion +
				   ", SendFileExpirationType=" + SendFileExpirationType +
				   ", GuestCommentingEnabled=" + GuestCommentingEnabled +
				   ", OutlookAttachmentThreshold=" + OutlookAttachmentThreshold +
				   ", accessCodesComplexityRequiredForSend=" + accessCodesComplexityRequiredForSend;
		}

	}
}
