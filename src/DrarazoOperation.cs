using DrarazoCLI;

internal class DrarazoOperation
{
    private DrarazoWndCLI drarazoWnd;

    private CDrarazoApiCLI drarazoApi;

    private static DrarazoOperation instance = null;

    private DrarazoOperation()
    {
        drarazoWnd = new DrarazoWndCLI();
        // Reads the static once at construction; a later assignment to g_drarazoCli does not reach
        // drarazoApi.
        drarazoApi = DrarazoWndCLI.g_drarazoCli;
    }

    public static DrarazoOperation GetInstance()
    {
        if (instance == null)
        {
            instance = new DrarazoOperation();
        }
        return instance;
    }
}
