// Stand-in for XNA 4.0: seam where the game window hands its window messages to the Windows-hook stand-in (stubs/hook).
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework
{
    internal static class HookBridge
    {
        [DllImport("libhook.so")]
        private static extern void HookDispatch(ref Message m);

        // As taken from the queue (nCode 0, wParam 1). WM_CHAR is left out: Mono's message loop makes it, XNA's does not;
        // the hooks get it from TranslateMessage, as KeyboardHook expects.
        internal static void Dispatch(ref Message m)
        {
            if (m.Msg != 0x102)
            {
                HookDispatch(ref m);
            }
        }
    }
}
