/*
 * Delegate type of KeyboardManager.OnResultKeyboard, which receives the finished keypad entry.
 */
namespace KimaldiKeyboardManager
{
    public delegate void OnResultKeyboardEventHandler(object sender, KeyboardInfoEventArgs e);
}
