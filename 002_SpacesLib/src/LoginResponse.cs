/*
 * Holds a deserialized login or session-info reply: session id, user, entitlements, quotas,
 * policies, organization and error message.
 */
using RestSharp;

namespace SpacesLib
{
	class LoginResponse
	{
		public string sessionId { get; set; }
		public User user { get; set; }
		public Entitlements entitlements { get; set; }
		public Quotas quotas { get; set; }
		public Policies policies { get; set; }
		public Organization organization { get; set; }
		public string errorMessage { get; set; }
	}
}
