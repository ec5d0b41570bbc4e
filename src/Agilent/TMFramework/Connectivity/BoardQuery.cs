/*
 * Sealed class with only a private constructor, so outside code cannot create instances.
 */
using Agilent.TMFramework.Connectivity;

namespace Agilent.TMFramework.Connectivity
{
	public sealed class BoardQuery
	{
		private BoardQuery()
		{
		}
	}
}
