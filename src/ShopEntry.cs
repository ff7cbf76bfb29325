/// <summary>
/// A catalogue line of the shop: the item and, when overrideAutoPrice is set, its fixed price.
/// </summary>
[System.Serializable]
public class ShopEntry
{
    public ItemData itemData;
    public int price = 100;
    public bool overrideAutoPrice = false;
}

/// <summary>
/// A cart line: where the entry sits in the catalogue (tab and index) and how many are ordered.
/// </summary>
public class CartItem
{
    public int tabIndex;
    public int itemIndex;
    public int quantity;
    public ShopEntry entry;
}
