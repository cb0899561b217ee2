using System.Runtime.InteropServices;

// The DrarazoCLI part's module-level members.
internal static unsafe class Module1
{
    // The elements begun in the running export; the progress dialog follows it.
    public static int nElementsBegun;

    [DllImport("user32.dll")]
    public static extern int DestroyWindow(HWND__* hWnd);
}

// The native window handle type.
internal struct HWND__
{
    public int unused;
}
