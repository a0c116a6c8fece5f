/*
 * Four internal master-id status values; Ok is the zero value and the default.
 */
namespace Cydarel
{
	internal enum MasterIdStatus
	{
		Ok,
		NotMasterId, 
		Busy,
		Problem
	}
}
