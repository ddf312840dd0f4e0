/*
 * Describes a subscription plan with its price fields, and turns the plan id into a PlanLevels
 * value by comparing it with six fixed id strings.
 */
namespace SpacesLib
{
	public class Plan
	{
		private const string PlanIdAnonymous = "pl-00000000-0000-0000-0000-000000000001";
		private const string PlanIdLite = "pl-00000000-0000-0000-0000-000000000002";
		private const string PlanIdPro = "pl-00000000-0000-0000-0000-000000000003";
		private const string PlanIdBasicPro = "pl-00000000-0000-0000-0000-000000000006";
		private const string PlanIdTeams = "pl-00000000-0000-0000-0000-000000000005";
		private const string PlanIdBusiness = "pl-00000000-0000-0000-0000-000000000004";

        public string Id { get; set; }
		public string Name { get; set; }
		public decimal Price { get; set; }
		public decimal PriceYearly { get; set; }

		/// <summary>
		/// Uses an exact, case-sensitive match on Id. Any other id, including null, gives Unknown.
		/// </summary>
		public PlanLevels PlanLevel {
			get
			{
				switch (Id)
				{
					case PlanIdAnonymous: return PlanLevels.Anonymous;
					case PlanIdLite: return PlanLevels.Lite;
					case PlanIdPro: return PlanLevels.Pro;
					case PlanIdBasicPro: return PlanLevels.BasicPro;
					case PlanIdTeams: return PlanLevels.Teams;
					case PlanIdBusiness: return PlanLevels.Business;
					default: return PlanLevels.Unknown;
				}
			}
		}

		public enum PlanLevels
		{
			/// <summary>
			/// Unknown is listed first, so it is the enum's default value of zero.
			/// </summary>
			Unknown,
			Anonymous,
			Lite,
			Pro,
			BasicPro,
			Teams,
			Business
		};

		/// <summary>
		/// Lists the id, name and both prices on one comma-separated line.
		/// </summary>
		public override string ToString()
		{
			return "Id=" + Id +
			       ", Name=" + Name +
			       ", Price=" + Price +
			       ", PriceYearly=" + PriceYearly;
		}
	}

}
