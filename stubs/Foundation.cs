/*
 * Stand-in for the Windows Runtime's Windows.Foundation, which can't be had here: only the event
 * handler type that the library's Windows 8.1 implementation uses.
 */
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
