/*
 * Holds an organization's id, name and status, and ToString lists all three as text.
 */
using Newtonsoft.Json;

namespace SpacesLib
{
	public class Organization
	{

		public string Id { get; set; }
		public string Name { get; set; }
		public string Status { get; set; }
		public override string ToString()
		{
			return "Id=" + Id +
				   ", Name=" + Name +
				   ", Status=" + Status;
		}
	}
}
