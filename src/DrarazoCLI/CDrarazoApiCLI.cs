namespace DrarazoCLI
{
    // The map program's API object that DrarazoWndCLI.g_drarazoCli holds; nothing here calls a member of it.
    public class CDrarazoApiCLI
    {
    }
}
