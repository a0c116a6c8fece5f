/*
 * Three internal transfer outcomes; ErrorWrite is the zero value, so a default value is not Ok.
 */
namespace Cydarel
{
	internal enum TransferEnd
	{
		ErrorWrite,
		ErrorRead,
		Ok
	}
}
