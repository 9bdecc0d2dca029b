/// <summary>
/// Set by PopUp before it loads scene 0, so the menu opens the shop.
/// </summary>
public static class ShopForward
{
    public static bool goShop;
}
