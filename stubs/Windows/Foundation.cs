// Stand-in for WinRT Windows.Foundation: the typed event handler of WinRT events.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
