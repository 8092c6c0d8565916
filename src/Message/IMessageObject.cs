/*
 * Contract for a message object that executes, with or without an action code.
 */
namespace dravaza.sdk.win.Message
{
    public interface IMessageObject
    {
        void exec();
        void exec(string actioncode);
    }
}
