/*
 * Declares five connection phases; None is the zero value and the default.
 */
namespace Cydarel
{
	public enum ConnectionPhase
	{
			None,
			Com,
			Modem,
			Disconnecting,
			Connected,
	}
}
