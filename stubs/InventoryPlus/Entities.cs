// Stand-in for the Inventory Plus host's entities (Business.Data) and global settings
// (Business.Data.Common), with only the columns the plug-in reads and writes.
namespace Business.Data
{
    /// <summary>
    /// A trader (supplier) account.
    /// </summary>
    public class Heads
    {
        public long Id { get; set; }
        public string name { get; set; }
        public string gstin { get; set; }
    }

    /// <summary>
    /// A catalogue item.
    /// </summary>
    public class Items
    {
        public long Id { get; set; }
        public string name { get; set; }
        public string barcode { get; set; }
        public long unit_id { get; set; }
        public decimal purchase_rate { get; set; }
        public decimal sale_rate { get; set; }
        public decimal mrp { get; set; }
    }
}

namespace Business.Data.Common
{
    public class DefaultSettings
    {
        public bool enable_free_qty { get; set; }
    }

    /// <summary>
    /// The host's global settings.
    /// </summary>
    public class GlobalProperty
    {
        public static GlobalProperty Instance { get; set; } = new GlobalProperty();
        public DefaultSettings DefaultSettings { get; set; } = new DefaultSettings();
    }
}
