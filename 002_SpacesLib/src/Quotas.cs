/*
 * Holds the send quotas from a login reply. ToString lists the upload byte limit, shares before
 * verify and the burst email quota.
 */
using Newtonsoft.Json;

namespace SpacesLib
{
	public class Quotas
	{
		public long SendUploadBytes { get; set; }
		public int SharesBeforeVerify { get; set; }
		public int burstEmailQuota { get; set; }
		public int dailyShares { get; set; }

		public override string ToString()
		{
			return "SendUploadBytes=" + SendUploadBytes +
			       ", SharesBeforeVerify=" + SharesBeforeVerify +
			       ", burstEmailQuota=" + burstEmailQuota;
		}
	}
}
