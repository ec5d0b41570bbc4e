/*
 * Sealed class with a public empty constructor and no other members.
 */
namespace Agilent.TMFramework.Connectivity
{
	public sealed class GrantServicePermissions
	{
		public GrantServicePermissions()
		{
		
		}
	}
}
