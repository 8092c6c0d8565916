/*
 * Contract for managers that register actions and run them for a message, plus a result callback.
 */
using System.Collections;

namespace dravaza.sdk.win.Manager
{
    public interface IObjectManager
    {
        void Action(string actioncode, dravaza.sdk.win.Bean.MessageBean msgdata);
        void RegisterAction();
    }

    public delegate void ResultCallback(Hashtable result);
}
