/*
 * Delegate for a handler that turns incoming package data into outgoing package data.
 */
namespace dravaza.sdk.win.util
{
    public delegate PackageData ProcFuncHandle(object sender, PackageData data);
}
