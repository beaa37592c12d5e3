namespace Lanrovel.AddIn.UserMenu
{
    /// <summary>The add-in of the user menu; the repository holds none of its pages.</summary>
    public class UserMenuAddIn : AddInWithoutPages
    {
    }
}
