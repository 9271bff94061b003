/*
 * Wraps a Category for the management list, exposing its name, id, resolved icon and localized
 * status, and allowing reorder and archive only when active, restore only when archived.
 */
namespace RetailManager.Desktop;

public sealed class CategoryManagementItem(Category category)
{
    public Category Category { get; } = category;
    public string DisplayName => Category.DisplayName;
    public string Id => Category.Id;
    public bool Active => Category.Active;
    public CategoryIconOption Icon => CategoryIconCatalog.Resolve(Category.IconKey);
    public string StatusText => Localization.T(Active ? "Active" : "Archived");
    public bool CanReorder => Active;
    public bool CanArchive => Active;
    public bool CanRestore => !Active;
    public override string ToString() => DisplayName;
}
