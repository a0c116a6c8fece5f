/*
 * Declares three internal file-receive modes; FilePath is the default value.
 */
namespace Cydarel
{
	internal enum FileReceiveMode
	{
		FilePath,
		Get,
		Post
	}
}
