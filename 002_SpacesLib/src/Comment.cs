/*
 * Declares the public Comment type, which has no members.
 */
namespace SpacesLib
{
	public class Comment
	{

	}
}
