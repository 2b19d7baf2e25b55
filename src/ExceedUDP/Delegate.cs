/*
 * Declares a handler type that receives an ETEventArgs for error notifications.
 */
namespace ExceedUDP
{
	public delegate void ExceedErrorHandler  (ETEventArgs ETA);
}
