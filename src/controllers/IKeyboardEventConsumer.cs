/*
 * Contract for a component that is handed key-down events and returns a bool for each.
 */
namespace editorwpf.controllers
{
    interface IKeyboardEventConsumer
    {
        bool key_down(KeyboardEvent evt);
    }
}
